/*
 * Loads the four data sheets once. Each sheet is first read from a JSON resource embedded in the
 * assembly, then replaced wholesale by a same-named file in the plugin's LethalEcology/Data folder
 * when that file exists and parses. Any list still null at the end is replaced with an empty one,
 * so catalog lookups can iterate every sheet without null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace LethalEcology;

public static class EcoData
{
    static bool _loaded;

    public static SpeciesDataFile Species { get; private set; } = new SpeciesDataFile();
    public static CropDataFile Crops { get; private set; } = new CropDataFile();
    public static MoonDataFile Moons { get; private set; } = new MoonDataFile();
    public static MechanicsDataFile Mechanics { get; private set; } = new MechanicsDataFile();

    public static void Load()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before reading, so a failed load is not retried.
        _loaded = true;

        // One try covers all four reads: if one throws, the sheets after it keep their previous
        // contents, normally the empty defaults.
        try
        {
            Species = ReadEmbedded<SpeciesDataFile>("LethalEcology.Data.species.json");
            Crops = ReadEmbedded<CropDataFile>("LethalEcology.Data.crops.json");
            Moons = ReadEmbedded<MoonDataFile>("LethalEcology.Data.moons.json");
            Mechanics = ReadEmbedded<MechanicsDataFile>("LethalEcology.Data.mechanics.json");
        }
        catch (Exception e)
        {
            Debug.LogError("[LethalEcology] Failed to load embedded data: " + e);
        }

        var speciesOverride = LoadOverride<SpeciesDataFile>("species.json");
        if (speciesOverride != null)
        {
            Species = speciesOverride;
        }

        var cropOverride = LoadOverride<CropDataFile>("crops.json");
        if (cropOverride != null)
        {
            Crops = cropOverride;
        }

        var moonOverride = LoadOverride<MoonDataFile>("moons.json");
        if (moonOverride != null)
        {
            Moons = moonOverride;
        }

        var mechanicOverride = LoadOverride<MechanicsDataFile>("mechanics.json");
        if (mechanicOverride != null)
        {
            Mechanics = mechanicOverride;
        }

        if (Species.Species == null)
        {
            Species.Species = new List<SpeciesDef>();
        }

        if (Crops.Crops == null)
        {
            Crops.Crops = new List<CropDef>();
        }

        if (Moons.Moons == null)
        {
            Moons.Moons = new List<MoonDef>();
        }

        if (Mechanics.Mechanics == null)
        {
            Mechanics.Mechanics = new List<MechanicDef>();
        }
    }

    /// <summary>
    /// A missing resource, or JSON that deserializes to null, yields an empty sheet rather than
    /// null; a parse error propagates to Load's catch.
    /// </summary>
    static T ReadEmbedded<T>(string name) where T : new()
    {
        using (var stream = typeof(EcoData).Assembly.GetManifestResourceStream(name))
        {
            if (stream == null)
            {
                Debug.LogWarning("[LethalEcology] Missing embedded resource " + name);
                return new T();
            }

            using (var reader = new StreamReader(stream))
            {
                var value = JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                return value ?? new T();
            }
        }
    }

    /// <summary>
    /// Returns null when the file is absent, or when it cannot be read or parsed, logging a warning
    /// in the latter case. In every null case the embedded sheet stays in use.
    /// </summary>
    static T LoadOverride<T>(string fileName) where T : class
    {
        try
        {
            // The path is the BepInEx plugin folder plus LethalEcology/Data and the file name.
            var path = Path.Combine(Path.Combine(Paths.PluginPath, "LethalEcology", "Data"), fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            if (value != null)
            {
                Debug.Log("[LethalEcology] Loaded override data sheet " + path);
            }

            return value;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[LethalEcology] Could not load override " + fileName + ": " + e.Message);
            return null;
        }
    }
}
