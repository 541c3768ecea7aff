/*
 * Awake loads the options, the progress and the code table from JSON files under
 * persistentDataPath, applies the saved language and only then publishes the instance through
 * self. The three Save methods write each object back whole. A file that is missing, unreadable or
 * holds JSON null comes back as a fresh default object, so the fields are never null after Awake.
 * Write errors are logged and swallowed, so the in-memory data stays the only copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

// Scene component holding the saved options, progress and code table (JSON files under persistentDataPath).
public class MainDataStorage : MonoBehaviour
{
    /// <summary>
    /// Assigned last in Awake, so it is null until all three files have been read; code that runs
    /// earlier sees null.
    /// </summary>
    public static MainDataStorage self;

    public BasicParamsData basicParamsData;
    public GameProgress progress;
    public JsonWizardCoder basicCodes;
    /// <summary>
    /// Not loaded or saved by this class; its contents last only as long as the instance.
    /// </summary>
    public Dictionary<string, string> uidToFirmwareGeneration = new Dictionary<string, string>();

    // Latest firmware revisions per hardware generation ("132", "305", "1002" = cubes).
    public int ACTUAL_FIRMWARE = 5060;
    public int ACTUAL_FIRMWARE_NEW = 5060;
    public int ACTUAL_FIRMWARE_CUBES = 5060;
    public int ANTIALIASING = 4;

    const string DataVersionFile = "dv.dat";
    const string GameProgressFile = "gp.dat";
    const string CodesFile = "codes.dat";

    // Replace: the constructors fill defaults that must not be merged with the loaded lists.
    static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

    void Awake()
    {
        basicParamsData = Load<BasicParamsData>(DataVersionFile);
        progress = Load<GameProgress>(GameProgressFile);
        basicCodes = Load<JsonWizardCoder>(CodesFile);
        if (!string.IsNullOrEmpty(basicParamsData.param_selectedLang))
        {
            Localization.language = basicParamsData.param_selectedLang;
        }
        self = this;
    }

    public void SaveDataVersion()
    {
        // The current Localization.language is copied in before writing, so any options save also
        // stores the language; Awake restores it only when the stored value is non-empty.
        basicParamsData.param_selectedLang = Localization.language;
        Save(DataVersionFile, basicParamsData);
    }

    public void SaveGameProgress()
    {
        Save(GameProgressFile, progress);
    }

    public void SaveCodes()
    {
        Save(CodesFile, basicCodes);
    }

    /// <summary>
    /// For example, a missing gp.dat or one containing only "null" yields new GameProgress() with
    /// its default Admin user.
    /// </summary>
    static T Load<T>(string file) where T : class, new()
    {
        string path = Path.Combine(Application.persistentDataPath, file);
        try
        {
            if (File.Exists(path))
            {
                T data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), settings);
                if (data != null)
                {
                    return data;
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("MainDataStorage: cannot read " + path + ", using defaults: " + e.Message);
            // Only a parse failure keeps a copy, overwriting any older ".bad"; an I/O failure just
            // logs and falls back to defaults.
            if (e is JsonException)
            {
                File.Copy(path, path + ".bad", true); // kept: the next save writes the defaults over it
            }
        }
        return new T();
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder exists. Output is indented JSON with the same
    /// Replace settings used for reading, so a save and reload gives back the same lists.
    /// </summary>
    static void Save(string file, object data)
    {
        string path = Path.Combine(Application.persistentDataPath, file);
        try
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented, settings));
        }
        catch (Exception e)
        {
            Debug.Log("MainDataStorage: cannot write " + path + ": " + e.Message);
        }
    }
}

// The options (dv.dat).
[Serializable]
public class BasicParamsData
{
    public int ampTime = 40;
    public int treshhold = 120;
    public int ng_multiplier = 1;
    public int numClusters = 12;
    public int curSmoothAlg;
    public int isThreeCovidNew;
    public bool antiAliasing = true;
    public bool autoPosition = true;
    public bool showIntro = true;
    public bool isTutorialEnabled = true;
    public bool isAutoloadSuspended;
    public bool exportToLis;
    public bool saveAllTests;
    public bool isCorporate;
    public bool isDefaultKey;
    public bool isManual;
    public bool isDirectNew;
    public bool isNonDirect;
    public bool isPuncture;
    public bool isSaliva;
    public bool isThreeCovid;
    public string default_code = "";
    public string doctors_email = "";
    public string savePath = "";
    public string param_selectedLang = "";
    public CompletedTests.AnalizType type1, type2, type3, type4;
}

// The progress (gp.dat): users, device layout and tests.
[Serializable]
public class GameProgress
{
    /// <summary>
    /// With Replace, a users list in gp.dat replaces this default, so this Admin with an empty
    /// password exists only when the file is absent, unreadable or has no users key.
    /// </summary>
    public List<UserData> users = new List<UserData> { new UserData { username = "Admin", userpassword = "", isAdmin = true } };
    public UserData currentUser;
    public CompletedTests currentTest;
    public List<GadgetData> assignedGadgets = new List<GadgetData>();
    public List<CompletedTests> completedTests = new List<CompletedTests>();
    public Dictionary<string, CompletedTests> gadgetDict = new Dictionary<string, CompletedTests>();
    public Dictionary<string, string> uidToManufact = new Dictionary<string, string>();
}
