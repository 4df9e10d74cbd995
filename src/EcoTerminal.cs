/*
 * Turns a typed terminal line into an eco page. The line is split into a lower-cased command and
 * its argument, and host-only actions are refused on clients. Each command then either renders a
 * page through EcologyText or changes moon state through EcologyRuntime. Paid actions check and
 * deduct the terminal's group credits before they touch any state, then log and save. Every
 * handled line is shown through a new node; a command it does not know returns false with nothing
 * shown.
 */
using System.Linq;
using UnityEngine;

namespace LethalEcology
{
    // Dispatches the eco commands typed at the ship terminal: the first word is the command, the rest its argument.
    public static class EcoTerminal
    {
        public static bool TryHandle(Terminal terminal, string typed)
        {
            // A null line is treated as empty, which matches no command, so the method returns
            // false.
            string line = (typed ?? "").Trim();
            int space = line.IndexOf(' ');
            // Only the command is lower-cased, so EcoPlant works. The argument keeps its case for
            // names, and option is a lower-cased copy for keyword checks.
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            string option = argument.ToLowerInvariant();
            // ecohold changes state only with enter or exit. Bare ecohold, or ecohold with any
            // other word, just shows the hold, which clients may also do.
            bool holdMove = command == "ecohold" && (option == "enter" || option == "exit");
            // Every action is host-authoritative: a client is told so and nothing changes.
            if ((holdMove || Actions.Contains(command)) && (StartOfRound.Instance == null || !StartOfRound.Instance.IsServer))
            {
                Show(terminal, "Only the host can use " + command + ".");
                return true;
            }
            string page;
            switch (command)
            {
                case "ecohelp": page = EcologyText.Help(); break;
                case "ecoindex": page = EcologyText.Index(); break;
                case "ecofind": page = argument.Length == 0 ? "Usage: ecofind <text>" : EcologyText.Find(argument); break;
                case "ecostatus": page = EcologyText.Status(); break;
                case "ecomoons": page = EcologyText.Moons(); break;
                case "ecomoon": page = argument.Length == 0 ? "Usage: ecomoon <moon>" : EcologyText.MoonDetail(argument); break;
                case "ecospecies": page = argument.Length == 0 ? EcologyText.SpeciesIndex() : EcologyText.SpeciesDetail(argument); break;
                case "ecoweb": page = EcologyText.Web(); break;
                case "ecobudget": page = EcologyText.Budget(); break;
                case "ecocensus": page = EcologyText.Census(); break;
                case "ecoterritory": page = EcologyText.Territories(); break;
                case "ecocultivation": page = EcologyText.Cultivation(); break;
                case "ecocrop": page = argument.Length == 0 ? "Usage: ecocrop <name>" : EcologyText.CropDetail(argument); break;
                case "ecoitems": page = EcologyText.Items(); break;
                case "ecoplant": page = Plant(terminal, argument); break;
                case "ecocare": page = Care(terminal, argument); break;
                case "ecodestroy": page = Demolish(terminal, argument); break;
                case "ecohold":
                    if (option == "enter") SpecimenHold.Enter();
                    else if (option == "exit") SpecimenHold.Exit();
                    page = EcologyText.Hold();
                    break;
                case "ecorelease": page = Release(argument); break;
                case "ecosave":
                    EcologyRuntime.Save();
                    page = "Ecology saved to " + EcologyStore.CurrentPath + ".";
                    break;
                case "ecoreset":
                    // Without the word confirm, in any case, nothing is wiped and only the warning
                    // is shown.
                    if (option != "confirm") { page = "ecoreset wipes every moon, crop and specimen of this save's ecology.\nType 'ecoreset confirm' to do it."; break; }
                    EcologyRuntime.ResetAll();
                    page = "The ecology of this save was wiped.";
                    break;
                // ecocapture has no page of its own and shows the gear page.
                case "ecocapture":
                case "ecogear": page = EcologyText.Gear(); break;
                case "ecomechanic": page = argument.Length == 0 ? EcologyText.Mechanics() : EcologyText.MechanicDetail(argument); break;
                case "ecomanual": page = EcologyText.Manual(); break;
                case "ecocompat": page = EcologyText.Compat(); break;
                // A missing or non-numeric count shows 12 entries; ecolog 5 asks for 5.
                case "ecolog": page = EcologyText.Log(int.TryParse(argument, out int count) ? count : 12); break;
                // Unknown commands return before Show, so the screen is left as it was.
                default: return false;
            }
            Show(terminal, page);
            return true;
        }

        /// <summary>
        /// ecohold enter and exit are host-only as well but are checked apart, because bare ecohold
        /// is read-only.
        /// </summary>
        private static readonly string[] Actions = { "ecoplant", "ecocare", "ecodestroy", "ecorelease", "ecosave", "ecoreset" };

