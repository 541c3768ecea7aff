/*
 * Caches NVM info and the result code for each device uid, fetched through
 * CoreDesktop.Self.LpMultiThread. Init creates both dictionaries, so it must run before any other
 * member. CollectData stores the data and result even when the call fails, so GetNvmResult always
 * reports the latest outcome. Unknown uids are logged through DebugPublish and yield null or
 * Result.Error.
 */
using System.Collections.Generic;

public class NvmCollector : INvmCollector
{
    private Dictionary<string, TelvoMex.SNvmInfo> gadgetNvmData;
    private Dictionary<string, TelvoMex.Result> gadgetNvmResult;
    private readonly int DELTA_TIME = 50;
    public void Init()
    {
        gadgetNvmData = new Dictionary<string, TelvoMex.SNvmInfo>();
        gadgetNvmResult = new Dictionary<string, TelvoMex.Result>();
    }
    public void CollectData(string uid, string master_uid, byte nAddress)
    {
        TelvoMex.SAddress my_sAddress = new TelvoMex.SAddress { sSerial = master_uid, nAddress = nAddress };
        // Starts null, and whatever the call leaves in it is stored, together with the result
        // code.
        TelvoMex.SNvmInfo nvmInfo = null;
        TelvoMex.Result result = CoreDesktop.Self.LpMultiThread.GetNvmInfo(my_sAddress, TelvoMex.NvmType.NVM_INFO, out nvmInfo);
        StoreData(uid, nvmInfo, result);
    }

    /// <summary>
    /// Upserts into both dictionaries under the same key, so they always hold the same set of uids.
    /// </summary>
    private void StoreData(string uid, TelvoMex.SNvmInfo sinfo, TelvoMex.Result r)
    {
        string key = uid;
        if (gadgetNvmData.ContainsKey(key))
            gadgetNvmData[key] = sinfo;
        else gadgetNvmData.Add(key, sinfo);
        if (gadgetNvmResult.ContainsKey(key))
            gadgetNvmResult[key] = r;
        else gadgetNvmResult.Add(key, r);
    }
    public TelvoMex.SNvmInfo GetNvm(string uid)
    {
        if (gadgetNvmData.ContainsKey(uid))
            return gadgetNvmData[uid];
        else CoreDesktop.Self.DebugPublish("Cant find NVM data.", false);
        return null;
    }
    /// <summary>
    /// Error is also what a uid that was never collected returns, so a missing entry looks the same
    /// as a failed read.
    /// </summary>
    public TelvoMex.Result GetNvmResult(string uid) {
        if (gadgetNvmResult.ContainsKey(uid))
            return gadgetNvmResult[uid];
        else CoreDesktop.Self.DebugPublish("Cant find NVM result.", false);
        return TelvoMex.Result.Error;
    }

    /// <summary>
    /// Stores externally supplied info and records it as Success.
    /// </summary>
    internal void SetData(string key, string sSerial, byte nAddress, TelvoMex.SNvmInfo ni)
    {
        StoreData(key, ni, TelvoMex.Result.Success);
    }
}
