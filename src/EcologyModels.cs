/*
 * Plain data records with public fields: save state for each moon and for the specimen hold,
 * definitions read from the data sheets, and runtime records built from them. Fields default to
 * empty strings and new collections, so a newly created or partly filled record can be iterated
 * and printed without null checks. EcoTerminal looks up crops and territories in these
 * dictionaries by EcoCatalog.Normalize keys.
 */
using System.Collections.Generic;

namespace LethalEcology;

/// <summary>
/// Chosen through the Profile config entry, where FullEcology is the default.
/// </summary>
public enum EcoProfile
{
    FullEcology,
    CanonFirst
}

// Save state, written to the JSON sidecar by EcologyStore.
public class EcologySave
{
    public string SaveName = "";
    public string UpdatedUtc = "";
    public int Cycle;
    public Dictionary<string, MoonState> Moons = new Dictionary<string, MoonState>();
    /// <summary>
    /// The hold belongs to the save rather than to a moon, so the same specimens are kept whichever
    /// moon is current.
    /// </summary>
    public HoldState Hold = new HoldState();
}

public class MoonState
{
    public int LevelId;
    public string LevelName = "";
    public float Food;
    public int Stability;
    public int Seed;
    /// <summary>
    /// The moon's own cycle counter; a newly planted crop records it as PlantedCycle.
    /// </summary>
    public int Cycle;
    public int Visits;
    public bool Initialized;
    public Dictionary<string, SpeciesState> Species = new Dictionary<string, SpeciesState>();
    /// <summary>
    /// Keyed by the normalized anchor id that ecodestroy looks up.
    /// </summary>
    public Dictionary<string, TerritoryState> Territories = new Dictionary<string, TerritoryState>();
    /// <summary>
    /// Keyed by EcoCatalog.Normalize of the catalog name, so a crop typed by alias or by full name
    /// reaches the same entry.
    /// </summary>
    public Dictionary<string, CropState> Crops = new Dictionary<string, CropState>();
    public List<string> Log = new List<string>();
}

public class SpeciesState
{
    public string Key = "";
    public string Name = "";
    public float Population;
    public bool Present;
    public bool Introduced;
    public float Health;
    public int Killed;
    public int Captured;
    public int LastCap;
}

public class TerritoryState
{
    public string Id = "";
    /// <summary>
    /// Relay gets the cheaper demolition price of 150; any other type costs 200.
    /// </summary>
    public string Type = "";
    public string ResidentKey = "";
    public string ResidentName = "";
    public bool Occupied;
    /// <summary>
    /// A destroyed anchor stays in the dictionary with Destroyed set, Occupied false and empty
    /// resident fields.
    /// </summary>
    public bool Destroyed;
    public float PowerCost;
    public int ReclaimIn;
}

public class CropState
{
    public string Key = "";
    public string Name = "";
    public int Amount;
    public float Health;
    /// <summary>
    /// A new crop starts with Blight 0 and Health 100; each treatment lowers Blight by 30, down to
    /// no less than 0.
    /// </summary>
    public float Blight;
    public bool Pollinated;
    public int PlantedCycle;
}

public class HoldState
{
    /// <summary>
    /// Four pens by default, the same as the HoldPens config default.
    /// </summary>
    public int Capacity = 4;
    public List<SpecimenState> Specimens = new List<SpecimenState>();
}

public class SpecimenState
{
    public string Id = "";
    public string Key = "";
    public string Name = "";
    public int PenCost;
    public float Health;
    public float Stress;
    public float Growth;
    public int CapturedCycle;
    public int Pen;
    public string SourceMoon = "";
    public bool Juvenile;
    public bool Hive;
}

// Data sheets, read by EcoData from the embedded JSON files.
public class SpeciesDataFile
{
    /// <summary>
    /// Each data file wraps one list, so a sheet is an object holding a single array under Species,
    /// Crops, Moons or Mechanics.
    /// </summary>
    public List<SpeciesDef> Species = new List<SpeciesDef>();
}

public class CropDataFile
{
    public List<CropDef> Crops = new List<CropDef>();
}

public class MoonDataFile
{
    public List<MoonDef> Moons = new List<MoonDef>();
}

public class MechanicsDataFile
{
    public List<MechanicDef> Mechanics = new List<MechanicDef>();
}

public class SpeciesDef
{
    public string Name = "";
    public List<string> Aliases = new List<string>();
    public string Tier = "";
    public string Habitat = "";
    public string Role = "";
    public string Diet = "";
    public bool Capturable;
    public int PenCost;
    public float Power;
    public string Notes = "";
    public List<string> Traits = new List<string>();
    public List<string> Controls = new List<string>();
    public List<string> Canon = new List<string>();
    public List<string> Mod = new List<string>();
    public List<string> Preys = new List<string>();
    public List<string> Predators = new List<string>();
    public List<string> Hosts = new List<string>();
}

public class CropDef
{
    public string Name = "";
    public List<string> Aliases = new List<string>();
    public string Kind = "";
    public string Role = "";
    public int Cost;
    public float FoodPerCycle;
    public float StabilityPerCycle;
    public string BlightRisk = "";
    public string Pollinator = "";
    public string Habitat = "";
    public string Effect = "";
    public List<string> Requirements = new List<string>();
    public List<string> Steps = new List<string>();
    public string Warning = "";
}

public class MoonDef
{
    public string Name = "";
    public List<string> Aliases = new List<string>();
    public string Identity = "";
    public string Biome = "";
    public float StartingFood;
    public int StartingStability;
    public int Relays;
    public int Burrows;
    public string Notes = "";
    public string Project = "";
    public List<string> Apex = new List<string>();
    public List<string> Crops = new List<string>();
    public List<string> Hazards = new List<string>();
}

public class MechanicDef
{
    public string Name = "";
    public List<string> Aliases = new List<string>();
    public string Summary = "";
    public List<string> Details = new List<string>();
}

// Runtime records.
public class SpeciesRuntime
{
    public string Key = "";
    public string Name = "";
    public SpeciesDef Def;
    public EnemyType Type;
    /// <summary>
    /// These three flags feed Habitat below: Outside and Inside together give Outside / Inside,
    /// while Daytime with either other flag, or no flag at all, gives Any.
    /// </summary>
    public bool Outside;
    public bool Inside;
    public bool Daytime;
    public int OriginalMaxCount;
    public bool OriginalSpawningDisabled;
    public float Power;

    // The spawn lists a species was seen in, as the census groups them.
    public string Habitat =>
        Outside && !Inside && !Daytime ? "Outside" :
        Inside && !Outside && !Daytime ? "Inside" :
        Daytime && !Outside && !Inside ? "Daytime" :
        Outside && Inside && !Daytime ? "Outside / Inside" : "Any";
}

public class LevelBase
{
    public int MaxInside;
    public int MaxOutside;
    public int MaxDaytime;
}

public class BudgetResult
{
    public int OutsideBase;
    public int InsideBase;
    public int DaytimeBase;
    public int Food;
    public int Stability;
    public int FoodModifier;
    public int StabilityModifier;
    public int ApexPower;
    public int OutsideBudget;
    public int InsideBudget;
    public int DaytimeBudget;
}
