/*
 * Fetches a JSON set of codes from a configured address and parses it into JsonWizardCoder. It
 * replaces the codes held by MainDataStorage only when the downloaded version number is higher
 * than the stored one. DownloadData waits for MainDataStorage.self, then runs the StartDownloading
 * coroutine unless autoload is suspended. Progress is published through the static transactStatus:
 * 1 started, 2 received, 3 failed, 4 new codes saved. Listeners receive every parsed download
 * through transactCompleted.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Diagnostics;
using TelvoMex;
using System;

/// <summary>
/// Serializable so JsonUtility can read and write its public fields; the constructor supplies a
/// built-in code set.
/// </summary>
[System.Serializable]
public class JsonWizardCoder
{
    /// <summary>
    /// Held as text, but StartDownloading compares versions with int.Parse, so a non-numeric value
    /// throws there.
    /// </summary>
    public string version;
    public string delivery;

    public List<string> shortCodes;
    public List<string> longCodes;
    public List<string> temperatures;

    /// <summary>
    /// Fills the built-in defaults: version "16", 50 short codes, 50 long codes and 43 temperature
    /// entries, in the order written.
    /// </summary>
    public JsonWizardCoder()
    {
        this.version = "16";
        this.delivery = "505";

        List<string> list_1 = new List<string>();
        list_1.Add("0011");
        list_1.Add("0213");
        list_1.Add("0314");
        list_1.Add("0516");
        list_1.Add("0415");
        list_1.Add("0617");
        list_1.Add("0718");
        list_1.Add("0819");
        list_1.Add("0910");
        list_1.Add("0123");
        list_1.Add("0224");
        list_1.Add("0325");
        list_1.Add("0426");
        list_1.Add("0527");
        list_1.Add("0628");
        list_1.Add("0729");
        list_1.Add("0820");
        list_1.Add("0921");
        list_1.Add("0134");
        list_1.Add("0235");
        list_1.Add("0336");
        list_1.Add("0437");
        list_1.Add("0538");
        list_1.Add("0639");
        list_1.Add("0033");
        list_1.Add("0730");
        list_1.Add("0831");
        list_1.Add("0932");
        list_1.Add("0145");
        list_1.Add("0156");
        list_1.Add("0167");
        list_1.Add("0257");
        list_1.Add("0279");
        list_1.Add("0280");
        list_1.Add("0291");
        list_1.Add("0358");
        list_1.Add("0370");
        list_1.Add("0381");
        list_1.Add("0392");
        list_1.Add("0471");
        list_1.Add("0493");
        list_1.Add("0550");
        list_1.Add("0572");
        list_1.Add("0594");
        list_1.Add("0651");
        list_1.Add("0673");
        list_1.Add("0695");
        list_1.Add("0752");
        list_1.Add("0774");
        list_1.Add("0796");

        this.shortCodes = list_1;

        List<string> list_2 = new List<string>();
        list_2.Add("1200010304020407");
        list_2.Add("1201010304020408");
        list_2.Add("0600010304020400");
        list_2.Add("0601010304020401");
        list_2.Add("1201000201000401");
        list_2.Add("1201000201001402");
        list_2.Add("1200000201000400");
        list_2.Add("1200000201001401");
        list_2.Add("1200010304021408");
        list_2.Add("0601000201001405");
        list_2.Add("0601000201000404");
        list_2.Add("0600000201001404");
        list_2.Add("0600000201000403");
        list_2.Add("0601010304021402");
        list_2.Add("0600010304021401");
        list_2.Add("1201010304021409");
        list_2.Add("0601010000020404");
        list_2.Add("0600010000020403");
        list_2.Add("0601010000021405");
        list_2.Add("0600010000021404");
        list_2.Add("1201010000020401");
        list_2.Add("1200010000020400");
        list_2.Add("1201010000021402");
        list_2.Add("1200010000021401");
        list_2.Add("1202020202010406");
        list_2.Add("1001010304020406");
        list_2.Add("1000010304020405");
        list_2.Add("1001010304021407");
        list_2.Add("1000010304021406");
        list_2.Add("1202000201000402");
        list_2.Add("1201020000010401");
        list_2.Add("1801000102000384");
        list_2.Add("1201010304020374");
        list_2.Add("0601010105050403");
        list_2.Add("1201010105050400");
        list_2.Add("0300010304020407");
        list_2.Add("0300020202010404");
        list_2.Add("0300020000010400");
        list_2.Add("0303000501002408");
        list_2.Add("0303000501002509");
        list_2.Add("0303000501002600");
        list_2.Add("0303000601002601");
        list_2.Add("0301040301022400");
        list_2.Add("0303080701062404");
        list_2.Add("0303010608070402");
        list_2.Add("0303010600000407");
        list_2.Add("0303010000070408");
        list_2.Add("0303010000080409");
        list_2.Add("0303010000050451");
        list_2.Add("0300020201020404");

        this.longCodes = list_2;

        // All 43 entries are the same value, and this list is shorter than the two 50-entry code
        // lists.
        List<string> list_3 = new List<string>();
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");
        list_3.Add("6700");

        this.temperatures = list_3;
    }
}

public class JsonDownloader : MonoBehaviour
{
    /// <summary>
    /// Serialized, so a value set in the Inspector replaces this default.
    /// </summary>
    [SerializeField]
    string address = "https://codes.example/assets/files/codes.json";

    /// <summary>
    /// The last parsed download. The same object goes to transactCompleted and, if newer, becomes
    /// basicCodes, so a change through one reference shows in the others.
    /// </summary>
    JsonWizardCoder json;

    public System.Action<JsonWizardCoder> transactCompleted;

    /// <summary>
    /// Static, so every instance shares one status; it stays at its last value until the next
    /// download starts.
    /// </summary>
    public static int transactStatus;

    /// <summary>
    /// Returns the stored codes, not the last download; throws if MainDataStorage.self is not yet
    /// set.
    /// </summary>
    public JsonWizardCoder GetData()
    {
        return MainDataStorage.self.basicCodes;
    }

    /// <summary>
    /// Method to start downloading codes from external source unless autoload is suspended.
    /// </summary>
    public void DownloadData()
    {
        if (MainDataStorage.self == null)
        {
            // Retries every 0.3 s by method name until MainDataStorage exists.
            Invoke("DownloadData", 0.3f);
            return;
        }
        // When autoload is suspended nothing is fetched and transactStatus keeps its previous
        // value.
        if (!MainDataStorage.self.basicParamsData.isAutoloadSuspended)
        {
            transactStatus = 1;
            StartCoroutine(StartDownloading());
        }
    }

    /// <summary>
    /// Coroutine to download code data.
    /// </summary>
    private IEnumerator StartDownloading()
    {
        using UnityWebRequest www = UnityWebRequest.Get(address);
        www.downloadHandler = new DownloadHandlerBuffer();
        yield return www.SendWebRequest();

        // Any non-success result sets status 3 and logs the error; the stored codes are left
        // alone.
        if (www.result != UnityWebRequest.Result.Success)
        {
            transactStatus = 3;
            UnityEngine.Debug.Log(www.error);
        }
        else
        {
            transactStatus = 2;

            UnityEngine.Debug.Log("Completed external code downloading. Received json string:");
            UnityEngine.Debug.Log(www.downloadHandler.text);
            // Invalid JSON throws here, ending the coroutine with transactStatus left at 2.
            json = JsonUtility.FromJson<JsonWizardCoder>(www.downloadHandler.text);

            string jsonToPrint = JsonUtility.ToJson(json, true);
            UnityEngine.Debug.Log("Parsed json string:");
            UnityEngine.Debug.Log(jsonToPrint);

            // Runs before the version check, so listeners get the download even when it is not
            // newer.
            transactCompleted?.Invoke(json);

            // Example: stored "16" and downloaded "17" gives 16 < 17, so the codes are saved. An
            // equal or lower version keeps the stored set.
            int codeVer = int.Parse(MainDataStorage.self.basicCodes.version);
            int newCodeVer = int.Parse(json.version);

            if (codeVer < newCodeVer)
            {
                UnityEngine.Debug.Log("Saving new codes. New version number = " + json.version);
                transactStatus = 4;
                MainDataStorage.self.basicCodes = json;
                MainDataStorage.self.SaveCodes();
            }
        }
    }
}
