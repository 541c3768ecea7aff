/*
 * Caches warning reason codes per element uid. GetData returns the cached code. On a miss, it
 * queues a GetWarningBT command on PrioritizedSender and returns -1. When that command is handled,
 * CollectData asks the device through Confirm with GetReason and stores the reason under the
 * element uid. Init must run first.
 */
using System.Collections.Generic;

public class WarningReasonCollector : IWarningReasonCollector
{
    private Dictionary<string, short> storedWarnings;
    private Dictionary<string, float> warningTime;
    private const float MAX_DELTATIME = 5f;
    internal void Init()
    {
        storedWarnings = new Dictionary<string, short>();
        warningTime = new Dictionary<string, float>();
    }
    public void CollectData(string uid, string master_uid, byte nAddress)
    {
        short reason;
        CoreDesktop.Self.LpMultiThread.Confirm(
            new TelvoMex.SAddress { sSerial = master_uid, nAddress = nAddress }, 
            TelvoMex.ConfirmType.GetReason,
            out reason);
        StoreData(uid, reason);
    }
    private void StoreData(string uid, short reason)
    {
        string key = uid;
        if (storedWarnings.ContainsKey(key))
            storedWarnings[key] = reason;
        else storedWarnings.Add(key, reason);
    }
    /// <summary>
    /// -1 means no reason is cached yet; each miss queues another request, so a caller can check
    /// again after the sender has handled the queue.
    /// </summary>
    public short GetData(string uid, string master_uid, byte nAddress)
    {
        if (storedWarnings.ContainsKey(uid))
        {
            return storedWarnings[uid];
        } else
        {
            PrioritizedSender.Self.Add(
                new SendingQueueData { uid = master_uid, nAddress = nAddress, element_uid = uid, command = SendingQueueData.SendingCommand.GetWarningBT });
            CoreDesktop.Self.DebugPublish("WarningReasonCollector::: Cant find warning data.", false);
            return -1;
        }
    }
    /// <summary>
    /// Stores realtimeSinceStartup, in seconds, for the uid, overwriting any earlier time.
    /// </summary>
    private void StoreTime(string uid)
    {
        if (warningTime.ContainsKey(uid))
            warningTime[uid] = UnityEngine.Time.realtimeSinceStartup;
        else warningTime.Add(uid, UnityEngine.Time.realtimeSinceStartup);
    }
}
