/*
 * Resolves enemy types, moons, crops and mechanics against the authored data sheets, comparing
 * names through Normalize. On first Load, authored species are indexed by normalized name. The
 * Runtime table is built lazily from every level's three enemy lists once StartOfRound has levels,
 * pairing each enemy type with an authored sheet or a generated fallback. Per-level queries then
 * read that table. Name lookups try an exact name, then an alias, then a looser substring match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalEcology;

public static class EcoCatalog
{
    public static readonly Dictionary<string, SpeciesRuntime> Runtime = new Dictionary<string, SpeciesRuntime>();
    /// <summary>
    /// Keyed by normalized name; a later sheet with the same normalized name replaces an earlier
    /// one.
    /// </summary>
    public static readonly Dictionary<string, SpeciesDef> Authored = new Dictionary<string, SpeciesDef>();

    static bool _loaded;

    /// <summary>
    /// Set only once a StartOfRound with levels has been scanned; until then each EnsureRuntime
    /// call tries again.
    /// </summary>
    public static bool RuntimeBuilt { get; private set; }

    public static void Load()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        EcoData.Load();
        Authored.Clear();
        foreach (var item in EcoData.Species.Species)
        {
            if (item != null && !string.IsNullOrWhiteSpace(item.Name))
            {
                Authored[Normalize(item.Name)] = item;
            }
        }
    }

    /// <summary>
    /// Lowercases and removes every run of characters outside a–z and 0–9, so "Nectar Bloom"
    /// becomes "nectarbloom"; null or whitespace gives an empty string.
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        return System.Text.RegularExpressions.Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "");
    }

    public static void EnsureRuntime()
    {
        if (RuntimeBuilt)
        {
            return;
        }

        var round = StartOfRound.Instance;
        if (round == null || round.levels == null || round.levels.Length == 0)
        {
            return;
        }

        // The flag is set before scanning, so later calls do not rescan the levels.
        RuntimeBuilt = true;
        foreach (var level in round.levels)
        {
            if (level == null)
            {
                continue;
            }

            // Each list passes only its own habitat flag; AddRuntime merges the flags when a type
            // appears in several lists or levels.
            AddList(level.Enemies, false, true, false);
            AddList(level.OutsideEnemies, true, false, false);
            AddList(level.DaytimeEnemies, false, false, true);
        }
    }

    static void AddList(List<SpawnableEnemyWithRarity> list, bool outside, bool inside, bool daytime)
    {
        if (list == null)
        {
            return;
        }

        foreach (var entry in list)
        {
            if (entry == null || entry.enemyType == null)
            {
                continue;
            }

            AddRuntime(entry.enemyType, outside, inside, daytime);
        }
    }

    public static SpeciesRuntime AddRuntime(EnemyType type, bool outside, bool inside, bool daytime)
    {
        // The key is the normalized enemy name, or the normalized asset name when the enemy name
        // normalizes to empty.
        var key = Normalize(type.enemyName);
        if (string.IsNullOrEmpty(key))
        {
            key = Normalize(type.name);
        }

        SpeciesRuntime existing;
        // A repeat only widens the habitat flags with OR; the first registration's definition,
        // power and original counts are kept.
        if (Runtime.TryGetValue(key, out existing))
        {
            existing.Outside |= outside;
            existing.Inside |= inside;
            existing.Daytime |= daytime;
            return existing;
        }

        // The authored lookup uses the raw enemy name, so a type with a blank enemy name always
        // gets a generated sheet.
        var def = FindAuthored(type.enemyName) ?? MakeFallback(type, outside, inside, daytime);
        // Flags combine the list the type came from with the type's own flags, and a type that is
        // neither outside nor daytime also counts as inside. MaxCount is floored at 1 and power at
        // 0, so a MaxCount of 0 is stored as 1.
        var runtime = new SpeciesRuntime
        {
            Key = key,
            Name = string.IsNullOrWhiteSpace(type.enemyName) ? type.name : type.enemyName,
            Def = def,
            Type = type,
            Outside = outside || type.isOutsideEnemy,
            Inside = inside || (!type.isOutsideEnemy && !type.isDaytimeEnemy),
            Daytime = daytime || type.isDaytimeEnemy,
            OriginalMaxCount = Mathf.Max(1, type.MaxCount),
            OriginalSpawningDisabled = type.spawningDisabled,
            Power = Mathf.Max(0f, type.PowerLevel)
        };

        Runtime[key] = runtime;
        return runtime;
    }

    public static SpeciesDef FindAuthored(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        Load();
        var key = Normalize(value);
        SpeciesDef direct;
        if (Authored.TryGetValue(key, out direct))
        {
            return direct;
        }

        // Aliases are not in the Authored index, so they are scanned in list order and the first
        // exact hit wins.
        foreach (var item in EcoData.Species.Species)
        {
            if (item == null)
            {
                continue;
            }

            foreach (var alias in item.Aliases ?? new List<string>())
            {
                if (Normalize(alias) == key)
                {
                    return item;
                }
            }
        }

        // Partial matching scores each name or alias of at least four characters. A prefix match
        // either way scores the shorter length plus 2, and a contained substring scores just the
        // shorter length: key "crawl" against "crawler" scores 5 + 2 = 7. Only a strictly higher
        // score replaces the best, so a tie goes to the earlier sheet.
        SpeciesDef best = null;
        var bestScore = 0;
        foreach (var item in EcoData.Species.Species)
        {
            if (item == null)
            {
                continue;
            }

            foreach (var candidate in new List<string> { item.Name }.Concat(item.Aliases ?? new List<string>()))
            {
                var normalized = Normalize(candidate);
                if (normalized.Length < 4)
                {
                    continue;
                }

                var score = 0;
                if (normalized.StartsWith(key) || key.StartsWith(normalized))
                {
                    score = Mathf.Min(normalized.Length, key.Length) + 2;
                }
                else if (normalized.Contains(key) || key.Contains(normalized))
                {
                    score = Mathf.Min(normalized.Length, key.Length);
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
        }

        // A score below 4 gives null. A key that normalizes to empty reaches only 2 and never
        // matches, while a two-character prefix reaches exactly 4 and does.
        return bestScore >= 4 ? best : null;
    }

    /// <summary>
    /// Power sets the tier: 8 or more is Apex, 3 up to 8 Secondary, 1 up to 3 Primary, and below 1
    /// Producer. A name containing any of the listed substrings becomes Anomaly regardless of
    /// power.
    /// </summary>
    static SpeciesDef MakeFallback(EnemyType type, bool outside, bool inside, bool daytime)
    {
        var name = string.IsNullOrWhiteSpace(type.enemyName) ? type.name : type.enemyName;
        var normalized = Normalize(name);
        var power = type.PowerLevel;
        string tier = power >= 8f ? "Apex" : power >= 3f ? "Secondary" : power >= 1f ? "Primary" : "Producer";
        if (normalized.Contains("coil") || normalized.Contains("jester") || normalized.Contains("ghost") || normalized.Contains("barber"))
        {
            tier = "Anomaly";
        }

        // Outside takes precedence over daytime, and indoor is the remaining case.
        var habitat = outside ? "Outside" : daytime ? "Daytime" : "Indoor";
        // A species is capturable only if its type can be stunned, its power is no higher than 8,
        // and its name contains none of the excluded substrings.
        var capturable = !(normalized.Contains("leviathan") || normalized.Contains("coil") || normalized.Contains("jester") || normalized.Contains("ghost") || normalized.Contains("barber")) && type.canBeStunned && power <= 8f;
        // Pen cost is ceil(power) + 1 clamped to 1–4 for capturable species and 0 otherwise: power
        // 0.5 gives 2, and power 3.2 gives 5, clamped to 4.
        var def = new SpeciesDef
        {
            Name = name,
            Tier = tier,
            Habitat = habitat,
            Role = "Field-classified " + habitat.ToLowerInvariant() + " species",
            Diet = "Unclassified. Recorded from the installed game assembly.",
            Capturable = capturable,
            PenCost = capturable ? Mathf.Clamp(Mathf.CeilToInt(power) + 1, 1, 4) : 0,
            Power = power,
            Notes = "This species is present in the installed build but has no hand-authored sheet. Its profile is generated from live enemy data."
        };

        def.Traits.Add("Runtime-discovered species");
        if (outside)
        {
            def.Traits.Add("Outside spawn pool");
        }

        if (inside)
        {
            def.Traits.Add("Indoor spawn pool");
        }

        if (daytime)
        {
            def.Traits.Add("Daytime spawn pool");
        }

        def.Controls.Add("Use the population and budget tools");
        def.Controls.Add("Capture only if the terminal says it is capturable");
        def.Canon.Add("Generated profile from the installed build");
        def.Mod.Add("Fallback food-web role; add a data-sheet entry to refine it.");
        return def;
    }

    /// <summary>
    /// Returns the level's species in the order Enemies, OutsideEnemies, DaytimeEnemies, each
    /// species once; a null level gives an empty list.
    /// </summary>
    public static List<SpeciesRuntime> SpeciesForLevel(SelectableLevel level)
    {
        EnsureRuntime();
        var result = new List<SpeciesRuntime>();
        var seen = new HashSet<string>();
        if (level == null)
        {
            return result;
        }

        AddLevelList(level.Enemies, result, seen);
        AddLevelList(level.OutsideEnemies, result, seen);
        AddLevelList(level.DaytimeEnemies, result, seen);
        return result;
    }

    static void AddLevelList(List<SpawnableEnemyWithRarity> list, List<SpeciesRuntime> result, HashSet<string> seen)
    {
        if (list == null)
        {
            return;
        }

        foreach (var entry in list)
        {
            if (entry == null || entry.enemyType == null)
            {
                continue;
            }

            // Returns only types already in Runtime under their normalized enemy name, and the
            // seen set drops repeats across the three lists.
            var key = Normalize(entry.enemyType.enemyName);
            SpeciesRuntime runtime;
            if (Runtime.TryGetValue(key, out runtime) && seen.Add(key))
            {
                result.Add(runtime);
            }
        }
    }

    public static bool HasSpecies(SelectableLevel level, string speciesName)
    {
        var key = Normalize(speciesName);
        return SpeciesForLevel(level).Any(x => x.Key == key);
    }

    public static List<SpeciesRuntime> AllRuntimeOrdered()
    {
        EnsureRuntime();
        // Sorted by TierOrder rank, then by name within a tier.
        return Runtime.Values.OrderBy(x => TierOrder(x.Def.Tier)).ThenBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Case-insensitive rank used for sorting; a null or unrecognised tier ranks 7 and sorts last.
    /// </summary>
    public static int TierOrder(string tier)
    {
        switch ((tier ?? "").ToLowerInvariant())
        {
            case "producer":
                return 0;
            case "primary":
                return 1;
            case "secondary":
                return 2;
            case "apex":
                return 3;
            case "parasite":
                return 4;
            case "anomaly":
                return 5;
            case "scavenger":
                return 6;
            default:
                return 7;
        }
    }

    public static List<SpeciesRuntime> CurrentMoonSpecies()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.currentLevel == null)
        {
            return new List<SpeciesRuntime>();
        }

        return SpeciesForLevel(round.currentLevel);
    }

    /// <summary>
    /// Tries the Runtime key first, then scans for a matching display name or authored alias;
    /// returns null when nothing matches.
    /// </summary>
    public static SpeciesRuntime GetRuntime(string keyOrName)
    {
        EnsureRuntime();
        var key = Normalize(keyOrName);
        SpeciesRuntime value;
        if (Runtime.TryGetValue(key, out value))
        {
            return value;
        }

        foreach (var item in Runtime.Values)
        {
            if (Normalize(item.Name) == key)
            {
                return item;
            }

            if ((item.Def.Aliases ?? new List<string>()).Any(a => Normalize(a) == key))
            {
                return item;
            }
        }

        return null;
    }

    public static MoonDef FindMoon(SelectableLevel level)
    {
        if (level == null)
        {
            return null;
        }

        // Falls back to the text "level " plus the level ID, which normalizes to e.g. "level3", so
        // a sheet can name or alias a moon by its ID.
        return FindMoon(level.PlanetName) ?? FindMoon("level " + level.levelID);
    }

    public static MoonDef FindMoon(string value)
    {
        Load();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var key = Normalize(value);
        foreach (var moon in EcoData.Moons.Moons)
        {
            if (moon != null && Normalize(moon.Name) == key)
            {
                return moon;
            }
        }

        foreach (var moon in EcoData.Moons.Moons)
        {
            if (moon == null)
            {
                continue;
            }

            foreach (var alias in moon.Aliases ?? new List<string>())
            {
                if (Normalize(alias) == key)
                {
                    return moon;
                }
            }
        }

        // Uses the same scoring as FindAuthored, but three-character candidates are considered and
        // a score of 3 is enough.
        MoonDef best = null;
        var score = 0;
        foreach (var moon in EcoData.Moons.Moons)
        {
            if (moon == null)
            {
                continue;
            }

            foreach (var candidate in new List<string> { moon.Name }.Concat(moon.Aliases ?? new List<string>()))
            {
                var normalized = Normalize(candidate);
                if (normalized.Length < 3)
                {
                    continue;
                }

                var candidateScore = 0;
                if (normalized.StartsWith(key) || key.StartsWith(normalized))
                {
                    candidateScore = Mathf.Min(normalized.Length, key.Length) + 2;
                }
                else if (normalized.Contains(key) || key.Contains(normalized))
                {
                    candidateScore = Mathf.Min(normalized.Length, key.Length);
                }

                if (candidateScore > score)
                {
                    score = candidateScore;
                    best = moon;
                }
            }
        }

        return score >= 3 ? best : null;
    }

    public static MoonDef MoonForLevelOrFallback(SelectableLevel level)
    {
        var found = FindMoon(level);
        if (found != null)
        {
            return found;
        }

        // A null level gets an empty MoonDef. Otherwise the generated moon is named after the
        // planet or its level ID and starts with food 55 and stability 2.
        if (level == null)
        {
            return new MoonDef();
        }

        return new MoonDef
        {
            Name = string.IsNullOrWhiteSpace(level.PlanetName) ? "Level " + level.levelID : level.PlanetName,
            Identity = "Runtime-discovered moon",
            Biome = "Unclassified",
            StartingFood = 55,
            StartingStability = 2,
            Notes = "No hand-authored moon identity exists for this level. The mod uses its actual enemy pool and vanilla power bases.",
            Project = "Stabilize the food web and record what the moon supports."
        };
    }

    public static CropDef FindCrop(string value)
    {
        Load();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var key = Normalize(value);
        foreach (var item in EcoData.Crops.Crops)
        {
            if (item == null)
            {
                continue;
            }

            if (Normalize(item.Name) == key)
            {
                return item;
            }

            foreach (var alias in item.Aliases ?? new List<string>())
            {
                if (Normalize(alias) == key)
                {
                    return item;
                }
            }
        }

        // With no exact name or alias match, the first crop whose normalized name contains the
        // key, or is contained in it, wins; a value that normalizes to empty matches the first
        // non-null crop.
        return EcoData.Crops.Crops.FirstOrDefault(c => c != null && (Normalize(c.Name).Contains(key) || key.Contains(Normalize(c.Name))));
    }

    public static MechanicDef FindMechanic(string value)
    {
        Load();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var key = Normalize(value);
        foreach (var item in EcoData.Mechanics.Mechanics)
        {
            if (item == null)
            {
                continue;
            }

            if (Normalize(item.Name) == key)
            {
                return item;
            }

            foreach (var alias in item.Aliases ?? new List<string>())
            {
                if (Normalize(alias) == key)
                {
                    return item;
                }
            }
        }

        // Uses the same substring fallback as FindCrop, applied to mechanics.
        return EcoData.Mechanics.Mechanics.FirstOrDefault(c => c != null && (Normalize(c.Name).Contains(key) || key.Contains(Normalize(c.Name))));
    }

    public static List<SelectableLevel> AllLevels()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.levels == null)
        {
            return new List<SelectableLevel>();
        }

        // Null entries are dropped and the rest are ordered by level ID; without a StartOfRound
        // the list is empty.
        return round.levels.Where(x => x != null).OrderBy(x => x.levelID).ToList();
    }

    public static List<CropDef> CropsForMoon(SelectableLevel level)
    {
        // A moon without crop references gets the full catalog list itself, not a copy. Otherwise
        // the referenced crops are resolved in order, and duplicates are removed by reference.
        var moon = MoonForLevelOrFallback(level);
        var references = moon.Crops ?? new List<string>();
        if (references.Count == 0)
        {
            return EcoData.Crops.Crops;
        }

        var result = new List<CropDef>();
        foreach (var reference in references)
        {
            var crop = FindCrop(reference);
            if (crop != null && !result.Contains(crop))
            {
                result.Add(crop);
            }
        }

        return result;
    }

    public static bool TierIs(string tier, string expected)
    {
        // Ordinal case-insensitive comparison; a null tier compares as empty.
        return string.Equals(tier ?? "", expected, StringComparison.OrdinalIgnoreCase);
    }
}
