/*
 * Caches, per uid, the latest point array read from CoreDesktop.Self.LpMultiThread, and the last
 * point count reported for each item name. Init must run first, because both dictionaries start
 * out null. Both Collect methods read points from the device and overwrite the array stored for
 * that uid. CheckNewPointsCount tracks changes in counts. The two getters return cached values, or
 * an empty default after publishing a debug message when nothing has been stored.
 */
using System.Collections.Generic;

public class PointsCollector : IPointsCollector {
    private Dictionary<string, ushort> gadgetToCount;
    private Dictionary<string, ushort[,]> gadgetToPoints;
    
    public void Init()
    {
        ResetDictionaries();
    }

    private void ResetDictionaries()
    {
        gadgetToCount = new Dictionary<string, ushort>();
        gadgetToPoints = new Dictionary<string, ushort[,]>();
    }

    public void CollectPointsArt(string _uid, TelvoMex.SAddress adr, int cntPoints) {
        ushort[,] fiPoints;
        int realCnt;
        CoreDesktop.Self.LpMultiThread.GetPoints(adr, 0, 0, cntPoints, out fiPoints, out realCnt);
        StoreData(_uid, fiPoints);
    }

    public void CollectPointsFromThread(string _uid, string _sSerial, byte _nAddress, out ushort[,] points, out int cntPoints)
    {
        CoreDesktop c = CoreDesktop.Self;
        // Resets the device's point counter with zeros before reading, then requests up to 65535
        // points, the largest ushort value; the same serial and address are used for both calls.
        c.LpMultiThread.SetPointCounter(new TelvoMex.SAddress { sSerial = _sSerial, nAddress = _nAddress }, 0, 0);
        c.LpMultiThread.GetPoints(new TelvoMex.SAddress { sSerial = _sSerial, nAddress = _nAddress }, 0, 0, 65535, out points, out cntPoints);
        StoreData(_uid, points);
    }
    private void StoreData(string uid, ushort[,] points)
    {
        string key = uid;
        if (gadgetToPoints.ContainsKey(key))
            gadgetToPoints[key] = points;
        else gadgetToPoints.Add(key, points);
    }
    /// <summary>
    /// Returns true the first time an itemName is seen and whenever its count changes, storing the
    /// new count; for example, stored 10 then 10 gives false, then 12 gives true and stores 12.
    /// </summary>
    public bool CheckNewPointsCount(string itemName, ushort uCntPoints)
    {
        if (gadgetToCount.ContainsKey(itemName))
        {
            if (gadgetToCount[itemName] != uCntPoints)
            {
                gadgetToCount[itemName] = uCntPoints;
                return true;
            }
            else
                return false;
        }
        else
            gadgetToCount.Add(itemName, uCntPoints);
        return true;
    }
    public ushort[,] GetGadgetPoints(string uid)
    {
        if (gadgetToPoints.ContainsKey(uid))
            return gadgetToPoints[uid];
        else CoreDesktop.Self.DebugPublish("Cant find any points at all! Didn't receive them." , false);
        return new ushort[0,0];
    }
    public ushort GetNumPoints(string uid) {
        if (gadgetToCount.ContainsKey(uid))
            return gadgetToCount[uid];
        else CoreDesktop.Self.DebugPublish("Cant find any cntPoints at all! Didn't receive them.", false);
        // new ushort() is 0, so an unknown uid reads as zero points.
        return new ushort();
    }
}
