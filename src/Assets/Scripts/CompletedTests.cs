using System;
using TelvoMex;

// One test of one device: its parameters, state and sample (points and results).
[Serializable]
public class CompletedTests
{
    // Values 1..9 are the two-digit channel codes of a test code (WizardCodeParser).
    public enum AnalizType
    {
        none = 0,
        empty = none,
        IPC = 1,
        covid = 2,
        fluA = 3,
        fluB = 4,
        GBS = 5,
        CT = 6,
        NG = 7,
        MG = 8,
        MTB = 9
    }

    public enum TestStatus
    {
        ready,
        in_progress,
        completed,
        error,
        user_aborted
    }

    public string id;
    public string deviceID;
    public string cartridgeID;
    public int timeDateUnix;
    public string startDate;
    public string startTime;
    public int treshhold;
    public int ampTime;
    public AnalizType type1, type2, type3, type4;
    public WizardSelectedPreset preset;
    public Sample sample;
    public SDeviceStatus deviceStatus;
    public int cntPoints;
    public bool knownTest;
    public bool isLisSaved;
    public bool isErrorSaved;
    public bool showMarker;
    public TestStatus status;
    public int res1, res2, res3, res4;
}

[Serializable]
public class UserData
{
    public string username;
    public string userpassword;
    public bool isAdmin;
    public string fullName;
    public string passport;
    public string date_of_birth;
    public string email;
    public string phone;
    public string doctors_name;
    public string doctors_email;
    public string clinic_address;
    public string clinic_name;
    public string gender;
}

// A device placed by hand in a cluster column (manual distribution).
[Serializable]
public class GadgetData
{
    public string uid;
    public string master_uid;
    public int clusterPosition;
    public int positionInCluster;
}