        private static string Plant(Terminal terminal, string name)
        {
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            if (level == null) return "No current moon. Land first.";
            CropDef def = EcoCatalog.FindCrop(name);
            if (def == null) return "No crop matches '" + name + "'. See ecocultivation.";
            if (!EcoCatalog.CropsForMoon(level).Contains(def)) return def.Name + " does not grow on " + level.PlanetName + ". See ecocultivation.";
            // Payment comes after every check, so a wrong name or moon costs nothing. It also
            // comes before any state change, so a refusal leaves the moon untouched.
            if (!Pay(terminal, def.Cost, out string refusal)) return refusal;
            MoonState moon = EcologyRuntime.GetOrCreate(level);
            string key = EcoCatalog.Normalize(def.Name);
            // Crops are keyed by the normalized catalog name, so planting the same crop again adds
            // a patch. Amount goes from 1 to 2 while Health, Blight and PlantedCycle stay as they
            // were.
            if (moon.Crops.TryGetValue(key, out CropState crop)) crop.Amount++;
            else moon.Crops[key] = new CropState { Key = key, Name = def.Name, Amount = 1, Health = 100f, Blight = 0f, PlantedCycle = moon.Cycle };
            EcologyRuntime.AddLog(moon, def.Name + " planted (" + moon.Crops[key].Amount + " patch(es)).");
            CultivationVisuals.Plant(level, def);
            EcologyRuntime.Save();
            return def.Name + " planted on " + level.PlanetName + " for $" + def.Cost + ". Credits left: $" + terminal.groupCredits + ".";
        }

        private static string Care(Terminal terminal, string name)
        {
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            if (level == null) return "No current moon. Land first.";
            MoonState moon = EcologyRuntime.GetOrCreate(level);
            CropDef def = EcoCatalog.FindCrop(name);
            // The crop must already be active on this moon. The lookup comes before payment, so an
            // unknown crop is never charged.
            if (def == null || !moon.Crops.TryGetValue(EcoCatalog.Normalize(def.Name), out CropState crop)) return "No active crop '" + name + "' on " + level.PlanetName + ".";
            if (!Pay(terminal, 25, out string refusal)) return refusal;
            // Blight drops by 30 and stops at zero: 45 becomes 15, and 20 becomes 0.
            crop.Blight = Mathf.Max(0f, crop.Blight - 30f);
            EcologyRuntime.AddLog(moon, crop.Name + " treated for blight.");
            EcologyRuntime.Save();
            return crop.Name + " treated for $25. Blight is now " + Mathf.RoundToInt(crop.Blight) + ". Credits left: $" + terminal.groupCredits + ".";
        }

        private static string Demolish(Terminal terminal, string id)
        {
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            if (level == null) return "No current moon. Land first.";
            MoonState moon = EcologyRuntime.GetOrCreate(level);
            // A destroyed anchor counts as absent, so it cannot be paid for twice.
            if (!moon.Territories.TryGetValue(EcoCatalog.Normalize(id), out TerritoryState anchor) || anchor.Destroyed)
                return "No intact anchor '" + id + "' on " + level.PlanetName + ". See ecoterritory.";
            // Relays cost 150 and every other anchor type costs 200; with 900 credits, destroying
            // a relay leaves 750.
            if (!Pay(terminal, anchor.Type == "Relay" ? 150 : 200, out string refusal)) return refusal;
            anchor.Destroyed = true;
            anchor.Occupied = false;
            // The resident is cleared along with the anchor, so the label below is built from the
            // emptied record.
            anchor.ResidentKey = "";
            anchor.ResidentName = "";
            string label = EcoSim.TerritoryLabel(anchor);
            EcologyRuntime.AddLog(moon, label + " destroyed.");
            EcologyRuntime.ApplyToLevel(level);
            TerritoryAnchors.Refresh(level);
            EcologyRuntime.Save();
            return label + " destroyed for good. Credits left: $" + terminal.groupCredits + ".";
        }

        private static string Release(string argument)
        {
            if (!int.TryParse(argument, out int pen)) return "Usage: ecorelease <pen number>";
            // The hold is notified only when the release succeeds; the message is returned either
            // way.
            if (EcologyRuntime.Release(pen, out string message)) SpecimenHold.OnSpecimenRemoved();
            return message;
        }

        private static bool Pay(Terminal terminal, int cost, out string refusal)
        {
            // The refusal is built before the check so the out value is always set, though it is
            // only used on failure. Credits equal to the cost are enough: 25 against 25 leaves 0.
            refusal = "Not enough credits: this costs $" + cost + " and the ship has $" + terminal.groupCredits + ".";
            if (terminal.groupCredits < cost) return false;
            terminal.groupCredits -= cost;
            return true;
        }

        private static void Show(Terminal terminal, string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            // Trailing whitespace is trimmed and exactly two newlines are added, so every page
            // ends the same way.
            node.displayText = text.TrimEnd() + "\n\n";
            node.clearPreviousText = true;
            terminal.LoadNewNode(node);
        }
    }
}
