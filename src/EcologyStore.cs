/*
 * Stores ecology data as one indented JSON file per game save under the BepInEx config folder.
 * Load resolves and sanitizes the save name and records its path in CurrentPath. It returns either
 * the parsed data, with missing collections filled in, or a fresh object that it writes
 * immediately. Save and Reset then use that recorded path, and Save works out a path on its own if
 * Load has not run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LethalEcology;

public static class EcologyStore
{
    public static string CurrentSaveName { get; private set; } = "";
    public static string CurrentPath { get; private set; } = "";
    private static readonly JsonSerializerSettings JsonSettings = new()
    { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Include };

    public static string ResolveSaveName()
    {
        try
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            // A missing manager, a blank name or an exception while reading them all fall back to
            // the default name.
            if (manager != null && !string.IsNullOrWhiteSpace(manager.currentSaveFileName))
                return manager.currentSaveFileName;
        }
        catch { }
        return "LCSaveFile1";
    }

    public static EcologySave Load(string saveName = null)
    {
        if (string.IsNullOrWhiteSpace(saveName)) saveName = ResolveSaveName();
        saveName = SafeName(saveName);
        string folder = Path.Combine(BepInEx.Paths.ConfigPath, "LethalEcology", "saves");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, saveName + ".json");
        // Set before any return so that Save(fresh) below writes to this path.
        CurrentSaveName = saveName; CurrentPath = path;
        if (!File.Exists(path))
        {
            EcologySave fresh = new EcologySave { SaveName = saveName };
            Save(fresh);
            return fresh;
        }
        try
        {
            // A JSON literal null deserializes to null, so a fresh object replaces it; the fills
            // below spare callers null checks.
            EcologySave save = JsonConvert.DeserializeObject<EcologySave>(File.ReadAllText(path), JsonSettings) ?? new EcologySave { SaveName = saveName };
            save.SaveName = saveName;
            save.Moons ??= new Dictionary<string, MoonState>();
            save.Hold ??= new HoldState();
            save.Hold.Specimens ??= new List<SpecimenState>();
            return save;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[LethalEcology] Could not read ecology save, starting a fresh sidecar: " + ex);
            // Before the unreadable file is overwritten, it is copied aside under a UTC timestamp
            // suffix; a failed copy is ignored.
            string broken = path + ".broken-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            try { File.Copy(path, broken, true); } catch { }
            EcologySave fresh = new EcologySave { SaveName = saveName };
            Save(fresh);
            return fresh;
        }
    }

    public static void Save(EcologySave save)
    {
        if (save == null) return;
        if (string.IsNullOrWhiteSpace(CurrentPath))
        {
            CurrentSaveName = SafeName(ResolveSaveName());
            string folder = Path.Combine(BepInEx.Paths.ConfigPath, "LethalEcology", "saves");
            Directory.CreateDirectory(folder);
            CurrentPath = Path.Combine(folder, CurrentSaveName + ".json");
        }
        try
        {
            save.UpdatedUtc = DateTime.UtcNow.ToString("o");
            string json = JsonConvert.SerializeObject(save, JsonSettings);
            // Writing to a temporary file first means a failed write leaves the previous save in
            // place.
            string temp = CurrentPath + ".tmp";
            File.WriteAllText(temp, json);
            if (File.Exists(CurrentPath)) File.Delete(CurrentPath);
            File.Move(temp, CurrentPath);
        }
        catch (Exception ex) { UnityEngine.Debug.LogError("[LethalEcology] Could not write ecology save: " + ex); }
    }

    public static bool Reset()
    {
        // Only the file is deleted: CurrentPath and any data already loaded stay as they are.
        try { if (File.Exists(CurrentPath)) File.Delete(CurrentPath); return true; }
        catch (Exception ex) { UnityEngine.Debug.LogError("[LethalEcology] Could not delete ecology save: " + ex); return false; }
    }
    /// <summary>
    /// Replaces every invalid file-name character with an underscore and falls back to the default
    /// name when the result is blank.
    /// </summary>
    private static string SafeName(string value) { foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_'); return string.IsNullOrWhiteSpace(value) ? "LCSaveFile1" : value; }
}
