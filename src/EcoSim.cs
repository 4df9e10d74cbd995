/*
 * Advances one moon's ecology by one step, in a fixed order: crops, then the moon's food level,
 * species populations, territory occupancy, the stability rating and the shared specimen hold.
 * Crop yield, stability contribution and blight feed the food and stability formulas. The
 * stability left by the previous step decides whether crops gain or lose health in this one. One
 * seeded random generator is shared by every stage, so the same seed, cycle and visit counts
 * replay the same outcome. The hold lives in EcologyRuntime.Data rather than in the moon state, so
 * advancing any moon affects the same specimens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalEcology;

public static class EcoSim
{
    public static void Advance(MoonState state, SelectableLevel level)
    {
        if (state == null) return;
        // Changing Cycle or Visits changes the whole random sequence; with unchanged counters a
        // repeat call draws identical numbers, and the int arithmetic wraps silently in the
        // default unchecked context.
        System.Random rng = new System.Random(state.Seed + state.Cycle * 7919 + state.Visits * 104729);
        MoonDef moon = EcoCatalog.MoonForLevelOrFallback(level);
        float blightTotal = 0; float foodTotal = 0; float stabilityTotal = 0;
        bool pollinated = HasPollinator(state);
        // Iterates over a copy so crops can be removed from the dictionary inside the loop.
        foreach (CropState crop in state.Crops.Values.ToList())
        {
            if (crop.Amount <= 0) { state.Crops.Remove(crop.Key); continue; }
            CropDef def = EcoCatalog.FindCrop(crop.Name); if (def == null) continue;
            // Only Nectar Bloom has its pollinated flag refreshed from live pollinators each step;
            // other crops keep whatever flag they already had.
            if (EcoCatalog.Normalize(def.Name) == EcoCatalog.Normalize("Nectar Bloom")) crop.Pollinated = pollinated;
            // Uses last step's stability: at 2 or above every crop gains 2 health, below that it
            // loses 2.
            float healthDelta = state.Stability >= 2 ? 2f : -2f;
            if (crop.Pollinated) healthDelta += 1f;
            if (HasSpecies(state, "Spore Lizard", 10) && EcoCatalog.Normalize(def.Name) == EcoCatalog.Normalize("Glowcap")) healthDelta += 2f;
            crop.Health = Mathf.Clamp(crop.Health + healthDelta, 0f, 100f);
            float blightDelta = 0;
            if (EcoCatalog.Normalize(def.Name) == EcoCatalog.Normalize("Carrion Bloom")) blightDelta += 3.5f;
            if (EcoCatalog.Normalize(def.Name) == EcoCatalog.Normalize("Nectar Bloom")) blightDelta += 0.4f;
            if (HasSpecies(state, "Vain Shroud", 10)) blightDelta += 1.5f;
            if (HasSpecies(state, "Cadaver Bloom", 10)) blightDelta += 1f;
            if (EcoCatalog.Normalize(def.Name) == EcoCatalog.Normalize("Glowcap")) blightDelta -= 2f;
            if (HasSpecies(state, "Spore Lizard", 10)) blightDelta -= 1f;
            if (state.Stability <= 1) blightDelta += 1f;
            // Jitter lies in [-0.4, 0.4). For example, Carrion Bloom with Vain Shroud present at
            // stability 1 gains 3.5 + 1.5 + 1 = 6 blight per step, plus jitter.
            crop.Blight = Mathf.Clamp(crop.Blight + blightDelta + (float)(rng.NextDouble() * 0.8 - 0.4), 0f, 100f);
            if (crop.Blight > 60) crop.Health = Mathf.Max(0f, crop.Health - 4f);
            // Blight above 85 wipes the crop, and the next line removes it in the same step.
            if (crop.Blight > 85) crop.Amount = 0;
            if (crop.Amount <= 0) { state.Crops.Remove(crop.Key); continue; }
            // Spreading needs at least one cycle since planting, stops at 3 patches and succeeds
            // 35% of the time when the crop is healthy.
            if (state.Cycle > crop.PlantedCycle && crop.Amount < 3 && crop.Health >= 70 && crop.Blight < 40 && rng.NextDouble() < 0.35)
            {
                crop.Amount++; EcologyRuntime.AddLog(state, crop.Name + " spread to patch " + crop.Amount + ".");
            }
            // Unpollinated crops yield half. For example, FoodPerCycle 2, Amount 2, unpollinated,
            // health 80 gives 2 * 2 * 0.5 * 0.8 = 1.6 food.
            float yield = def.FoodPerCycle * crop.Amount * (crop.Pollinated ? 1f : 0.5f) * (crop.Health / 100f);
            foodTotal += yield; stabilityTotal += def.StabilityPerCycle * (crop.Health / 100f); blightTotal += crop.Blight;
        }
        // The 2.6 baseline feeds the moon even with no producers or crops.
        float consumption = 0; float producerBase = 2.6f;
        foreach (SpeciesState sp in state.Species.Values.Where(s => s.Present && s.Population > 0))
        {
            string tier = TierOf(state, sp.Key);
            // Producers add food per head, apex species eat less per head than ordinary species,
            // and anomalies neither add nor eat.
            if (EcoCatalog.TierIs(tier, "Producer")) producerBase += sp.Population * 0.026f;
            else if (EcoCatalog.TierIs(tier, "Apex")) consumption += sp.Population * 0.004f;
            else if (!EcoCatalog.TierIs(tier, "Anomaly")) consumption += sp.Population * 0.009f;
        }
        float noise = (float)(rng.NextDouble() * 1.6 - 0.8);
        state.Food = Mathf.Clamp(state.Food + producerBase + foodTotal - consumption + noise, 0f, 100f);
        foreach (SpeciesState sp in state.Species.Values.ToList())
        {
            SpeciesRuntime runtime = EcoCatalog.GetRuntime(sp.Key); if (runtime == null) continue;
            // The tier is lowercased to match the switch labels; a null or unrecognised tier falls
            // to the default case.
            string tier = (runtime.Def.Tier ?? "").ToLowerInvariant();
            float preyPop = AveragePopulation(state, runtime.Def.Preys);
            float predPop = AveragePopulation(state, runtime.Def.Predators);
            float hostPop = AverageHostPopulation(state, runtime.Def.Hosts);
            // foodGap is zero at food 48 and moves 1 per 18 points; at food 66 it is 1, giving a
            // producer delta of 1.1 before modifiers.
            float foodGap = (state.Food - 48f) / 18f;
            float delta = 0;
            switch (tier)
            {
                case "producer": delta = foodGap * 0.9f + 0.2f; break;
                case "primary": delta = foodGap * 0.8f - predPop / 60f + 0.1f; break;
                case "secondary": delta = (preyPop - 40f) / 22f - predPop / 70f; break;
                case "apex": delta = (preyPop - 45f) / 24f + 0.05f; break;
                case "parasite": delta = (hostPop - 35f) / 24f; break;
                case "scavenger": delta = foodGap * 0.5f; break;
                case "anomaly": delta = 0f; break;
                default: delta = foodGap * 0.4f; break;
            }
            if (runtime.Outside && state.Food < 20) delta -= 2f;
            if (runtime.Daytime && state.Food > 65) delta += 0.5f;
            delta += (float)(rng.NextDouble() * 2.4 - 1.2);
            string territoryType = EcologyRuntime.TerritoryType(runtime.Key);
            // For territorial species the computed delta is ignored: one claimed site sets the
            // population to 32–40, two sites to 64–72, and three or more clamp to 100.
            if (territoryType != null)
            {
                int occupied = state.Territories.Values.Count(t => !t.Destroyed && t.Occupied && t.Type == territoryType
                    && string.Equals(t.ResidentKey, runtime.Key, StringComparison.OrdinalIgnoreCase));
                // Territorial species nest at claimed sites. Without any, the
                // population declines.
                if (occupied <= 0) sp.Population = Mathf.Max(0f, sp.Population - 4f);
                else sp.Population = Mathf.Clamp(occupied * 32f + (float)rng.NextDouble() * 8f, 20f, 100f);
            }
            else
            {
                sp.Population = Mathf.Clamp(sp.Population + delta, 0f, 100f);
            }
            // Values below 1 snap to zero; a non-anomaly species then has a 7% chance to return at
            // 5 when food is above 35.
            if (sp.Population < 1f)
            {
                sp.Population = 0f;
                if (state.Food > 35 && !EcoCatalog.TierIs(tier, "anomaly") && rng.NextDouble() < 0.07)
                {
                    sp.Population = 5f;
                    EcologyRuntime.AddLog(state, sp.Name + " immigrated back into the moon.");
                }
            }
            // Health peaks at food 55 and drops 0.4 per point away from it, floored at 10; at food
            // 20 it is 100 - 14 = 86.
            sp.Health = Mathf.Clamp(100f - Mathf.Abs(state.Food - 55f) * 0.4f, 10f, 100f);
        }

        // Vacated territories wait a few cycles before a resident can reclaim them.
        foreach (TerritoryState territory in state.Territories.Values)
        {
            if (territory.Destroyed) continue;
            if (territory.Occupied)
            {
                SpeciesState resident = state.Species.Values.FirstOrDefault(s => s.Key == territory.ResidentKey);
                // A missing or extinct resident frees the site and starts the reclaim countdown.
                if (resident == null || resident.Population <= 0)
                {
                    territory.Occupied = false; territory.ResidentKey = ""; territory.ResidentName = ""; territory.ReclaimIn = 3;
                }
            }
            else if (territory.ReclaimIn > 0)
            {
                // Because the branches are exclusive, a site vacated with ReclaimIn 3 first
                // becomes eligible for reclaiming on the fourth advance after it was vacated.
                territory.ReclaimIn--;
            }
            else if (state.Food >= 30 && state.Stability >= 1 && rng.NextDouble() < 0.45)
            {
                // Relay sites are claimed by Old Bird and all others by Earth Leviathan, and only
                // when that species is present in this moon's state.
                string resident = territory.Type == "Relay" ? "Old Bird" : "Earth Leviathan";
                string key = EcoCatalog.Normalize(resident);
                if (state.Species.TryGetValue(key, out SpeciesState s) && s.Present)
                {
                    territory.Occupied = true; territory.ResidentKey = key; territory.ResidentName = resident;
                    EcologyRuntime.AddLog(state, resident + " reclaimed " + TerritoryLabel(territory) + ".");
                }
            }
        }

        // Only species with a population of at least 10 count toward stability and apex pressure.
        int living = state.Species.Values.Count(s => s.Present && s.Population >= 10);
        float apexPressure = state.Species.Values.Where(s => s.Present && s.Population >= 10).Sum(s =>
        {
           SpeciesRuntime r = EcoCatalog.GetRuntime(s.Key); if (r == null || !EcoCatalog.TierIs(r.Def.Tier, "Apex")) return 0f;
           // Each qualifying apex species subtracts its Power, clamped to 1–12, scaled by 1.2.
           return Mathf.Clamp(r.Power, 1f, 12f);
        });
        float avgBlight = state.Crops.Count > 0 ? blightTotal / state.Crops.Count : 0f;
        // For example, food 60, three living species, stabilityTotal 2 and no apex give 33 + 18 +
        // 4 = 55, which yields stability 2.
        float raw = state.Food * 0.55f + living * 6f + stabilityTotal * 2f - apexPressure * 1.2f;
        if (avgBlight > 55) raw -= 12;
        // Low food caps the score: under 20 it can reach at most stability 0, under 40 at most
        // stability 1.
        if (state.Food < 20) raw = Mathf.Min(raw, 24);
          else if (state.Food < 40) raw = Mathf.Min(raw, 49);
        int nextStability = raw >= 78 ? 3 : raw >= 50 ? 2 : raw >= 30 ? 1 : 0;
        if (nextStability != state.Stability) { EcologyRuntime.AddLog(state, "Stability changed from " + EcologyRuntime.StabilityName(state.Stability) + " to " + EcologyRuntime.StabilityName(nextStability) + "."); state.Stability = nextStability; }
        // The hold uses this moon's food level, so the moon that was advanced decides the
        // specimens' food stress.
        UpdateHold(state, rng);
        // Keeps only the newest 24 log entries by dropping the oldest.
        if (state.Log.Count > 24) state.Log.RemoveRange(0, state.Log.Count - 24);
    }

    /// <summary>
    /// Applies one step of stress, health and growth to every specimen in the shared hold, then
    /// removes dead specimens.
    /// </summary>
    private static void UpdateHold(MoonState state, System.Random rng)
    {
        HoldState hold = EcologyRuntime.Data.Hold;
        if (hold == null || hold.Specimens == null) return;
        // Crowding is judged once, before the loop, so a pen cost changed during this step only
        // counts from the next step.
        bool crowded = hold.Specimens.Sum(s => s.PenCost) > hold.Capacity;
        foreach (SpecimenState specimen in hold.Specimens)
        {
            // Stress rises 4 when crowded, falls 1.5 otherwise, and rises a further 2 when food is
            // below 30.
            float stress = crowded ? 4f : -1.5f;
            if (state.Food < 30) stress += 2f;
            specimen.Stress = Mathf.Clamp(specimen.Stress + stress, 0f, 100f);
            // Stress above 80 costs 4 health per step; otherwise the specimen heals 1.
            if (specimen.Stress > 80f) specimen.Health = Mathf.Max(0f, specimen.Health - 4f);
            else specimen.Health = Mathf.Min(100f, specimen.Health + 1f);
            if (specimen.Juvenile)
            {
                SpeciesRuntime runtime = EcoCatalog.GetRuntime(specimen.Key);
                bool sapsucker = runtime != null && EcoCatalog.Normalize(runtime.Name) == EcoCatalog.Normalize("Giant Sapsucker");
                bool saproot = state.Crops.Values.Any(c => EcoCatalog.Normalize(c.Name) == EcoCatalog.Normalize("Saproot"));
                // A starving juvenile sapsucker only grows while saproot is planted.
                if (!sapsucker || saproot || state.Food >= 30f)
                {
                    // At 10 growth per step a juvenile that starts at zero matures after ten
                    // qualifying steps.
                    specimen.Growth = Mathf.Clamp(specimen.Growth + 10f, 0f, 100f);
                }
                if (specimen.Growth >= 100f)
                {
                    specimen.Juvenile = false;
                    specimen.Name = "Giant Sapsucker";
                    // The higher pen cost counts toward crowding from the next step.
                    specimen.PenCost = 3;
                    EcologyRuntime.AddLog(state, "A juvenile sapsucker matured in the Specimen Hold.");
                }
            }
        }
        // Removal happens after the loop so the list is not changed while it is enumerated.
        hold.Specimens.RemoveAll(s => s.Health <= 0);
    }

    /// <summary>
    /// Pollination comes from Circuit Bee or Roaming Locust at population 10 or more, or from any
    /// hive specimen in the hold.
    /// </summary>
    private static bool HasPollinator(MoonState state) => HasSpecies(state, "Circuit Bee", 10) || HasSpecies(state, "Roaming Locust", 10) || EcologyRuntime.Data.Hold.Specimens.Any(s => s.Hive);
    /// <summary>
    /// Names are normalized before lookup; the species must be present and at or above the minimum
    /// population.
    /// </summary>
    private static bool HasSpecies(MoonState state, string name, float minimum) { if (state == null) return false; string key = EcoCatalog.Normalize(name); return state.Species.TryGetValue(key, out SpeciesState sp) && sp.Present && sp.Population >= minimum; }
    /// <summary>
    /// Species without runtime data are treated as Primary.
    /// </summary>
    private static string TierOf(MoonState state, string key) { SpeciesRuntime r = EcoCatalog.GetRuntime(key); return r == null ? "Primary" : r.Def.Tier; }
    /// <summary>
    /// With no listed species the fallback is food * 0.55, and with none present it is food * 0.5;
    /// at food 40 these give 22 and 20.
    /// </summary>
    private static float AveragePopulation(MoonState state, List<string> names) { if (names == null || names.Count == 0) return state.Food * 0.55f; float sum = 0; int count = 0; foreach (string n in names) { string k = EcoCatalog.Normalize(n); if (state.Species.TryGetValue(k, out SpeciesState s) && s.Present) { sum += s.Population; count++; } } return count == 0 ? state.Food * 0.5f : sum / count; }
    /// <summary>
    /// Hosts are averaged whether or not they are present, and "Players" counts as a fixed 45; no
    /// hosts listed gives 45, none found gives 40.
    /// </summary>
    private static float AverageHostPopulation(MoonState state, List<string> hosts) { if (hosts == null || hosts.Count == 0) return 45f; float sum = 0; int count = 0; foreach (string h in hosts) { string k = EcoCatalog.Normalize(h); if (k == EcoCatalog.Normalize("Players")) { sum += 45f; count++; } else if (state.Species.TryGetValue(k, out SpeciesState s)) { sum += s.Population; count++; } } return count == 0 ? 40f : sum / count; }

    /// <summary>
    /// Builds a display name from the id: for example, Id "relay2" becomes "Relay Spire 2", and any
    /// other type is labelled as a burrow.
    /// </summary>
    public static string TerritoryLabel(TerritoryState territory)
    {
        if (territory == null) return "territory";
        string number;
        if (territory.Type == "Relay")
        {
            number = territory.Id.Replace("relay", "");
            return "Relay Spire " + number;
        }
        number = territory.Id.Replace("burrow", "");
        return "Burrow " + number;
    }
}
