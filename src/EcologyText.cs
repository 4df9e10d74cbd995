/*
 * Builds the text pages that the ecology terminal commands show. Each public method fills a fresh
 * StringBuilder and returns one finished multi-line string. Live numbers come from EcologyRuntime,
 * definitions from EcoCatalog and EcoData, and settings from Plugin. Pages about the current moon
 * first check StartOfRound.Instance and its current level; if either is missing, they stop early
 * with a short notice, or print the general formula in the budget page's case. Private helpers
 * draw the banners, fixed-width cells, text bars and word-wrapped paragraphs, so every column
 * layout depends on the widths passed to Pad and PadLeft. The class keeps no state of its own
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LethalEcology
{
    /// <summary>
    /// Static, so callers use its methods directly. Its only member that is not a method is the
    /// wrap width constant.
    /// </summary>
    public static class EcologyText
    {
        /// <summary>
        /// Wrap width used only by AppendWrapped. A wrapped line holds at most Width minus the
        /// prefix length in characters after the prefix, so 60 with a two-space prefix, apart from
        /// a single word that is longer than that.
        /// </summary>
        private const int Width = 62;

        /// <summary>
        /// Prints the command list in a fixed order through Command, which pads each name to 26
        /// columns so the descriptions line up. Nothing here reads game or save state, so the page
        /// works before a save is loaded.
        /// </summary>
        public static string Help()
        {
            var sb = new StringBuilder();
            Header(sb, "LETHAL ECOLOGY // COMMAND INDEX");
            sb.AppendLine("All commands are host-authoritative.");
            sb.AppendLine("Use ecoindex for every topic, ecofind for search.");
            sb.AppendLine();
            Command(sb, "ecohelp", "this command list");
            Command(sb, "ecoindex", "every mechanic, species, crop, and moon");
            Command(sb, "ecostatus", "current moon dashboard");
            Command(sb, "ecomoons", "all moons and their ecology");
            Command(sb, "ecomoon <moon>", "moon identity, budget, crops, apex");
            Command(sb, "ecospecies [name]", "species index or full species sheet");
            Command(sb, "ecoweb", "current moon food web");
            Command(sb, "ecobudget", "exact power budget math");
            Command(sb, "ecocensus", "populations, spawn caps, power");
            Command(sb, "ecoterritory", "Relay Spires and Burrows");
            Command(sb, "ecocultivation", "crop list and current crops");
            Command(sb, "ecocrop <name>", "crop requirements and steps");
            Command(sb, "ecoplant <name>", "buy and plant a crop on this moon");
            Command(sb, "ecocare <name>", "spend credits to treat blight");
            Command(sb, "ecoitems", "every mod tool, charge, and kit");
            Command(sb, "ecodestroy <anchor>", "buy a demolition charge and destroy an anchor");
            Command(sb, "ecohold", "Specimen Hold inventory");
            Command(sb, "ecohold enter", "enter the containment deck");
            Command(sb, "ecohold exit", "return to the ship");
            Command(sb, "ecorelease <pen>", "release a held specimen");
            Command(sb, "ecocapture", "capture instructions and keybind");
            Command(sb, "ecogear", "capture gear and pen costs");
            Command(sb, "ecomechanic <name>", "full mechanic explanation");
            Command(sb, "ecomanual", "quick-start manual");
            Command(sb, "ecocompat", "profiles, multiplayer, and data sheets");
            Command(sb, "ecolog [n]", "recent field log");
            Command(sb, "ecosave", "force a sidecar save");
            Command(sb, "ecoreset confirm", "wipe ecology data for this save");
            sb.AppendLine();
            sb.AppendLine("Species, crops, and moons also answer to aliases.");
            sb.AppendLine("Example: ecospecies forest keeper");
            return sb.ToString();
        }

        /// <summary>
        /// Combines a fixed command summary with lists drawn from data. Mechanics and crops come
        /// from EcoData in their stored order, moons come from EcoCatalog.AllLevels, and species
        /// come from the runtime catalog.
        /// </summary>
        public static string Index()
        {
            var sb = new StringBuilder();
            Header(sb, "LETHAL ECOLOGY // COMPLETE INDEX");

            sb.AppendLine("COMMANDS");
            sb.AppendLine("  ecohelp, ecoindex, ecofind <text>, ecostatus");
            sb.AppendLine("  ecomoons, ecomoon <moon>, ecospecies [name], ecoweb");
            sb.AppendLine("  ecobudget, ecocensus, ecoterritory, ecolog [n]");
            sb.AppendLine("  ecocultivation, ecocrop <name>, ecoplant <name>, ecocare <name>");
            sb.AppendLine("  ecoitems, ecoterritory, ecodestroy <anchor>");
            sb.AppendLine("  ecohold [enter|exit], ecorelease <pen>, ecocapture, ecogear");
            sb.AppendLine("  ecomechanic <name>, ecomanual, ecocompat, ecosave");
            sb.AppendLine();

            sb.AppendLine("MECHANICS");
            foreach (var m in EcoData.Mechanics.Mechanics)
                sb.AppendLine("  " + m.Name + " - " + m.Summary);
            sb.AppendLine();

            // The first count is the species the runtime catalog has built and the second is the
            // authored definitions in EcoData, so the two can differ, for example 20 discovered
            // against 24 authored.
            sb.AppendLine("SPECIES (" + EcoCatalog.AllRuntimeOrdered().Count + " discovered, " +
                          EcoData.Species.Species.Count + " authored)");
            // GroupBy keeps the groups in the order each tier first appears in AllRuntimeOrdered,
            // and names inside a group keep that order too. Unlike SpeciesIndex, no TierOrder sort
            // is applied here.
            foreach (var tierGroup in EcoCatalog.AllRuntimeOrdered().GroupBy(x => x.Def.Tier))
                sb.AppendLine("  " + tierGroup.Key + ": " + string.Join(", ", tierGroup.Select(x => x.Name).ToArray()));
            sb.AppendLine();

            sb.AppendLine("CROPS");
            foreach (var c in EcoData.Crops.Crops)
                sb.AppendLine("  " + c.Name + " - " + c.Role);
            sb.AppendLine();

            sb.AppendLine("MOONS");
            foreach (var level in EcoCatalog.AllLevels())
                sb.AppendLine("  " + level.PlanetName + " (level " + level.levelID + ")");
            sb.AppendLine();

            sb.AppendLine("Use ecofind <text> to search every sheet.");
            return sb.ToString();
        }

        /// <summary>
        /// Current-moon dashboard. It resolves the state, the catalog moon and the budget for
        /// StartOfRound's current level, then prints the gauges, the counts, the leading
        /// populations and the final log line.
        /// </summary>
        public static string Status()
        {
            var start = StartOfRound.Instance;
            var sb = new StringBuilder();
            Header(sb, "LETHAL ECOLOGY // CURRENT MOON");
            // Both the round object and its current level must exist. Otherwise the page ends
            // after the banner with a prompt.
            if (start == null || start.currentLevel == null)
            {
                sb.AppendLine("No moon selected. Start or load a game first.");
                return sb.ToString();
            }

            var level = start.currentLevel;
            var state = EcologyRuntime.GetOrCreate(level);
            var moon = EcoCatalog.MoonForLevelOrFallback(level);
            var budget = EcologyRuntime.ComputeBudget(level, state);
            // When the Profile config entry is absent, the printed label falls back to the text
            // FullEcology.
            var profile = Plugin.Profile != null ? Plugin.Profile.Value.ToString() : "FullEcology";

            sb.AppendLine(level.PlanetName + "  //  risk " + Safe(level.riskLevel, "?") + "  //  level " + level.levelID);
            sb.AppendLine(moon.Identity + "  //  " + moon.Biome);
            sb.AppendLine("Profile: " + profile);
            sb.AppendLine();

            // Food is shown rounded against a fixed scale of 100. For Food 37.4 this prints ' 37 /
            // 100' and a 22-cell bar with 8 filled cells, because 0.374 × 22 = 8.2, which rounds
            // to 8.
            sb.AppendLine("FOOD       " + Mathf.RoundToInt(state.Food).ToString().PadLeft(3) + " / 100  " + Bar(state.Food, 100f, 22));
            sb.AppendLine("STABILITY  " + EcologyRuntime.StabilityName(state.Stability) + " (" +
                          Signed(EcologyRuntime.StabilityModifier(state.Stability)) + ")");
            sb.AppendLine("BUDGET     Outside " + budget.OutsideBudget + "  |  Inside " + budget.InsideBudget + "  |  Day " + budget.DaytimeBudget);
            // Breaks the outside budget into its parts. The apex power is printed after a literal
            // minus sign, while the food and stability modifiers carry their own sign through
            // Signed.
            sb.AppendLine("           base " + budget.OutsideBase + " + food " + Signed(budget.FoodModifier) + " + stability " + Signed(budget.StabilityModifier) + " - apex " + budget.ApexPower);
            sb.AppendLine();

            // Only species flagged Present are counted, and Introduced splits them into native and
            // introduced. Entries still in state.Species but no longer present fall into neither
            // count.
            var native = state.Species.Values.Count(s => s.Present && !s.Introduced);
            var introduced = state.Species.Values.Count(s => s.Present && s.Introduced);
            sb.AppendLine("SPECIES    " + native + " native / " + introduced + " introduced");
            sb.AppendLine("CROPS      " + state.Crops.Count + " active");
            // Pens used is the sum of the specimens' pen costs, not the number of specimens.
            // UsedPens and HoldCapacity supply the two figures.
            sb.AppendLine("HOLD       " + UsedPens() + " / " + HoldCapacity() + " pens");
            sb.AppendLine("TERRITORY  " + TerritorySummary(state));
            sb.AppendLine("CYCLE      " + state.Cycle + "  //  visits " + state.Visits);
            sb.AppendLine();

            // Ranks present species with a positive population by population times power
            // (PopulationPower) and keeps at most six. A rare but strong species can therefore
            // outrank a common weak one.
            var dominant = state.Species.Values.Where(s => s.Present && s.Population > 0f)
                .OrderByDescending(s => PopulationPower(s)).Take(6).ToList();
            if (dominant.Count > 0)
            {
                sb.AppendLine("DOMINANT SPECIES");
                foreach (var s in dominant)
                {
                    var r = EcoCatalog.GetRuntime(s.Key);
                    // A state entry whose key the catalog no longer resolves is still listed, but
                    // with cap 0 and no power tag.
                    var cap = r != null ? EcologyRuntime.SpawnCap(state, r) : 0;
                    sb.AppendLine("  " + Pad(s.Name, 22) + " pop " + Mathf.RoundToInt(s.Population).ToString().PadLeft(3) +
                                  "  cap " + cap + "  " + (r != null ? ("p" + r.Power.ToString("0.0")) : ""));
                }
            }

            // Shows only the final element of the moon's log list, and only when the list has
            // entries.
            if (state.Log.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("LAST LOG");
                sb.AppendLine("  " + state.Log[state.Log.Count - 1]);
            }

            sb.AppendLine();
            sb.AppendLine("Try ecobudget, ecocensus, ecoweb, or ecoterritory.");
            return sb.ToString();
        }

        /// <summary>
        /// Survey table over every level from EcoCatalog.AllLevels. Each row computes state and
        /// budget for its own level, not just for the current one.
        /// </summary>
        public static string Moons()
        {
            var sb = new StringBuilder();
            Header(sb, "MOON SURVEY");
            // Rows below use the widths 28 for the name, 3 for food, 8 for stability, 4 for
            // outside and 3 for inside. Changing any one of them needs this header line realigned
            // by hand.
            sb.AppendLine("Name                         Food  Stab      Out  In   Apex");
            sb.AppendLine("----------------------------------------------------------------");
            foreach (var level in EcoCatalog.AllLevels())
            {
                var state = EcologyRuntime.GetOrCreate(level);
                var budget = EcologyRuntime.ComputeBudget(level, state);
                var moon = EcoCatalog.MoonForLevelOrFallback(level);
                // A missing or empty apex list prints a dash, so the last column is never blank.
                var apex = moon.Apex != null && moon.Apex.Count > 0 ? string.Join(", ", moon.Apex.ToArray()) : "-";
                sb.AppendLine(Pad(level.PlanetName, 28) + " " +
                              Mathf.RoundToInt(state.Food).ToString().PadLeft(3) + "  " +
                              Pad(EcologyRuntime.StabilityName(state.Stability), 8) + " " +
                              budget.OutsideBudget.ToString().PadLeft(4) + " " +
                              budget.InsideBudget.ToString().PadLeft(3) + "  " + apex);
            }
            sb.AppendLine();
            sb.AppendLine("Use ecomoon <name>. Food drives both outside and inside budgets.");
            return sb.ToString();
        }

        /// <summary>
        /// Resolves the query to a level in two steps. FindLevel tries names and ids first, and the
        /// catalog moon found for the query serves as a fallback. The moon used for the sheet is
        /// then derived again from the chosen level.
        /// </summary>
        public static string MoonDetail(string query)
        {
            var sb = new StringBuilder();
            var moon = EcoCatalog.FindMoon(query);
            // FindLevel returns the current level when nothing matches. This not-found branch is
            // therefore reached only when there is no round, no level list or no current level.
            var level = FindLevel(query, moon);
            if (level == null)
            {
                Header(sb, "MOON NOT FOUND");
                sb.AppendLine("No moon matches '" + query + "'.");
                sb.AppendLine("Use ecomoons for the full list.");
                return sb.ToString();
            }
            // Replaces the moon matched from the query with the one tied to the level actually
            // chosen, so the header, the pools and the budget all describe that level.
            moon = EcoCatalog.MoonForLevelOrFallback(level);
            var state = EcologyRuntime.GetOrCreate(level);
            var budget = EcologyRuntime.ComputeBudget(level, state);

            Header(sb, level.PlanetName.ToUpperInvariant() + " // " + moon.Identity.ToUpperInvariant());
            sb.AppendLine("Biome: " + moon.Biome);
            sb.AppendLine("Risk: " + Safe(level.riskLevel, "?") + "   Level ID: " + level.levelID);
            sb.AppendLine();
            // Uses the same 100-point food scale as Status, here with a 24-cell bar.
            sb.AppendLine("Food       " + Mathf.RoundToInt(state.Food) + " / 100  " + Bar(state.Food, 100, 24));
            sb.AppendLine("Stability  " + EcologyRuntime.StabilityName(state.Stability) + " (" +
                          Signed(EcologyRuntime.StabilityModifier(state.Stability)) + ")");
            sb.AppendLine("Budget     Outside " + budget.OutsideBudget + " | Inside " + budget.InsideBudget + " | Day " + budget.DaytimeBudget);
            sb.AppendLine("Bases      " + budget.OutsideBase + " outside | " + budget.InsideBase + " inside | " + budget.DaytimeBase + " day");
            // Apex power is printed after a literal minus, as in the outside formula shown by
            // Budget.
            sb.AppendLine("Modifiers  food " + Signed(budget.FoodModifier) + " | stability " + Signed(budget.StabilityModifier) + " | apex -" + budget.ApexPower);
            sb.AppendLine();
            sb.AppendLine("APEX");
            sb.AppendLine("  " + (moon.Apex != null && moon.Apex.Count > 0 ? string.Join(", ", moon.Apex.ToArray()) : "No named apex."));
            sb.AppendLine("  " + TerritorySummary(state));
            sb.AppendLine();
            sb.AppendLine("NATIVE POOL");
            var native = EcoCatalog.SpeciesForLevel(level);
            // The native pool is sorted by EcoCatalog.TierOrder and then by name. A species with
            // no live state on this moon shows population 0.
            foreach (var s in native.OrderBy(x => EcoCatalog.TierOrder(x.Def.Tier)).ThenBy(x => x.Name))
            {
                var st = EcologyRuntime.GetSpeciesState(state, s.Key);
                sb.AppendLine("  " + Pad(s.Name, 22) + " " + Pad(s.Def.Tier, 10) + " pop " +
                              Mathf.RoundToInt(st != null ? st.Population : 0f).ToString().PadLeft(3));
            }
            // An empty pool gets an explicit note instead of an empty section.
            if (native.Count == 0)
                sb.AppendLine("  Runtime pool not available yet.");
            sb.AppendLine();
            sb.AppendLine("CROPS");
            sb.AppendLine("  " + (moon.Crops != null && moon.Crops.Count > 0 ? string.Join(", ", moon.Crops.ToArray()) : "None listed."));
            sb.AppendLine("HAZARDS");
            // A null hazard list is treated as empty, as the crop line above does for a null crop
            // list.
            foreach (var h in moon.Hazards ?? new List<string>())
                sb.AppendLine("  - " + h);
            sb.AppendLine();
            // AppendWrapped prints nothing for null or blank text. The PROJECT heading is added
            // only when project text exists.
            AppendWrapped(sb, moon.Notes, "  ");
            if (!string.IsNullOrWhiteSpace(moon.Project))
            {
                sb.AppendLine();
                sb.AppendLine("PROJECT");
                AppendWrapped(sb, moon.Project, "  ");
            }
            sb.AppendLine();
            sb.AppendLine("Use ecocensus, ecoweb, or ecocultivation for live detail.");
            return sb.ToString();
        }

        /// <summary>
        /// Lists runtime species grouped by tier in TierOrder and sorted by name within each tier,
        /// marking those present on the current moon. When the runtime catalog is empty, it falls
        /// back to the authored definitions.
        /// </summary>
        public static string SpeciesIndex()
        {
            var sb = new StringBuilder();
            Header(sb, "SPECIES INDEX");
            // This can be null when no moon is loaded. Every per-row value then falls back to a
            // dash or a blank mark instead of a number.
            var state = EcologyRuntime.CurrentMoon();

            var all = EcoCatalog.AllRuntimeOrdered();
            if (all.Count == 0)
            {
                // Dormant: list every authored species without requiring the game assembly.
                foreach (var def in EcoData.Species.Species
                    .OrderBy(x => EcoCatalog.TierOrder(x.Tier)).ThenBy(x => x.Name))
                    sb.AppendLine("  " + Pad(def.Name, 24) + " " + Pad(def.Tier, 10) +
                                  " p" + def.Power.ToString("0.0") + "  [dormant]");
                sb.AppendLine();
                sb.AppendLine("The game assembly has not loaded a level pool yet.");
                return sb.ToString();
            }

            // Groups are sorted by EcoCatalog.TierOrder of the tier name, the same ordering the
            // dormant branch uses.
            foreach (var tierGroup in all.GroupBy(x => x.Def.Tier).OrderBy(g => EcoCatalog.TierOrder(g.Key)))
            {
                sb.AppendLine(tierGroup.Key.ToUpperInvariant());
                foreach (var s in tierGroup.OrderBy(x => x.Name))
                {
                    var ss = state != null ? EcologyRuntime.GetSpeciesState(state, s.Key) : null;
                    var present = ss != null && ss.Present ? "*" : " ";
                    var pop = ss != null ? Mathf.RoundToInt(ss.Population).ToString().PadLeft(3) : "  -";
                    // A spawn cap needs moon state, so it is shown only when the species has a
                    // state entry on the current moon.
                    var cap = ss != null ? EcologyRuntime.SpawnCap(state, s).ToString() : "-";
                    sb.AppendLine(" " + present + " " + Pad(s.Name, 22) + " p" + s.Power.ToString("0.0").PadLeft(4) +
                                  " pop " + pop + " cap " + cap + "  " + s.Habitat);
                }
            }
            sb.AppendLine();
            sb.AppendLine("* = present on current moon. Use ecospecies <name>.");
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the runtime entry found for the query and falls back to an authored definition;
        /// with neither, the page is a not-found notice. Habitat, power and the spawn cap limit
        /// come from the runtime entry when there is one.
        /// </summary>
        public static string SpeciesDetail(string query)
        {
            var sb = new StringBuilder();
            var runtime = EcoCatalog.GetRuntime(query);
            SpeciesDef def = runtime != null ? runtime.Def : EcoCatalog.FindAuthored(query);
            if (def == null)
            {
                Header(sb, "SPECIES NOT FOUND");
                sb.AppendLine("No species matches '" + query + "'.");
                sb.AppendLine("Use ecospecies for the index.");
                return sb.ToString();
            }

            Header(sb, def.Name.ToUpperInvariant());
            sb.AppendLine("Tier: " + def.Tier + "   Habitat: " + (runtime != null ? runtime.Habitat : def.Habitat));
            // The pen count is made plural except for exactly 1, giving 'yes (1 pen)' but 'yes (3
            // pens)'. Species that cannot be captured print 'no' with no cost.
            sb.AppendLine("Power: " + (runtime == null ? def.Power : runtime.Power).ToString("0.0") +
                          "   Capturable: " + (def.Capturable ? "yes (" + def.PenCost + " pen" + (def.PenCost == 1 ? "" : "s") + ")" : "no"));
            if (runtime != null)
                sb.AppendLine("Spawn cap limit: " + runtime.OriginalMaxCount + "   Runtime: live");
            else
                sb.AppendLine("Runtime: dormant on this install");

            // Live numbers print only when a current moon exists and holds state for this species.
            // The spawn cap also needs the runtime entry and shows 0 without it.
            var state = EcologyRuntime.CurrentMoon();
            if (state != null)
            {
                var s = EcologyRuntime.GetSpeciesState(state, def.Name);
                if (s != null)
                {
                    sb.AppendLine("Current moon: " + state.LevelName);
                    sb.AppendLine("  Population " + Mathf.RoundToInt(s.Population) +
                                  " / 100   Spawn cap " + (runtime != null ? EcologyRuntime.SpawnCap(state, runtime) : 0) +
                                  "   Killed " + s.Killed + "   Captured " + s.Captured);
                }
            }

            sb.AppendLine();
            sb.AppendLine("ROLE");
            AppendWrapped(sb, def.Role, "  ");
            sb.AppendLine();
            sb.AppendLine("DIET");
            AppendWrapped(sb, def.Diet, "  ");
            sb.AppendLine();
            sb.AppendLine("PREYS");
            // AppendList prints 'none recorded' for a null or empty list, so each of these three
            // headings has at least one line under it.
            AppendList(sb, def.Preys);
            sb.AppendLine("PREDATORS");
            AppendList(sb, def.Predators);
            sb.AppendLine("HOSTS");
            AppendList(sb, def.Hosts);
            sb.AppendLine();
            // The C and D legend in this heading refers to the markers printed on the canon and
            // mod note lines further down.
            sb.AppendLine("TRAITS (C = canon, D = mod)");
            foreach (var t in def.Traits ?? new List<string>())
                sb.AppendLine("  - " + t);
            sb.AppendLine();
            sb.AppendLine("PLAYER CONTROLS");
            foreach (var c in def.Controls ?? new List<string>())
                sb.AppendLine("  - " + c);
            sb.AppendLine();
            sb.AppendLine("CANON NOTES");
            foreach (var c in def.Canon ?? new List<string>())
                sb.AppendLine("  C  " + c);
            sb.AppendLine("MOD NOTES");
            foreach (var m in def.Mod ?? new List<string>())
                sb.AppendLine("  D  " + m);
            sb.AppendLine();
            AppendWrapped(sb, def.Notes, "  ");
            return sb.ToString();
        }

        /// <summary>
        /// Draws the current moon's food web in two parts: populated species grouped in a fixed
        /// tier order, then up to ten predator-prey links.
        /// </summary>
        public static string Web()
        {
            var sb = new StringBuilder();
            Header(sb, "FOOD WEB // CURRENT MOON");
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            var state = EcologyRuntime.CurrentMoon();
            if (level == null || state == null)
            {
                sb.AppendLine("No current moon.");
                return sb.ToString();
            }

            sb.AppendLine(level.PlanetName + "  Food " + Mathf.RoundToInt(state.Food) + "  " + EcologyRuntime.StabilityName(state.Stability));
            sb.AppendLine();

            // This is the display order of the tiers. A species whose tier matches none of these
            // six through TierIs does not appear in the tier section.
            var tiers = new[] { "Producer", "Primary", "Secondary", "Apex", "Parasite", "Anomaly" };
            foreach (var tier in tiers)
            {
                // For each tier, keeps the present species with a population above 0 that the
                // catalog resolves, largest population first.
                var group = state.Species.Values
                    .Where(s => s.Present && s.Population > 0f)
                    .Select(s => new { State = s, Runtime = EcoCatalog.GetRuntime(s.Key) })
                    .Where(x => x.Runtime != null && EcoCatalog.TierIs(x.Runtime.Def.Tier, tier))
                    .OrderByDescending(x => x.State.Population).ToList();
                if (group.Count == 0) continue;
                sb.AppendLine(tier.ToUpperInvariant());
                foreach (var item in group)
                    sb.AppendLine("  " + Pad(item.State.Name, 24) + " " +
                                  Mathf.RoundToInt(item.State.Population).ToString().PadLeft(3) + "  " +
                                  Bar(item.State.Population, 100, 14));
            }

            sb.AppendLine();
            sb.AppendLine("KEY LINKS");
            var counts = 0;
            // Links start only from consumers with a population of at least 10, largest first, the
            // same threshold below which the census says species cannot spawn.
            foreach (var consumer in state.Species.Values
                .Where(x => x.Present && x.Population >= 10f)
                .OrderByDescending(x => x.Population))
            {
                var r = EcoCatalog.GetRuntime(consumer.Key);
                if (r == null) continue;
                foreach (var prey in r.Def.Preys ?? new List<string>())
                {
                    // Prey names from the definition are normalised to the dictionary key form
                    // before lookup. Prey that is missing from the moon or no longer present is
                    // skipped.
                    var key = EcoCatalog.Normalize(prey);
                    SpeciesState preyState;
                    if (!state.Species.TryGetValue(key, out preyState) || !preyState.Present) continue;
                    sb.AppendLine("  " + consumer.Name + " <- " + preyState.Name);
                    counts++;
                    // One counter is shared across all consumers. The inner break ends this
                    // consumer's prey loop, and the matching check below ends the outer loop, so
                    // at most ten links are printed.
                    if (counts >= 10) break;
                }
                if (counts >= 10) break;
            }
            if (counts == 0) sb.AppendLine("  No direct links are recorded yet.");
            sb.AppendLine();
            sb.AppendLine("Arrow points from food to eater. Use ecospecies for a full sheet.");
            return sb.ToString();
        }

        /// <summary>
        /// Shows the power budget arithmetic for the current moon using
        /// EcologyRuntime.ComputeBudget. It then adds fixed reference tables and per-species caps.
        /// </summary>
        public static string Budget()
        {
            var sb = new StringBuilder();
            Header(sb, "POWER BUDGET");
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            // Without a current level there are no numbers to show, so the formula is printed as
            // text instead.
            if (level == null)
            {
                sb.AppendLine("No current moon. The formula is global:");
                sb.AppendLine("  Outside = Base + FoodModifier + StabilityModifier - ApexResidents");
                sb.AppendLine("  Inside = Base + FoodModifier + StabilityModifier");
                // As a worked case of this printed formula, Food 73 gives floor(23 / 10) = +2,
                // which matches the 70-79 row of the table printed further down.
                sb.AppendLine("  FoodModifier = floor((Food - 50) / 10), clamp -5..+10");
                sb.AppendLine("  Stability: Thriving +2, Stable 0, Stressed -2, Collapsing -4");
                sb.AppendLine("  Each occupied Relay Spire or Burrow subtracts its resident power from Outside.");
                return sb.ToString();
            }
            var state = EcologyRuntime.GetOrCreate(level);
            var budget = EcologyRuntime.ComputeBudget(level, state);
            sb.AppendLine(level.PlanetName);
            sb.AppendLine();
            sb.AppendLine("OUTSIDE");
            sb.AppendLine("  Base            " + budget.OutsideBase);
            sb.AppendLine("  Food " + Mathf.RoundToInt(state.Food) + "        " + Signed(budget.FoodModifier));
            sb.AppendLine("  Stability       " + Signed(budget.StabilityModifier) + "  (" + EcologyRuntime.StabilityName(state.Stability) + ")");
            sb.AppendLine("  Apex residents  -" + budget.ApexPower);
            sb.AppendLine("  = Budget        " + budget.OutsideBudget);
            sb.AppendLine();
            sb.AppendLine("INSIDE");
            sb.AppendLine("  Base            " + budget.InsideBase);
            // Inside has no apex line. The same food and stability modifiers are combined here
            // into one signed figure.
            sb.AppendLine("  Food + Stability " + Signed(budget.FoodModifier + budget.StabilityModifier));
            sb.AppendLine("  = Budget        " + budget.InsideBudget);
            sb.AppendLine();
            sb.AppendLine("DAYTIME");
            // Daytime shows only its base and its result, with no modifier lines.
            sb.AppendLine("  Base            " + budget.DaytimeBase);
            sb.AppendLine("  = Budget        " + budget.DaytimeBudget);
            sb.AppendLine();
            sb.AppendLine("FOOD MODIFIER TABLE");
            sb.AppendLine("  Food  0-9: -5   10-19: -4   20-29: -3   30-39: -2");
            sb.AppendLine("  40-49: -1   50-59: 0   60-69: +1   70-79: +2");
            sb.AppendLine("  80-89: +3   90-99: +4   100: +5 (cap +10 is available to special effects)");
            sb.AppendLine();
            sb.AppendLine("SPAWN CAP");
            // Worked cases of the printed rule: pop 45 gives ceil(45 / 20) = 3, pop 100 reaches
            // the maximum of 5, and pop 9 gives 0.
            sb.AppendLine("  pop < 10  -> 0 spawns");
            sb.AppendLine("  pop >= 10 -> ceil(pop / 20), maximum 5");
            sb.AppendLine("  Apex territory -> one spawn slot per occupied anchor");
            sb.AppendLine();
            var species = EcoCatalog.SpeciesForLevel(level);
            sb.AppendLine("CURRENT CAPS");
            // Lists the level's species pool with the highest power first and ties broken by name.
            // Species with no state on this moon are skipped.
            foreach (var s in species.OrderByDescending(x => x.Power).ThenBy(x => x.Name))
            {
                var ss = EcologyRuntime.GetSpeciesState(state, s.Key);
                if (ss == null) continue;
                sb.AppendLine("  " + Pad(s.Name, 24) + " pop " + Mathf.RoundToInt(ss.Population).ToString().PadLeft(3) +
                              "  cap " + EcologyRuntime.SpawnCap(state, s) + "  cost " + s.Power.ToString("0.0"));
            }
            sb.AppendLine();
            // When the ApexPower config entry is missing, the text falls back to 12, the same
            // figure the reduction hints in Territories mention.
            sb.AppendLine("Apex residents cost " + (Plugin.ApexPower != null ? Plugin.ApexPower.Value.ToString("0.0") : "12") + " power each.");
            return sb.ToString();
        }

        /// <summary>
        /// Groups every species state on the current moon, including ones no longer present, by the
        /// runtime habitat string.
        /// </summary>
        public static string Census()
        {
            var sb = new StringBuilder();
            Header(sb, "SPECIES CENSUS");
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            var state = EcologyRuntime.CurrentMoon();
            if (level == null || state == null)
            {
                sb.AppendLine("No current moon.");
                return sb.ToString();
            }

            sb.AppendLine(level.PlanetName + "   Food " + Mathf.RoundToInt(state.Food) + "   " + EcologyRuntime.StabilityName(state.Stability));
            sb.AppendLine();

            // Habitat names are matched as exact strings, so a runtime habitat outside these five
            // labels does not appear on this page at all.
            var habitats = new[] { "Outside", "Inside", "Daytime", "Outside / Inside", "Any" };
            foreach (var habitat in habitats)
            {
                var group = state.Species.Values
                    .Select(s => new { State = s, Runtime = EcoCatalog.GetRuntime(s.Key) })
                    .Where(x => x.Runtime != null && (x.Runtime.Habitat == habitat ||
                        (habitat == "Any" && x.Runtime.Habitat == "Any")))
                    .OrderByDescending(x => x.State.Population).ToList();
                if (group.Count == 0) continue;
                sb.AppendLine(habitat.ToUpperInvariant());
                foreach (var item in group)
                {
                    var cap = EcologyRuntime.SpawnCap(state, item.Runtime);
                    // The non-present check comes before the introduced check, so an introduced
                    // species that has died out shows as EXTINCT.
                    var mark = !item.State.Present ? "EXTINCT" : (item.State.Introduced ? "INTRO" : "");
                    sb.AppendLine("  " + Pad(item.State.Name, 22) + " " +
                                  Mathf.RoundToInt(item.State.Population).ToString().PadLeft(3) + "  cap " +
                                  cap + "  p" + item.Runtime.Power.ToString("0.0").PadLeft(4) + "  " + mark);
                }
            }
            sb.AppendLine();
            sb.AppendLine("Species below 10 population cannot spawn. Protect producers first.");
            return sb.ToString();
        }

        /// <summary>
        /// Lists each apex anchor with its status and resident, followed by the commands and costs
        /// that reduce apex pressure.
        /// </summary>
        public static string Territories()
        {
            var sb = new StringBuilder();
            Header(sb, "APEX TERRITORIES");
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            var state = EcologyRuntime.CurrentMoon();
            if (level == null || state == null)
            {
                sb.AppendLine("No current moon.");
                return sb.ToString();
            }

            sb.AppendLine("Old Birds claim Relay Spires. Earth Leviathans claim Burrows.");
            sb.AppendLine("One resident per intact anchor. Each resident costs " +
                          (Plugin.ApexPower != null ? Plugin.ApexPower.Value.ToString("0.0") : "12") + " power.");
            sb.AppendLine();

            // With no anchors, the page ends after the intro lines and skips the reduction help.
            if (state.Territories.Count == 0)
            {
                sb.AppendLine("No apex anchors on this moon.");
                return sb.ToString();
            }

            // Sorted by anchor type and then by id, so anchors of the same kind sit together.
            foreach (var t in state.Territories.Values.OrderBy(x => x.Type).ThenBy(x => x.Id))
            {
                var label = EcoSim.TerritoryLabel(t);
                // Destroyed is checked before occupied, so an anchor that is destroyed but still
                // flagged occupied reads DESTROYED. TerritorySummary counts it the same way.
                var status = t.Destroyed ? "DESTROYED" : (t.Occupied ? "OCCUPIED" : "EMPTY");
                sb.AppendLine(Pad(label, 20) + " " + Pad(status, 10) + " " + Safe(t.ResidentName, "-"));
                // Demolition hints appear only for intact anchors, and the reclaim timer only for
                // anchors that are both intact and empty.
                if (!t.Destroyed)
                    sb.AppendLine("  ID: " + t.Id + "   demolition: ecodestroy " + t.Id);
                if (!t.Occupied && !t.Destroyed)
                    sb.AppendLine("  Reclaim in " + t.ReclaimIn + " cycle(s) if Food and Stability hold.");
            }
            sb.AppendLine();
            sb.AppendLine("REDUCTION");
            sb.AppendLine("  ecodestroy <id> buys a demolition charge and permanently removes the anchor.");
            sb.AppendLine("  Relay charge $150; Burrow charge $200. Both are host-only.");
            sb.AppendLine("  Kill the resident with a Nutcracker shotgun (Old Bird) or explosives (Leviathan).");
            sb.AppendLine("  Drop the moon budget below 12 to suppress new apex spawns.");
            sb.AppendLine("  Ironroot and stable soil prevent new Burrows.");
            return sb.ToString();
        }

        /// <summary>
        /// Shows the crops planted on the current moon sorted by name, then the crops EcoCatalog
        /// offers for this level with their cost and per-cycle effects.
        /// </summary>
        public static string Cultivation()
        {
            var sb = new StringBuilder();
            Header(sb, "CULTIVATION");
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            var state = EcologyRuntime.CurrentMoon();
            if (level == null || state == null)
            {
                sb.AppendLine("No current moon.");
                return sb.ToString();
            }
            sb.AppendLine(level.PlanetName + "   Food " + Mathf.RoundToInt(state.Food) + "   " + EcologyRuntime.StabilityName(state.Stability));
            sb.AppendLine();

            if (state.Crops.Count == 0)
            {
                sb.AppendLine("No active crops.");
            }
            else
            {
                sb.AppendLine("ACTIVE CROPS");
                foreach (var c in state.Crops.Values.OrderBy(x => x.Name))
                    sb.AppendLine("  " + Pad(c.Name, 18) + " x" + c.Amount + "  hp " + Mathf.RoundToInt(c.Health) +
                                  "  blight " + Mathf.RoundToInt(c.Blight) + (c.Pollinated ? "  pollinated" : ""));
                sb.AppendLine();
            }

            sb.AppendLine("AVAILABLE CROPS");
            foreach (var c in EcoCatalog.CropsForMoon(level))
                sb.AppendLine("  " + Pad(c.Name, 18) + " $" + c.Cost + "  food +" + c.FoodPerCycle.ToString("0.0") +
                              "  stab " + Signed(Mathf.RoundToInt(c.StabilityPerCycle)) + "  blight " + c.BlightRisk);
            sb.AppendLine();
            sb.AppendLine("ecoplant <name> buys and plants a crop on this moon.");
            sb.AppendLine("ecocare <name> spends credits to reduce blight.");
            sb.AppendLine("ecocrop <name> shows requirements and exact steps.");
            return sb.ToString();
        }

        /// <summary>
        /// Full crop sheet from EcoCatalog.FindCrop. A query that matches no crop returns only a
        /// not-found banner and one line.
        /// </summary>
        public static string CropDetail(string query)
        {
            var sb = new StringBuilder();
            var crop = EcoCatalog.FindCrop(query);
            if (crop == null)
            {
                Header(sb, "CROP NOT FOUND");
                sb.AppendLine("No crop matches '" + query + "'.");
                return sb.ToString();
            }
            Header(sb, crop.Name.ToUpperInvariant());
            sb.AppendLine(crop.Kind + "  //  " + crop.Role);
            sb.AppendLine("Cost $" + crop.Cost + "   Food +" + crop.FoodPerCycle.ToString("0.0") + "   Stability " + Signed(Mathf.RoundToInt(crop.StabilityPerCycle)) + "   Blight " + crop.BlightRisk);
            sb.AppendLine("Pollinator: " + crop.Pollinator);
            sb.AppendLine("Habitat: " + crop.Habitat);
            sb.AppendLine();
            sb.AppendLine("EFFECT");
            AppendWrapped(sb, crop.Effect, "  ");
            sb.AppendLine();
            sb.AppendLine("REQUIREMENTS");
            foreach (var r in crop.Requirements ?? new List<string>())
                sb.AppendLine("  - " + r);
            sb.AppendLine();
            sb.AppendLine("STEPS");
            int n = 1;
            // Steps are numbered from 1 in list order. n++ prints the current value and then
            // advances it.
            foreach (var step in crop.Steps ?? new List<string>())
                sb.AppendLine("  " + n++ + ". " + step);
            // The warning section appears only when the warning text is not blank.
            if (!string.IsNullOrWhiteSpace(crop.Warning))
            {
                sb.AppendLine();
                sb.AppendLine("WARNING");
                AppendWrapped(sb, crop.Warning, "  ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows pen usage and every stored specimen sorted by pen number. When the hold is empty
        /// or missing, it shows capture instructions instead.
        /// </summary>
        public static string Hold()
        {
            var sb = new StringBuilder();
            Header(sb, "SPECIMEN HOLD");
            // Like UsedPens, missing data reads as an empty hold.
            var hold = EcologyRuntime.Data != null ? EcologyRuntime.Data.Hold : null;
            // Capacity goes through HoldCapacity, so it is at least the configured pen count and
            // always between 1 and 8.
            int capacity = HoldCapacity();

            sb.AppendLine("Pens: " + UsedPens() + " / " + capacity + " used");
            sb.AppendLine("Live specimens stay with the ship between moons.");
            sb.AppendLine();

            if (hold == null || hold.Specimens.Count == 0)
            {
                sb.AppendLine("The hold is empty.");
                sb.AppendLine();
                // The capture key label falls back to F8 when its config entry is missing, the
                // same fallback that Gear and Items use.
                sb.AppendLine("Stun a capturable creature, stand within 5 m, and press " + (Plugin.CaptureKeyName != null ? Plugin.CaptureKeyName.Value : "F8") + ".");
                return sb.ToString();
            }

            sb.AppendLine("PEN  SPECIMEN               COST  HEALTH  STRESS  NOTE");
            sb.AppendLine("---------------------------------------------------------------");
            foreach (var s in hold.Specimens.OrderBy(x => x.Pen))
            {
                // The juvenile check comes first, so a juvenile hive shows its growth percentage
                // rather than 'live hive'.
                var info = s.Juvenile ? "juvenile " + Mathf.RoundToInt(s.Growth) + "%" :
                    (s.Hive ? "live hive" : "adult");
                // Pad widths of 4, 22, 5, 7 and 7 keep each row under the column header above. A
                // name longer than 22 characters is cut.
                sb.AppendLine(Pad(s.Pen.ToString(), 4) + " " + Pad(s.Name, 22) + " " +
                              Pad(s.PenCost.ToString(), 5) + " " +
                              Pad(Mathf.RoundToInt(s.Health).ToString(), 7) + " " +
                              Pad(Mathf.RoundToInt(s.Stress).ToString(), 7) + " " + info);
            }
            sb.AppendLine();
            sb.AppendLine("ecohold enter   visit the containment deck");
            sb.AppendLine("ecohold exit    return to the ship");
            sb.AppendLine("ecorelease <pen> release on the current moon");
            return sb.ToString();
        }

        /// <summary>
        /// Fixed capture reference text. The capture key name is the only value read from
        /// configuration.
        /// </summary>
        public static string Gear()
        {
            var sb = new StringBuilder();
            Header(sb, "CAPTURE GEAR");
            sb.AppendLine("Capture key: " + (Plugin.CaptureKeyName != null ? Plugin.CaptureKeyName.Value : "F8"));
            sb.AppendLine("Hold deck key: F9");
            sb.AppendLine("Requirement: the creature must be stunned, not dead.");
            sb.AppendLine("Range: 5 m from the host player.");
            sb.AppendLine();
            sb.AppendLine("PEN COSTS");
            sb.AppendLine("  Small (1)   Manticoil, Locust, Hoarding Bug, Snare Flea");
            sb.AppendLine("  Medium (2)  Baboon Hawk, Bunker Spider, Thumper, Butler, Hive");
            sb.AppendLine("  Large (3)   Nutcracker, Eyeless Dog, Adult Sapsucker");
            sb.AppendLine("  Huge (4)    Forest Keeper, Old Bird, Bracken, Cave Dweller");
            sb.AppendLine();
            sb.AppendLine("NOT CAPTURABLE");
            sb.AppendLine("  Earth Leviathan, Coil-Head, Jester, Ghost Girl, Barber, Clay Surgeon.");
            sb.AppendLine("  Cadaver Growths, Cadaver Bloom, and Vain Shroud are sample-only.");
            sb.AppendLine();
            sb.AppendLine("Capture removes the creature from the moon and lowers its population.");
            return sb.ToString();
        }

        /// <summary>
        /// Describes the tools that run from the terminal. The crop prices, the hold capacity and
        /// the capture key name are the only values read at run time.
        /// </summary>
        public static string Items()
        {
            var sb = new StringBuilder();
            Header(sb, "ECOLOGY TOOLS AND ITEMS");
            sb.AppendLine("This version deliberately adds no inventory items. Every tool is a");
            sb.AppendLine("terminal action or a keybind, so vanilla clients need no mod item IDs.");
            sb.AppendLine();
            sb.AppendLine("FIELD CAPTURE KIT");
            sb.AppendLine("  Unlock: always available.");
            sb.AppendLine("  Use: stun a creature, stand within 5 m, press " + (Plugin.CaptureKeyName != null ? Plugin.CaptureKeyName.Value : "F8") + ".");
            sb.AppendLine("  Cost: free. Requires an empty pen in the Specimen Hold.");
            sb.AppendLine();
            sb.AppendLine("SPECIMEN HOLD");
            sb.AppendLine("  Unlock: always available on the host ship.");
            sb.AppendLine("  Use: 'ecohold enter' or F9. Capacity " + HoldCapacity() + " pens, configurable to 8.");
            sb.AppendLine("  Cost: none. Pen cost is paid in capacity, not credits.");
            sb.AppendLine();
            sb.AppendLine("CONTAINMENT DECK");
            sb.AppendLine("  Unlock: always available.");
            sb.AppendLine("  Use: F9 toggles the deck. 'ecohold exit' returns to the ship.");
            sb.AppendLine();
            sb.AppendLine("CULTIVATION KIT");
            sb.AppendLine("  Unlock: always available at the terminal.");
            // Joins every authored crop cost in EcoData order, so costs of 40 and 60 print as '$40
            // / $60.'.
            sb.AppendLine("  Use: 'ecoplant <crop>'. Prices: $" + string.Join(" / $", EcoData.Crops.Crops.Select(c => c.Cost.ToString()).ToArray()) + ".");
            sb.AppendLine("  Use: 'ecocare <crop>' for a $25 blight treatment.");
            sb.AppendLine();
            sb.AppendLine("RELAY DEMOLITION CHARGE");
            sb.AppendLine("  Unlock: always available at the terminal.");
            sb.AppendLine("  Use: 'ecodestroy relay1' while on the moon.");
            sb.AppendLine("  Cost: $150. Permanently destroys one Relay Spire.");
            sb.AppendLine();
            sb.AppendLine("BURROW DEMOLITION CHARGE");
            sb.AppendLine("  Unlock: always available at the terminal.");
            sb.AppendLine("  Use: 'ecodestroy burrow1' while on the moon.");
            sb.AppendLine("  Cost: $200. Permanently destroys one Burrow.");
            sb.AppendLine();
            sb.AppendLine("ECOLOGY SURVEY TERMINAL");
            sb.AppendLine("  Unlock: ship terminal.");
            sb.AppendLine("  Use: 'ecohelp'. Includes every species, moon, crop, and mechanic.");
            sb.AppendLine();
            sb.AppendLine("FIELD LOG");
            sb.AppendLine("  Unlock: always available.");
            sb.AppendLine("  Use: 'ecolog 12'. Stores the last 24 events per moon.");
            sb.AppendLine();
            sb.AppendLine("DATA-SHEET OVERRIDE");
            sb.AppendLine("  Unlock: file access.");
            sb.AppendLine("  Use: edit BepInEx/plugins/LethalEcology/Data/*.json.");
            sb.AppendLine();
            sb.AppendLine("Nothing here is a separate inventory item, so there is no item ID");
            sb.AppendLine("conflict with other mods and no asset bundle to install.");
            return sb.ToString();
        }

        /// <summary>
        /// Fixed compatibility notes. Only the profile label is read from configuration, and
        /// FullEcology is printed when that entry is missing.
        /// </summary>
        public static string Compat()
        {
            var sb = new StringBuilder();
            Header(sb, "COMPATIBILITY");
            sb.AppendLine("Profile: " + (Plugin.Profile != null ? Plugin.Profile.Value.ToString() : "FullEcology"));
            sb.AppendLine("Host-authoritative: yes");
            sb.AppendLine("Vanilla clients: supported for core ecology");
            sb.AppendLine("External mod dependency: none");
            sb.AppendLine("Assets: no custom asset bundles are required for v1");
            sb.AppendLine();
            sb.AppendLine("The mod discovers enemies and moons at runtime.");
            sb.AppendLine("Unknown species get a generated profile from their EnemyType.");
            sb.AppendLine("Unknown moons use their actual vanilla enemy pool and power bases.");
            sb.AppendLine();
            sb.AppendLine("Canon-first profile preserves vanilla spawn selection.");
            sb.AppendLine("Full Ecology applies budget, caps, rarity weights, and territory.");
            sb.AppendLine();
            sb.AppendLine("Data overrides: BepInEx/plugins/LethalEcology/Data/*.json");
            sb.AppendLine("Save sidecar: BepInEx/config/LethalEcology/saves/");
            sb.AppendLine("The Lethal Company save files are never edited.");
            return sb.ToString();
        }

        /// <summary>
        /// Numbered quick-start steps. Line advances this counter by reference, so the numbers stay
        /// consecutive.
        /// </summary>
        public static string Manual()
        {
            var sb = new StringBuilder();
            Header(sb, "QUICK-START MANUAL");
            int step = 1;
            Line(sb, ref step, "Type ecohelp at the ship terminal. Read ecostatus.");
            Line(sb, ref step, "Check ecobudget. Food and Stability decide how many creatures can spawn.");
            Line(sb, ref step, "Check ecocensus. Any species below 10 population cannot spawn.");
            Line(sb, ref step, "Plant a food crop with ecoplant Nectar Bloom or Saproot, then check ecocultivation.");
            Line(sb, ref step, "Stun a small creature and press the capture key. Check ecohold.");
            Line(sb, ref step, "Travel to another moon, use ecohold enter, then ecorelease <pen>.");
            Line(sb, ref step, "Watch ecoweb for three quotas. Introduced species can outcompete natives.");
            Line(sb, ref step, "For Old Birds and Leviathans, read ecoterritory before fighting.");
            Line(sb, ref step, "Destroy anchors, kill residents, or drop the budget below 12.");
            Line(sb, ref step, "Keep at least one producer and one primary consumer alive.");
            sb.AppendLine();
            sb.AppendLine("The terminal is the manual. Every number is derived from live state.");
            return sb.ToString();
        }

        /// <summary>
        /// Prints one line per mechanic in EcoData order, with each name padded to 22 columns.
        /// </summary>
        public static string Mechanics()
        {
            var sb = new StringBuilder();
            Header(sb, "MECHANICS INDEX");
            foreach (var m in EcoData.Mechanics.Mechanics)
                sb.AppendLine(Pad(m.Name, 22) + " " + m.Summary);
            sb.AppendLine();
            sb.AppendLine("Use ecomechanic <name> for the full explanation.");
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the summary and then each detail in turn. AppendWrapped repeats its prefix on
        /// every wrapped line, so continuation lines of a long detail also start with '  - '.
        /// </summary>
        public static string MechanicDetail(string query)
        {
            var sb = new StringBuilder();
            var m = EcoCatalog.FindMechanic(query);
            if (m == null)
            {
                Header(sb, "MECHANIC NOT FOUND");
                sb.AppendLine("No mechanic matches '" + query + "'.");
                return sb.ToString();
            }
            Header(sb, m.Name.ToUpperInvariant());
            AppendWrapped(sb, m.Summary, "  ");
            sb.AppendLine();
            foreach (var d in m.Details ?? new List<string>())
            {
                AppendWrapped(sb, d, "  - ");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints the last count entries of the current moon's log list, in their stored order.
        /// </summary>
        public static string Log(int count)
        {
            var sb = new StringBuilder();
            Header(sb, "FIELD LOG");
            var state = EcologyRuntime.CurrentMoon();
            if (state == null || state.Log.Count == 0)
            {
                sb.AppendLine("No log entries on this moon yet.");
                return sb.ToString();
            }
            // The count is clamped to 1..24. With 30 entries and a count of 12, Skip(18) leaves
            // the final 12. With 5 entries and a count of 12, Mathf.Max keeps the skip at 0, so
            // all 5 print.
            count = Mathf.Clamp(count, 1, 24);
            foreach (var line in state.Log.Skip(Mathf.Max(0, state.Log.Count - count)))
                sb.AppendLine("  " + line);
            return sb.ToString();
        }

        /// <summary>
        /// Case-insensitive substring search over species, crops, moons and mechanics. Each hit is
        /// printed with the command that opens its sheet.
        /// </summary>
        public static string Find(string query)
        {
            var sb = new StringBuilder();
            // The query must not be null, because it is upper-cased for the banner before any
            // other step.
            Header(sb, "SEARCH // " + query.ToUpperInvariant());
            // Species also match on their catalog key against the normalised query, so a query in
            // key form can hit even when the display name does not contain it.
            var q = EcoCatalog.Normalize(query);
            int hits = 0;

            foreach (var s in EcoCatalog.AllRuntimeOrdered())
            {
                if (s.Name.ToLowerInvariant().Contains(query.ToLowerInvariant()) || s.Key.Contains(q))
                {
                    sb.AppendLine("  SPECIES   " + s.Name + "  -> ecospecies " + s.Name);
                    hits++;
                    // The hit limits are cumulative: species stop at 8 total hits, crops at 12,
                    // moons at 16 and mechanics at 20. Each later category gets whatever room the
                    // earlier ones left, so 8 species hits leave room for at most 4 crops, while 3
                    // species hits allow up to 9.
                    if (hits >= 8) break;
                }
            }
            foreach (var c in EcoData.Crops.Crops)
            {
                if (c.Name.ToLowerInvariant().Contains(query.ToLowerInvariant()))
                {
                    sb.AppendLine("  CROP      " + c.Name + "  -> ecocrop " + c.Name);
                    hits++;
                    if (hits >= 12) break;
                }
            }
            // Moons are searched by name among the authored moon definitions in EcoData, not among
            // the game's levels.
            foreach (var m in EcoData.Moons.Moons)
            {
                if (m.Name.ToLowerInvariant().Contains(query.ToLowerInvariant()))
                {
                    sb.AppendLine("  MOON      " + m.Name + "  -> ecomoon " + m.Name);
                    hits++;
                    if (hits >= 16) break;
                }
            }
            foreach (var m in EcoData.Mechanics.Mechanics)
            {
                // Mechanics match on their name or their summary, and a null summary is treated as
                // empty.
                if (m.Name.ToLowerInvariant().Contains(query.ToLowerInvariant()) ||
                    (m.Summary ?? "").ToLowerInvariant().Contains(query.ToLowerInvariant()))
                {
                    sb.AppendLine("  MECHANIC  " + m.Name + "  -> ecomechanic " + m.Name);
                    hits++;
                    if (hits >= 20) break;
                }
            }
            if (hits == 0)
                sb.AppendLine("No matches. Try a shorter word.");
            return sb.ToString();
        }


        /// <summary>
        /// Matching runs in this order: the normalised planet name, the normalised form of 'level
        /// &lt;id&gt;', then the raw id against the trimmed query. A query of '5' therefore finds
        /// the level with id 5 through the third test. If none match, the first level whose catalog
        /// moon equals moon is used, and the current level comes last.
        /// </summary>
        private static SelectableLevel FindLevel(string query, MoonDef moon)
        {
            // Returns null when there is no round object or level list, or when the fallback
            // reaches a missing current level.
            var start = StartOfRound.Instance;
            if (start == null || start.levels == null) return null;
            if (!string.IsNullOrWhiteSpace(query))
            {
                var q = EcoCatalog.Normalize(query);
                foreach (var level in start.levels)
                {
                    // Null slots in the level array are skipped in both passes.
                    if (level == null) continue;
                    if (EcoCatalog.Normalize(level.PlanetName) == q ||
                        EcoCatalog.Normalize("level " + level.levelID) == q ||
                        level.levelID.ToString() == query.Trim())
                        return level;
                }
            }
            if (moon != null)
            {
                foreach (var level in start.levels)
                    if (level != null && EcoCatalog.FindMoon(level) == moon) return level;
            }
            return start.currentLevel;
        }

        /// <summary>
        /// Sums the pen costs, so a 1-pen and a 3-pen specimen together occupy 4 pens. Missing hold
        /// data counts as 0.
        /// </summary>
        private static int UsedPens()
        {
            var hold = EcologyRuntime.Data != null ? EcologyRuntime.Data.Hold : null;
            if (hold != null) return hold.Specimens.Sum(s => s.PenCost);
            return 0;
        }

        /// <summary>
        /// Takes the larger of the saved hold capacity and the configured pen count, which defaults
        /// to 4 when the entry is missing, then clamps to 1..8. A saved 3 with a config of 6 gives
        /// 6, and a config of 12 gives 8.
        /// </summary>
        private static int HoldCapacity()
        {
            var hold = EcologyRuntime.Data != null ? EcologyRuntime.Data.Hold : null;
            int configured = Plugin.HoldPens != null ? Plugin.HoldPens.Value : 4;
            return Mathf.Clamp(hold != null ? Mathf.Max(hold.Capacity, configured) : configured, 1, 8);
        }

        /// <summary>
        /// Empty is derived as the total minus occupied minus destroyed. Occupied counts only
        /// intact anchors, so no anchor is counted twice: 4 anchors with 1 destroyed and 2 occupied
        /// read '2 occupied, 1 destroyed, 1 empty'.
        /// </summary>
        private static string TerritorySummary(MoonState state)
        {
            if (state == null || state.Territories.Count == 0) return "none";
            int occupied = state.Territories.Values.Count(t => !t.Destroyed && t.Occupied);
            int destroyed = state.Territories.Values.Count(t => t.Destroyed);
            return occupied + " occupied, " + destroyed + " destroyed, " +
                   (state.Territories.Count - occupied - destroyed) + " empty";
        }

        /// <summary>
        /// The weight used to rank dominant species. An unresolved key counts with power 1; power
        /// 3.0 at population 40 scores 120 and beats power 1.0 at population 90.
        /// </summary>
        private static float PopulationPower(SpeciesState s)
        {
            var r = EcoCatalog.GetRuntime(s.Key);
            return (r != null ? r.Power : 1f) * s.Population;
        }

        /// <summary>
        /// The banner is a rule line, the title indented by one space, and a second rule line.
        /// Titles are neither wrapped nor cut.
        /// </summary>
        private static void Header(StringBuilder sb, string title)
        {
            sb.AppendLine("==============================================================");
            sb.AppendLine(" " + title);
            sb.AppendLine("==============================================================");
        }

        /// <summary>
        /// Pads the command to 26 columns with no separator after it. A command of exactly 26
        /// characters leaves no gap before its description, and a longer one is cut.
        /// </summary>
        private static void Command(StringBuilder sb, string command, string description)
        {
            sb.AppendLine("  " + Pad(command, 26) + description);
        }

        /// <summary>
        /// Writes one numbered step and advances the caller's counter through ref.
        /// </summary>
        private static void Line(StringBuilder sb, ref int n, string text)
        {
            sb.AppendLine("  " + n + ". " + text);
            n++;
        }

        private static void AppendList(StringBuilder sb, List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                sb.AppendLine("  - none recorded");
                return;
            }
            foreach (var v in values)
                sb.AppendLine("  - " + v);
        }

        /// <summary>
        /// Greedy word wrap. It removes carriage returns and splits on newlines, then packs
        /// space-separated words while the next word plus its joining space fits in Width minus the
        /// prefix length. Runs of spaces collapse to one, and a blank paragraph produces no line,
        /// so blank lines in the source text are dropped.
        /// </summary>
        private static void AppendWrapped(StringBuilder sb, string text, string prefix)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var line = new StringBuilder();
                foreach (var word in words)
                {
                    // With the prefix '  ' the limit is 60. A line already holding 55 characters
                    // is flushed before a 5-letter word (55 + 5 + 1 = 61) but keeps a 4-letter one
                    // (60).
                    if (line.Length + word.Length + 1 > Width - prefix.Length)
                    {
                        sb.AppendLine(prefix + line);
                        line.Clear();
                    }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                }
                if (line.Length > 0) sb.AppendLine(prefix + line);
            }
        }

        /// <summary>
        /// Fills width × value / max cells, rounded and clamped to 0..width. A max below 1 is
        /// raised to 1, so the division is never by zero. For value 37, max 100 and width 14,
        /// round(5.18) gives 5 '#' cells and 9 '-' cells.
        /// </summary>
        private static string Bar(float value, float max, int width)
        {
            int filled = Mathf.Clamp(Mathf.RoundToInt((value / Mathf.Max(1f, max)) * width), 0, width);
            return "[" + new string('#', filled) + new string('-', width - filled) + "]";
        }

        /// <summary>
        /// Puts '+' before zero and positive values, while negatives already carry their '-'. So 0
        /// gives '+0' and -3 gives '-3'.
        /// </summary>
        private static string Signed(int value)
        {
            return value < 0 ? value.ToString() : "+" + value;
        }

        /// <summary>
        /// Makes a fixed-width cell: null becomes blanks, longer text is cut to the width, and
        /// shorter text is padded on the right.
        /// </summary>
        private static string Pad(string value, int width)
        {
            if (value == null) value = "";
            if (value.Length > width) return value.Substring(0, width);
            return value.PadRight(width);
        }

        /// <summary>
        /// Replaces null, empty or whitespace-only text with the fallback, so a blank risk level
        /// prints '?'.
        /// </summary>
        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
