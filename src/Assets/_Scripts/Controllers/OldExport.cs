/*
 * Attaches up to four data files from the persistent data path to a single native share and shows
 * it. Version files are added whenever they exist, but only a progress file triggers the share.
 */
using TelvoMex;
using System.IO;
using UnityEngine;

public class OldExport : MonoBehaviour
{
    readonly string dataVersionFile = "/DataVersion.dat";
    readonly string gameProgressFile = "/GameProgress.dat";
    /// <summary>
    /// Both the long and short file names are checked independently, so files under either naming
    /// can be attached together.
    /// </summary>
    string currentDataVersionFile = "/dv.dat";
    string currentGameProgressFile = "/gp.dat";

    public void OnClick()
    {
        Debug.Log("clicked export");
        Export();
    }

    void Export()
    {
        NativeShare share = new NativeShare();
        bool export = false;
        if (File.Exists(Application.persistentDataPath
            + dataVersionFile))
        {
            share.AddFile(Application.persistentDataPath
                + dataVersionFile);
        }
        if (File.Exists(Application.persistentDataPath
            + gameProgressFile))
        {
            share.AddFile(Application.persistentDataPath
                + gameProgressFile);
            export = true;
        }

        if (File.Exists(Application.persistentDataPath
            + currentDataVersionFile))
        {
            share.AddFile(Application.persistentDataPath
                + currentDataVersionFile);
        }
        if (File.Exists(Application.persistentDataPath
            + currentGameProgressFile))
        {
            share.AddFile(Application.persistentDataPath
                + currentGameProgressFile);
            export = true;
        }

        // With no progress file present, nothing is shared, even if version files were attached.
        if (export == true)
        {
            share.Share();
        }
	}
}
