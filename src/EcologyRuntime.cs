/*
 * Keeps a saved ecology state for each moon and turns it into the game's enemy spawn settings.
 * Initialize and EnsureLoaded load the save through EcologyStore. GetOrCreate builds each
 * MoonState lazily and seeds it once through InitializeMoon. On arrival, EcoSim.Advance moves the
 * state forward and ApplyToLevel rewrites the level's power caps, spawn rarities and EnemyType
 * limits from the populations. Under any other profile, ApplyToLevel puts back the values that the
 * static caches recorded. Kills, captures and releases change populations, territories and the
 * specimen hold, and then save.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace LethalEcology
{
    public static class EcologyRuntime
    {
        /// <summary>
        /// Keyed by the level's Unity instance ID. Holds the three power caps read on the first
        /// GetLevelBase call for that level, so they can be restored after ApplyToLevel has
        /// overwritten the level's fields.
        /// </summary>
        private static readonly Dictionary<int, LevelBase> LevelBases = new Dictionary<int, LevelBase>();
        /// <summary>
        /// The first rarity seen for each spawn entry. ApplyList and RestoreList fill it, and
        /// RestoreList writes it back when the ecology profile is off.
        /// </summary>
        private static readonly Dictionary<SpawnableEnemyWithRarity, int> RarityBases = new Dictionary<SpawnableEnemyWithRarity, int>();
        /// <summary>
        /// Spawn entries that AddToPool created for introduced species; RemoveIntroduced strips
        /// exactly these from the level lists.
        /// </summary>
        private static readonly HashSet<SpawnableEnemyWithRarity> IntroducedItems = new HashSet<SpawnableEnemyWithRarity>();
        /// <summary>
        /// Instance IDs of enemies whose death has already reduced a population; OnEnemyKilled
        /// returns early for an ID already here. Only ResetAll empties it.
        /// </summary>
        private static readonly HashSet<int> CountedDeaths = new HashSet<int>();
        public static EcologySave Data { get; private set; }
        public static bool Loaded { get; private set; }
        /// <summary>
        /// The catalog is loaded first because EnsureLoaded calls EcoCatalog.EnsureRuntime.
        /// </summary>
        public static void Initialize() { EcoCatalog.Load(); EnsureLoaded(); }
        /// <summary>
        /// Reloads only when nothing is loaded yet or the resolved save name differs from the
        /// loaded one. After that it replaces any null Data, Moons, Hold or Specimens, so callers
        /// can index them directly. Capacity follows the config clamped to 1..8; for example, a
        /// setting of 12 becomes 8.
        /// </summary>
        public static void EnsureLoaded()
        {
            string name = EcologyStore.ResolveSaveName();
            if (!Loaded || EcologyStore.CurrentSaveName != name)
            {
                Data = EcologyStore.Load(name);
                Loaded = true;
                EcoCatalog.EnsureRuntime();
            }
            if (Data == null) Data = new EcologySave();
            if (Data.Moons == null) Data.Moons = new Dictionary<string, MoonState>();
            if (Data.Hold == null) Data.Hold = new HoldState();
            if (Data.Hold.Specimens == null) Data.Hold.Specimens = new List<SpecimenState>();
            if (Plugin.HoldPens != null) Data.Hold.Capacity = Mathf.Clamp(Plugin.HoldPens.Value, 1, 8);
        }
        public static void Save() { EnsureLoaded(); EcologyStore.Save(Data); }
        /// <summary>
        /// Uses the current save name, or resolves one if that is blank, and writes an empty save
        /// under it. Runtime registries and the death set are cleared too. LevelBases and
        /// RarityBases stay, because they hold game originals rather than saved data.
        /// </summary>
        public static void ResetAll()
        {
            string name = EcologyStore.CurrentSaveName;
            if (string.IsNullOrWhiteSpace(name)) name = EcologyStore.ResolveSaveName();
            Data = new EcologySave { SaveName = name };
            Loaded = true;
            CountedDeaths.Clear();
            SpecimenHold.Clear();
            CultivationVisuals.Clear();
            TerritoryAnchors.Clear();
            EcologyStore.Save(Data);
        }

        /// <summary>
        /// Key format is the level ID, a pipe, then the normalized planet name; a null level maps
        /// to "unknown".
        /// </summary>
        public static string LevelKey(SelectableLevel level)
        {
            if (level == null) return "unknown";
            return level.levelID + "|" + EcoCatalog.Normalize(level.PlanetName);
        }

        /// <summary>
        /// Returns null only for a null level. Otherwise it makes sure the entry and its four
        /// collections exist. InitializeMoon runs only while the moon is uninitialized and either
        /// the level's pool or the whole runtime catalog is non-empty. If both are empty, the state
        /// stays uninitialized and the seeding is tried again on a later call.
        /// </summary>
        public static MoonState GetOrCreate(SelectableLevel level)
        {
            EnsureLoaded();
            if (level == null) return null;
            string key = LevelKey(level);
            if (!Data.Moons.TryGetValue(key, out MoonState state))
            {
                state = new MoonState { LevelId = level.levelID, LevelName = level.PlanetName };
                Data.Moons[key] = state;
            }
            if (state.Species == null) state.Species = new Dictionary<string, SpeciesState>();
            if (state.Territories == null) state.Territories = new Dictionary<string, TerritoryState>();
            if (state.Crops == null) state.Crops = new Dictionary<string, CropState>();
            if (state.Log == null) state.Log = new List<string>();
            if (!state.Initialized)
            {
                EcoCatalog.EnsureRuntime();
                var pool = EcoCatalog.SpeciesForLevel(level);
                if (pool.Count > 0 || EcoCatalog.Runtime.Count > 0) InitializeMoon(state, level, pool);
            }
            return state;
        }

        public static MoonState CurrentMoon()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.currentLevel == null) return null;
            return GetOrCreate(sor.currentLevel);
        }

        /// <summary>
        /// Wipes and reseeds every collection of the moon. Starting food is clamped to 0..100 and
        /// stability to 0..3. Every species in the level's pool starts present, native and at full
        /// health. The seed combines the planet name's hash with the level ID times 7919.
        /// </summary>
        private static void InitializeMoon(MoonState state, SelectableLevel level, List<SpeciesRuntime> pool)
        {
            MoonDef def = EcoCatalog.MoonForLevelOrFallback(level);
            state.LevelName = level.PlanetName;
            state.LevelId = level.levelID;
            state.Food = Mathf.Clamp(def.StartingFood, 0f, 100f);
            state.Stability = Mathf.Clamp(def.StartingStability, 0, 3);
            state.Seed = Math.Abs((level.PlanetName ?? "moon").GetHashCode()) + level.levelID * 7919;
            state.Cycle = 0;
            state.Visits = 0;
            state.Species.Clear();
            state.Territories.Clear();
            state.Crops.Clear();
            state.Log.Clear();
            foreach (SpeciesRuntime rt in pool)
            {
                state.Species[rt.Key] = new SpeciesState
                {
                    Key = rt.Key,
                    Name = rt.Name,
                    Population = InitialPopulation(rt),
                    Present = true,
                    Introduced = false,
                    Health = 100f
                };
            }
            // A moon whose pool holds Old Bird or Earth Leviathan gets at least one relay or
            // burrow, even if its definition lists zero. For example, Relays = 0 with Old Bird in
            // the pool yields one occupied "relay1". If the species is absent, the defined
            // territories are still created, but empty.
            bool hasRelay = pool.Any(x => x.Key == EcoCatalog.Normalize("Old Bird"));
            bool hasBurrow = pool.Any(x => x.Key == EcoCatalog.Normalize("Earth Leviathan"));
            int relays = def.Relays;
            int burrows = def.Burrows;
            if (hasRelay && relays <= 0) relays = 1;
            if (hasBurrow && burrows <= 0) burrows = 1;
            for (int i = 0; i < relays; i++)
            {
                // IDs are 1-based: "relay1", "relay2", and so on. Each territory costs the
                // configured apex power, or 12 when the config entry is missing.
                string id = "relay" + (i + 1);
                state.Territories[id] = new TerritoryState
                {
                    Id = id, Type = "Relay", ResidentKey = hasRelay ? EcoCatalog.Normalize("Old Bird") : "", ResidentName = hasRelay ? "Old Bird" : "", Occupied = hasRelay,
                    PowerCost = Plugin.ApexPower != null ? Plugin.ApexPower.Value : 12f, ReclaimIn = 0
                };
            }
            for (int i = 0; i < burrows; i++)
            {
                string id = "burrow" + (i + 1);
                state.Territories[id] = new TerritoryState
                {
                    Id = id, Type = "Burrow", ResidentKey = hasBurrow ? EcoCatalog.Normalize("Earth Leviathan") : "", ResidentName = hasBurrow ? "Earth Leviathan" : "", Occupied = hasBurrow,
                    PowerCost = Plugin.ApexPower != null ? Plugin.ApexPower.Value : 12f, ReclaimIn = 0
                };
            }
            // Marked before saving, so the next GetOrCreate does not reseed this moon.
            state.Initialized = true;
            AddLog(state, "Ecology survey initialized.");
            Save();
        }

        /// <summary>
        /// Starts from a base value by tier, with unknown or null tiers at 48. The two territory
        /// species are overridden to 40 whatever their tier. Daytime species get +5, and the result
        /// is clamped to 8..80. For example, a daytime producer gives 58 + 5 = 63.
        /// </summary>
        private static float InitialPopulation(SpeciesRuntime rt)
        {
            float v;
            switch ((rt.Def.Tier ?? "").ToLowerInvariant())
            {
                case "apex": v = 34f; break;
                case "secondary": v = 42f; break;
                case "parasite": v = 24f; break;
                case "anomaly": v = 18f; break;
                case "producer": v = 58f; break;
                default: v = 48f; break;
            }
            if (rt.Key == EcoCatalog.Normalize("Old Bird") || rt.Key == EcoCatalog.Normalize("Earth Leviathan")) v = 40f;
            if (rt.Daytime) v += 5f;
            return Mathf.Clamp(v, 8f, 80f);
        }

        /// <summary>
        /// Runs on the server only. Visits and Cycle both go up on every arrival. The first visit
        /// only logs, while later visits run EcoSim.Advance before the level is rewritten. So the
        /// second arrival after initialization logs "Cycle 2".
        /// </summary>
        public static void OnArriveAtLevel()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !sor.IsServer || sor.currentLevel == null) return;
            EnsureLoaded();
            MoonState state = GetOrCreate(sor.currentLevel);
            if (state == null) return;
            state.Visits++;
            state.Cycle++;
            if (state.Visits > 1)
            {
                EcoSim.Advance(state, sor.currentLevel);
                AddLog(state, "Cycle " + state.Cycle + ": field survey updated.");
            }
            else AddLog(state, "First survey of " + state.LevelName + ".");
            ApplyToLevel(sor.currentLevel);
            Save();
        }

        /// <summary>
        /// Reapplies the current state to a newly selected level without advancing the simulation
        /// or counting a visit.
        /// </summary>
        public static void OnLevelChanged()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !sor.IsServer || sor.currentLevel == null) return;
            EnsureLoaded();
            if (GetOrCreate(sor.currentLevel) == null) return;
            ApplyToLevel(sor.currentLevel);
            Save();
        }

        /// <summary>
        /// A null level gets a fresh, uncached LevelBase with default caps. Otherwise the level's
        /// current fields are cached on the first call, which ApplyToLevel makes before it
        /// overwrites them.
        /// </summary>
        public static LevelBase GetLevelBase(SelectableLevel level)
        {
            if (level == null) return new LevelBase();
            int id = level.GetInstanceID();
            if (!LevelBases.TryGetValue(id, out LevelBase b))
            {
                b = new LevelBase
                {
                    MaxInside = level.maxEnemyPowerCount,
                    MaxOutside = level.maxOutsideEnemyPowerCount,
                    MaxDaytime = level.maxDaytimeEnemyPowerCount
                };
                LevelBases[id] = b;
            }
            return b;
        }

        /// <summary>
        /// Food adds floor((Food - 50) / 10), clamped to -5..10. Stability adds -4, -2, 0 or +2.
        /// Apex power is the rounded sum of the non-negative PowerCost of every live, occupied
        /// territory, and only the outside budget pays it. Example: outside base 8, Food 73 gives
        /// +2, stability 2 gives 0, and one occupied relay costs 12, so 8 + 2 + 0 - 12 = -2, which
        /// becomes 0. A null state is replaced by a new MoonState.
        /// </summary>
        public static BudgetResult ComputeBudget(SelectableLevel level, MoonState state)
        {
            LevelBase b = GetLevelBase(level);
            if (state == null) state = new MoonState();
            BudgetResult r = new BudgetResult
            {
                OutsideBase = b.MaxOutside, InsideBase = b.MaxInside, DaytimeBase = b.MaxDaytime,
                Food = Mathf.RoundToInt(state.Food), Stability = state.Stability
            };
            r.FoodModifier = Mathf.Clamp(Mathf.FloorToInt((state.Food - 50f) / 10f), -5, 10);
            r.StabilityModifier = StabilityModifier(state.Stability);
            if (state.Territories != null)
                r.ApexPower = Mathf.RoundToInt(state.Territories.Values.Where(t => !t.Destroyed && t.Occupied).Sum(t => Mathf.Max(0f, t.PowerCost)));
            r.OutsideBudget = Mathf.Max(0, r.OutsideBase + r.FoodModifier + r.StabilityModifier - r.ApexPower);
            r.InsideBudget = Mathf.Max(0, r.InsideBase + r.FoodModifier + r.StabilityModifier);
            r.DaytimeBudget = Mathf.Max(0, r.DaytimeBase + r.FoodModifier + r.StabilityModifier);
            return r;
        }

        /// <summary>
        /// With no round or level, the result has only Food 55 and Stability 2 set, and every base
        /// and budget at zero.
        /// </summary>
        public static BudgetResult CurrentBudget()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.currentLevel == null) return new BudgetResult { Food = 55, Stability = 2 };
            return ComputeBudget(sor.currentLevel, GetOrCreate(sor.currentLevel));
        }

        public static BudgetResult BudgetFor(SelectableLevel level)
        {
            if (level == null) return new BudgetResult { Food = 55, Stability = 2 };
            return ComputeBudget(level, GetOrCreate(level));
        }

        /// <summary>
        /// Only 0, 1 and 2 have their own values. Any other number, negative ones included, falls
        /// to the +2 default; StabilityName below follows the same mapping.
        /// </summary>
        public static int StabilityModifier(int stability)
        {
            switch (stability) { case 0: return -4; case 1: return -2; case 2: return 0; default: return 2; }
        }

        public static string StabilityName(int stability)
        {
            switch (stability) { case 0: return "Collapsing"; case 1: return "Stressed"; case 2: return "Stable"; default: return "Thriving"; }
        }

        /// <summary>
        /// Returns 0 when the species has no entry, is not present or has a population under 10. A
        /// territory species may spawn once for each live, occupied territory that it holds. Others
        /// get ceil(Population / 20) capped at max(1, OriginalMaxCount). For example, population 45
        /// gives 3, and with OriginalMaxCount 2 the cap is 2.
        /// </summary>
        public static int SpawnCap(MoonState state, SpeciesRuntime rt)
        {
            if (state == null || rt == null) return 0;
            if (!state.Species.TryGetValue(rt.Key, out SpeciesState ss)) return 0;
            if (!ss.Present || ss.Population < 10f) return 0;
            string territoryType = TerritoryType(rt.Key);
            if (territoryType != null)
            {
                int alive = state.Territories.Values.Count(t => !t.Destroyed && t.Occupied && t.Type == territoryType && string.Equals(t.ResidentKey, rt.Key, StringComparison.OrdinalIgnoreCase));
                return Mathf.Max(0, alive);
            }
            return Mathf.Clamp(Mathf.CeilToInt(ss.Population / 20f), 0, Mathf.Max(1, rt.OriginalMaxCount));
        }

        /// <summary>
        /// Only these two species are tied to territories; every other key returns null and uses
        /// the population-based rules.
        /// </summary>
        public static string TerritoryType(string speciesKey)
        {
            if (speciesKey == EcoCatalog.Normalize("Old Bird")) return "Relay";
            if (speciesKey == EcoCatalog.Normalize("Earth Leviathan")) return "Burrow";
            return null;
        }

        /// <summary>
        /// Species entries and introduced pool entries are brought up to date before the profile
        /// check. The base caps are read before the level fields are overwritten. Under any profile
        /// other than FullEcology, the level gets back its original caps, rarities and type limits,
        /// and the introduced entries are removed. Under FullEcology, the budgets, rarities and
        /// EnemyType limits are written. The live RoundManager power limits are also set when this
        /// instance is the server.
        /// </summary>
        public static void ApplyToLevel(SelectableLevel level)
        {
            if (level == null) return;
            EcoCatalog.EnsureRuntime();
            MoonState state = GetOrCreate(level);
            if (state == null) return;
            EnsureStateForPool(level, state);
            EnsureIntroducedPools(level, state);
            LevelBase baseValues = GetLevelBase(level);
            BudgetResult budget = ComputeBudget(level, state);
            if (Plugin.Profile == null || Plugin.Profile.Value != EcoProfile.FullEcology)
            {
                level.maxEnemyPowerCount = baseValues.MaxInside;
                level.maxOutsideEnemyPowerCount = baseValues.MaxOutside;
                level.maxDaytimeEnemyPowerCount = baseValues.MaxDaytime;
                RestoreCanonLists(level);
                return;
            }
            level.maxEnemyPowerCount = budget.InsideBudget;
            level.maxOutsideEnemyPowerCount = budget.OutsideBudget;
            level.maxDaytimeEnemyPowerCount = budget.DaytimeBudget;
            ApplyList(level.Enemies, state);
            ApplyList(level.OutsideEnemies, state);
            ApplyList(level.DaytimeEnemies, state);
            ApplyTypeFields(level, state);
            RoundManager rm = RoundManager.Instance;
            if (rm != null && rm.IsServer)
            {
                rm.currentMaxInsidePower = budget.InsideBudget;
                rm.currentMaxOutsidePower = budget.OutsideBudget;
            }
        }

        /// <summary>
        /// Adds a state for each pool species that has none yet, for example after the catalog
        /// gained species. Existing entries are left unchanged.
        /// </summary>
        private static void EnsureStateForPool(SelectableLevel level, MoonState state)
        {
            foreach (SpeciesRuntime rt in EcoCatalog.SpeciesForLevel(level))
            {
                if (!state.Species.ContainsKey(rt.Key))
                    state.Species[rt.Key] = new SpeciesState { Key = rt.Key, Name = rt.Name, Population = InitialPopulation(rt), Present = true };
            }
        }

        /// <summary>
        /// Adds spawn entries only for introduced species that are present, have a population above
        /// zero and are not native to this level's pool.
        /// </summary>
        private static void EnsureIntroducedPools(SelectableLevel level, MoonState state)
        {
            foreach (SpeciesState sp in state.Species.Values)
            {
                if (!sp.Introduced || !sp.Present || sp.Population <= 0f) continue;
                SpeciesRuntime rt = EcoCatalog.GetRuntime(sp.Key);
                if (rt == null || IsInLevel(level, sp.Key)) continue;
                AddToPool(level, rt);
            }
        }

        private static bool IsInLevel(SelectableLevel level, string key)
        {
            return EcoCatalog.SpeciesForLevel(level).Any(x => x.Key == key);
        }

        /// <summary>
        /// Chooses the list by the species' flags: Outside first, then Daytime, otherwise inside. A
        /// missing list is created. The starting rarity of 1 is replaced by ApplyList later in the
        /// same ApplyToLevel.
        /// </summary>
        private static void AddToPool(SelectableLevel level, SpeciesRuntime rt)
        {
            SpawnableEnemyWithRarity item = new SpawnableEnemyWithRarity(rt.Type, 1);
            if (rt.Outside)
            {
                if (level.OutsideEnemies == null) level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
                level.OutsideEnemies.Add(item);
            }
            else if (rt.Daytime)
            {
                if (level.DaytimeEnemies == null) level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
                level.DaytimeEnemies.Add(item);
            }
            else
            {
                if (level.Enemies == null) level.Enemies = new List<SpawnableEnemyWithRarity>();
                level.Enemies.Add(item);
            }
            IntroducedItems.Add(item);
        }

        /// <summary>
        /// Entries whose enemy is unknown to the runtime catalog are left as they are. A species
        /// that was seen but never tracked gets population 20 and is not present, so its rarity
        /// becomes 0. The entry's original rarity is recorded only the first time it is seen. The
        /// cap is stored in LastCap before the rarity is set.
        /// </summary>
        private static void ApplyList(List<SpawnableEnemyWithRarity> list, MoonState state)
        {
            if (list == null) return;
            foreach (SpawnableEnemyWithRarity item in list)
            {
                if (item == null || item.enemyType == null) continue;
                string key = EcoCatalog.Normalize(item.enemyType.enemyName);
                SpeciesRuntime rt = EcoCatalog.GetRuntime(key);
                if (rt == null) continue;
                if (!state.Species.TryGetValue(key, out SpeciesState ss))
                {
                    ss = new SpeciesState { Key = key, Name = rt.Name, Population = 20f, Present = false };
                    state.Species[key] = ss;
                }
                if (!RarityBases.ContainsKey(item)) RarityBases[item] = item.rarity;
                int cap = SpawnCap(state, rt);
                ss.LastCap = cap;
                bool allowed = ss.Present && ss.Population > 0f && cap > 0;
                item.rarity = allowed ? RarityFor(ss, rt, cap) : 0;
            }
        }

        /// <summary>
        /// Writes to the shared EnemyType objects. The set makes sure each type is handled once per
        /// call, even if several catalog entries share it. A species without state is added with
        /// population 0, which disables it. Enabled territory species may have 1 to 3 at a time;
        /// others may have 1 to max(1, OriginalMaxCount).
        /// </summary>
        private static void ApplyTypeFields(SelectableLevel level, MoonState state)
        {
            HashSet<EnemyType> types = new HashSet<EnemyType>();
            foreach (SpeciesRuntime rt in EcoCatalog.SpeciesForLevel(level))
            {
                if (rt.Type == null || !types.Add(rt.Type)) continue;
                if (!state.Species.TryGetValue(rt.Key, out SpeciesState ss))
                {
                    ss = new SpeciesState { Key = rt.Key, Name = rt.Name, Population = 0f, Present = false };
                    state.Species[rt.Key] = ss;
                }
                int cap = SpawnCap(state, rt);
                if (!ss.Present || ss.Population <= 0f || cap <= 0)
                {
                    rt.Type.MaxCount = 0;
                    rt.Type.spawningDisabled = true;
                }
                else
                {
                    int max = TerritoryType(rt.Key) != null ? Mathf.Clamp(cap, 1, 3) : Mathf.Clamp(cap, 1, Mathf.Max(1, rt.OriginalMaxCount));
                    rt.Type.MaxCount = max;
                    rt.Type.spawningDisabled = false;
                }
            }
        }

        /// <summary>
        /// Territory species always get 200. Others get Population × 1.2, rounded and clamped to
        /// 1..240; for example, population 42 gives 50.
        /// </summary>
        private static int RarityFor(SpeciesState species, SpeciesRuntime rt, int cap)
        {
            if (cap <= 0) return 0;
            if (TerritoryType(rt.Key) != null) return 200;
            return Mathf.Clamp(Mathf.RoundToInt(species.Population * 1.2f), 1, 240);
        }

        /// <summary>
        /// The introduced entries are removed first, so RestoreList neither records nor restores
        /// them.
        /// </summary>
        private static void RestoreCanonLists(SelectableLevel level)
        {
            RemoveIntroduced(level.Enemies);
            RemoveIntroduced(level.OutsideEnemies);
            RemoveIntroduced(level.DaytimeEnemies);
            RestoreList(level.Enemies);
            RestoreList(level.OutsideEnemies);
            RestoreList(level.DaytimeEnemies);
        }

        private static void RemoveIntroduced(List<SpawnableEnemyWithRarity> list)
        {
            if (list == null) return;
            list.RemoveAll(item => item != null && IntroducedItems.Contains(item));
        }

        /// <summary>
        /// An entry never seen before has its current rarity recorded, so it keeps that rarity.
        /// Known species also get their original MaxCount and spawningDisabled back.
        /// </summary>
        private static void RestoreList(List<SpawnableEnemyWithRarity> list)
        {
            if (list == null) return;
            foreach (SpawnableEnemyWithRarity item in list)
            {
                if (item == null) continue;
                if (!RarityBases.ContainsKey(item)) RarityBases[item] = item.rarity;
                item.rarity = RarityBases[item];
                if (item.enemyType != null)
                {
                    SpeciesRuntime rt = EcoCatalog.GetRuntime(item.enemyType.enemyName);
                    if (rt != null)
                    {
                        item.enemyType.MaxCount = rt.OriginalMaxCount;
                        item.enemyType.spawningDisabled = rt.OriginalSpawningDisabled;
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies only the RoundManager's inside and outside power limits, leaving the level's
        /// lists and type fields alone. It needs the server and the FullEcology profile.
        /// </summary>
        public static void RefreshRuntimeCaps()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !sor.IsServer || sor.currentLevel == null) return;
            if (Plugin.Profile == null || Plugin.Profile.Value != EcoProfile.FullEcology) return;
            BudgetResult budget = BudgetFor(sor.currentLevel);
            RoundManager rm = RoundManager.Instance;
            if (rm != null)
            {
                rm.currentMaxInsidePower = budget.InsideBudget;
                rm.currentMaxOutsidePower = budget.OutsideBudget;
            }
        }

        /// <summary>
        /// Tries a direct lookup by the normalized input first. It then scans each species,
        /// comparing its normalized name and its normalized key, and returns null when nothing
        /// matches.
        /// </summary>
        public static SpeciesState GetSpeciesState(MoonState state, string keyOrName)
        {
            if (state == null) return null;
            string k = EcoCatalog.Normalize(keyOrName);
            if (state.Species.TryGetValue(k, out SpeciesState s)) return s;
            foreach (SpeciesState sp in state.Species.Values)
            {
                if (EcoCatalog.Normalize(sp.Name) == k) return sp;
                if (EcoCatalog.Normalize(sp.Key) == k) return sp;
            }
            return null;
        }

        /// <summary>
        /// Each line starts with the local time in hours and minutes. Only the newest 24 lines are
        /// kept, dropping the oldest first.
        /// </summary>
        public static void AddLog(MoonState state, string text)
        {
            if (state == null) return;
            if (state.Log == null) state.Log = new List<string>();
            state.Log.Add("[" + DateTime.Now.ToString("HH:mm") + "] " + text);
            while (state.Log.Count > 24) state.Log.RemoveAt(0);
        }

        /// <summary>
        /// Runs on the server. The enemy's ID is recorded before any other check, so a repeated
        /// call for the same enemy returns early, even if the first call changed nothing. A
        /// territory species frees the first matching occupied territory, which can be reclaimed in
        /// 3. The loss is 100 / max(1, OriginalMaxCount), clamped to 6..25. For example, 1 gives
        /// 25, 5 gives 20 and 20 gives 6.
        /// </summary>
        public static void OnEnemyKilled(EnemyAI enemy)
        {
            if (enemy == null || enemy.enemyType == null || !enemy.IsServer) return;
            int id = enemy.GetInstanceID();
            if (!CountedDeaths.Add(id)) return;
            EnsureLoaded();
            SelectableLevel level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (level == null) return;
            MoonState state = GetOrCreate(level);
            SpeciesRuntime rt = EcoCatalog.GetRuntime(enemy.enemyType.enemyName);
            if (rt == null || !state.Species.TryGetValue(rt.Key, out SpeciesState ss)) return;
            string territoryType = TerritoryType(rt.Key);
            if (territoryType != null)
            {
                TerritoryState anchor = state.Territories.Values.FirstOrDefault(t => !t.Destroyed && t.Occupied && t.Type == territoryType && string.Equals(t.ResidentKey, rt.Key, StringComparison.OrdinalIgnoreCase));
                if (anchor != null)
                {
                    anchor.Occupied = false;
                    anchor.ResidentKey = "";
                    anchor.ResidentName = "";
                    anchor.ReclaimIn = 3;
                }
            }
            float loss = Mathf.Clamp(100f / Mathf.Max(1, rt.OriginalMaxCount), 6f, 25f);
            ss.Population = Mathf.Max(0f, ss.Population - loss);
            ss.Killed++;
            AddLog(state, rt.Name + " killed. Population -" + Mathf.RoundToInt(loss) + ".");
            Save();
        }

        /// <summary>
        /// The species must be capturable with a pen cost above zero. Capacity follows the config
        /// clamped to 1..8, or 4 without it, and used space is the sum of the stored pen costs. For
        /// example, capacity 4, 3 used and a cost of 2 fails with "1 free". The moon's population
        /// is reduced only if this moon tracks the species; the capture still succeeds otherwise.
        /// </summary>
        public static bool TryCapture(EnemyAI enemy, out string message)
        {
            message = "";
            if (enemy == null || enemy.enemyType == null) { message = "No creature in range."; return false; }
            EnsureLoaded();
            SpeciesRuntime rt = EcoCatalog.GetRuntime(enemy.enemyType.enemyName);
            if (rt == null) { message = "Unknown species."; return false; }
            if (!rt.Def.Capturable || rt.Def.PenCost <= 0) { message = rt.Name + " cannot be captured alive."; return false; }
            HoldState hold = Data.Hold;
            hold.Capacity = Plugin.HoldPens != null ? Mathf.Clamp(Plugin.HoldPens.Value, 1, 8) : 4;
            int used = hold.Specimens.Sum(s => s.PenCost);
            if (used + rt.Def.PenCost > hold.Capacity)
            {
                message = "Not enough pen space. " + rt.Name + " needs " + rt.Def.PenCost + " pen(s); " + (hold.Capacity - used) + " free.";
                return false;
            }
            SelectableLevel level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            MoonState state = level != null ? GetOrCreate(level) : null;
            if (state != null && state.Species.TryGetValue(rt.Key, out SpeciesState ss))
            {
                string territoryType = TerritoryType(rt.Key);
                if (territoryType != null)
                {
                    TerritoryState anchor = state.Territories.Values.FirstOrDefault(t => !t.Destroyed && t.Occupied && t.Type == territoryType && string.Equals(t.ResidentKey, rt.Key, StringComparison.OrdinalIgnoreCase));
                    if (anchor != null)
                    {
                        anchor.Occupied = false;
                        anchor.ResidentKey = "";
                        anchor.ResidentName = "";
                        anchor.ReclaimIn = 3;
                    }
                }
                // The capture loss is 100 / max(1, OriginalMaxCount) clamped to 5..20, slightly
                // gentler than a kill.
                ss.Population = Mathf.Max(0f, ss.Population - Mathf.Clamp(100f / Mathf.Max(1, rt.OriginalMaxCount), 5f, 20f));
                ss.Captured++;
            }
            // The ID is the first 8 hex characters of a new GUID. Giant Sapsucker specimens are
            // juvenile with a 35% chance, and Circuit Bee specimens are marked as a hive. With no
            // moon state, CapturedCycle falls back to the save's Cycle.
            SpecimenState sp = new SpecimenState
            {
                Id = "spec_" + Guid.NewGuid().ToString("N").Substring(0, 8), Key = rt.Key, Name = rt.Name, PenCost = rt.Def.PenCost,
                Health = 100f, Stress = 12f, CapturedCycle = state != null ? state.Cycle : Data.Cycle,
                SourceMoon = level != null ? level.PlanetName : "unknown", Juvenile = (rt.Key == EcoCatalog.Normalize("Giant Sapsucker") && UnityEngine.Random.value < 0.35f),
                Growth = 0f, Hive = (rt.Key == EcoCatalog.Normalize("Circuit Bee")), Pen = NextPen(hold, rt.Def.PenCost)
            };
            hold.Specimens.Add(sp);
            if (state != null) AddLog(state, rt.Name + " captured and stored in pen " + sp.Pen + ".");
            Save(); message = rt.Name + " captured. Pen " + sp.Pen + "."; return true;
        }

        /// <summary>
        /// Marks pens Pen through Pen + PenCost - 1 as taken for each specimen, counting a cost of
        /// at least 1. It then returns the first run of free pens, within 1..Capacity, long enough
        /// for the cost. For example, specimens at pen 1 with cost 2 and at pen 4 with cost 1 leave
        /// pen 3 for a cost of 1. When nothing fits, it returns Capacity even if that pen is taken.
        /// </summary>
        private static int NextPen(HoldState hold, int cost)
        {
            HashSet<int> used = new HashSet<int>();
            foreach (var s in hold.Specimens) for (int i = 0; i < Mathf.Max(1, s.PenCost); i++) used.Add(s.Pen + i);
            cost = Mathf.Max(1, cost);
            for (int start = 1; start + cost - 1 <= hold.Capacity; start++)
            {
                bool free = true;
                for (int i = 0; i < cost; i++) if (used.Contains(start + i)) { free = false; break; }
                if (free) return start;
            }
            return Mathf.Max(1, hold.Capacity);
        }

        /// <summary>
        /// Looks the specimen up by pen number first, then by an Id equal to that number as text.
        /// The checks for level, runtime type and vacant territory all come before the pool change
        /// and the removal from the hold. So a refused release keeps the specimen, though a new
        /// species entry may already have been added.
        /// </summary>
        public static bool Release(int pen, out string message)
        {
            message = "";
            EnsureLoaded();
            HoldState hold = Data.Hold;
            SpecimenState sp = hold.Specimens.FirstOrDefault(s => s.Pen == pen);
            if (sp == null) sp = hold.Specimens.FirstOrDefault(s => s.Id == pen.ToString());
            if (sp == null) { message = "No specimen in pen " + pen + "."; return false; }
            SelectableLevel level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (level == null) { message = "You must be on a moon to release a specimen."; return false; }
            SpeciesRuntime rt = EcoCatalog.GetRuntime(sp.Key);
            if (rt == null || rt.Type == null) { message = "The species record is missing; release aborted."; return false; }
            MoonState state = GetOrCreate(level);
            bool inLevel = IsInLevel(level, sp.Key);
            if (!state.Species.TryGetValue(sp.Key, out SpeciesState ss))
            {
                ss = new SpeciesState { Key = sp.Key, Name = sp.Name, Population = 0f, Present = true, Introduced = !inLevel };
                state.Species[sp.Key] = ss;
            }
            string territoryType = TerritoryType(sp.Key);
            TerritoryState vacant = null;
            if (territoryType != null)
            {
                vacant = state.Territories.Values.FirstOrDefault(t => !t.Destroyed && !t.Occupied && t.Type == territoryType);
                if (vacant == null) { message = "No empty " + (territoryType == "Relay" ? "Relay Spire" : "Burrow") + " is available on " + level.PlanetName + ". Build or clear one first."; return false; }
            }
            // The spawn entry is added before the stress roll, so an introduced species lands in
            // the pool even if the habitat rejects it.
            if (!inLevel) AddToPool(level, rt);
            // When Food is under 25, the release is rejected with a 55% chance. Success adds 35
            // population when a territory is taken and 18 otherwise, capped at 100, and may claim
            // the territory. Rejection takes away 5, to no less than 0, and leaves the territory
            // empty. In both cases the specimen leaves the hold and true is returned.
            bool stress = state.Food < 25f && UnityEngine.Random.value < 0.55f;
            ss.Present = true;
            if (!stress)
            {
                ss.Population = Mathf.Clamp(ss.Population + (vacant != null ? 35f : 18f), 0f, 100f);
                if (!inLevel) ss.Introduced = true;
                if (vacant != null) { vacant.Occupied = true; vacant.ResidentKey = sp.Key; vacant.ResidentName = sp.Name; vacant.ReclaimIn = 0; }
            }
            else
            {
                ss.Population = Mathf.Max(0f, ss.Population - 5f);
                if (vacant != null) { vacant.Occupied = false; vacant.ResidentKey = ""; vacant.ResidentName = ""; vacant.ReclaimIn = 0; }
            }
            hold.Specimens.Remove(sp);
            AddLog(state, sp.Name + (stress ? " release failed; the habitat rejected it." : " released from pen " + pen + "."));
            // The level is reapplied right away, so the new population, pool entry and territory
            // count change the rarities and caps before saving.
            ApplyToLevel(level);
            Save();
            message = stress ? sp.Name + " released, but the habitat rejected it. Food is too low." : sp.Name + " released into " + level.PlanetName + ".";
            return true;
        }
    }
}
