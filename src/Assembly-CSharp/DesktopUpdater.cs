/*
 * Polls the connected clusters through cd.LpMultiThread. It enumerates the devices again when the
 * cluster count changes or a change flag is set. It then reads info and status for each device and
 * feeds the results to whichever view is active, the manual distribution panel or the cluster
 * desktop. Init must run before UpdateDevice, and isReadyToUpdate lets only one pass run at a
 * time. All state is shared through fields on cd, and cd.cluster is built in the same order as
 * cd.serials, so an index num maps each device array back to its serial.
 */
using System.Collections;
using System.Collections.Generic;
using System;

public class DesktopUpdater : UnityEngine.MonoBehaviour, IDesktopUpdater {
    private static DesktopUpdater self;
    private CoreDesktop cd;
    /// <summary>
    /// Starts true, is cleared when a pass begins and is set again at the end of GlobalCoroutine,
    /// so UpdateDevice calls made during a pass are dropped rather than queued.
    /// </summary>
    private bool isReadyToUpdate = true;

    public void Init(CoreDesktop _coreDesktop)
    {
        self = this;
        cd = _coreDesktop;
    }
    public void StartAutoUpdate()
    {
    }
    /// <summary>
    /// Unity calls this on exit; the null check avoids clearing a multithread object that was never
    /// created.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (cd.LpMultiThread != null)
        {
            cd.LpMultiThread.Clear();
        }
    }
    /// <summary>
    /// Returns without work until Init has supplied cd, or while a previous pass is still running.
    /// </summary>
    public void UpdateDevice() {
        if (cd == null) {
            return;
        }
        if (!isReadyToUpdate) {
            return;
        }
        isReadyToUpdate = false;
        StartCoroutine(GlobalCoroutine());
    }
    
    /// <summary>
    /// Every step runs before the single yield, so the whole pass completes inside the
    /// StartCoroutine call that begins it.
    /// </summary>
    IEnumerator GlobalCoroutine() {
        float startTime = UnityEngine.Time.realtimeSinceStartup;
        UnityEngine.Debug.Log("start working IEnumerator GlobalCoroutine()");
        // Resets cd.serials before GetClusters overwrites it through its out parameter.
        NullifyString();
        // Получаем подключенные кластеры
        cd.LpMultiThread.GetClusters(out cd.serials);
        // An empty result becomes a single empty string, so the cd.serials[0] check below stays in
        // range and takes the disconnected branch.
        if (cd.serials.Length == 0)
            NullifyString();
        bool needToEnum = false;
        // A first serial of "" means nothing is connected. For example, if 2 serials come back
        // where 1 was seen before, needToEnum becomes true and curConnectedClusters becomes 2.
        if (cd.serials[0] != "")
        {
            cd.isConnected = true;
            if (cd.curConnectedClusters != cd.serials.Length)
            {
                needToEnum = true;
            }
            cd.curConnectedClusters = cd.serials.Length;
        }
        else
        {
            cd.cntDevices = 0;
            cd.isConnected = false;
            cd.curConnectedClusters = 0;
        }
        cd.GetComponent<MainMenuDesktop>().DisplayConnectionStatus();
        // The flag may have been set by Enumerate or GetDeviceStatus in an earlier pass; it is
        // consumed here, so it forces exactly one re-enumeration.
        if (cd.IsClusterChanged)
        {
            needToEnum = true;
            cd.IsClusterChanged = false;
        }
        //Перечисление
        if (needToEnum && cd.isConnected)
        {
            //Очистка 
            cd.cntDevices = 0;
            //Перечисляем каждый кластер
            UnityEngine.Debug.Log("Enumerating " + cd.serials.Length + " clusters");
            // The cluster list is rebuilt from scratch, one entry per serial, because Enumerate
            // adds an entry even on failure.
            cd.cluster = new List<TelvoMex.SDevice[]>();
            foreach (string serial in cd.serials)
                Enumerate(serial);
            UnityEngine.Debug.Log(":::End of enum!");
            UnityEngine.Debug.Log("cntDevices after enum == " + cd.cntDevices);
            // With 2 clusters but only 1 device found, the flag is set so the next pass enumerates
            // again.
            if (cd.cntDevices < cd.serials.Length)
            {
                UnityEngine.Debug.Log("::: ERROR ENUM MISMATCH! START REENUM");
                cd.IsClusterChanged = true;
            }
            if (!cd.isBluetooth)
                cd.GetComponent<OptionsManualDistrib>().Init();
            int num = 0;
            foreach (TelvoMex.SDevice[] d in cd.cluster)
            {
                GetDeviceInfo(num, d);
                num++;
            }
            // Persists the uidToManufact entries that GetDeviceInfo just updated.
            MainDataStorage.self.SaveGameProgress();
        }
        // The active view gets FlagAllDisconnected before the status loop and
        // DataCollectedManagingDevices after it, with UpdateElement calls for each device in
        // between.
        if (cd.distributionPanel.activeInHierarchy)
            cd.GetComponent<OptionsManualDistrib>().FlagAllDisconnected();
        else
            cd.GetComponent<ClusterDesktop>().FlagAllDisconnected();

        // Without re-enumeration, cd.cluster keeps the arrays from the last enumeration, so the
        // status loop reuses them on later passes.
        if (cd.isConnected && cd.cntDevices > 0)
        {
            int num = 0;
            foreach (TelvoMex.SDevice[] d in cd.cluster)
            {
                GetDeviceStatus(num, d);
                num++;
            }
        }
        if (cd.distributionPanel.activeInHierarchy)
            cd.GetComponent<OptionsManualDistrib>().DataCollectedManagingDevices();
        else
            cd.GetComponent<ClusterDesktop>().DataCollectedManagingDevices();
        // Re-armed before the yield, so the next UpdateDevice call can start a new pass.
        isReadyToUpdate = true;
        float endTime = UnityEngine.Time.realtimeSinceStartup - startTime;
        UnityEngine.Debug.Log(string.Format("Elapsed time = {0}", endTime));
        yield return null;
    }

    /// <summary>
    /// For each device in cluster num, this reads the status into the shared cd.deviceStatus and
    /// forwards it to the active view. The key is nSerial in uppercase hex, so 255 becomes "FF".
    /// </summary>
    private void GetDeviceStatus(int num, TelvoMex.SDevice[] cl)
    {
        foreach (TelvoMex.SDevice d in cl)
        {
            string key = d.nSerial.ToString("X");
            TelvoMex.SAddress t = new TelvoMex.SAddress { sSerial = cd.serials[num], nAddress = d.nAddress };
            TelvoMex.Result result = cd.LpMultiThread.GetDeviceStatus(t, out cd.deviceStatus);
            //Если кластер сменился
            if (cd.deviceStatus.Flags.HasFlag(TelvoMex.Flag.ClusterChanged))
            {
                cd.IsClusterChanged = true;
            }
            //Если количество точек изменилось, то собираем их
            cd.curPointsCount = cd.deviceStatus.uCntPoints;
            // Points are collected only when CheckNewPointsCount reports a change and the count is
            // above zero; the poi and cp outputs are not used here.
            if (cd.PointsCollectorManager.CheckNewPointsCount(key, cd.deviceStatus.uCntPoints))
            {
                if (cd.deviceStatus.uCntPoints > 0)
                {
                    int cp;
                    ushort[,] poi;
                    cd.PointsCollectorManager.CollectPointsFromThread(key, cd.serials[num], d.nAddress, out poi, out cp);
                }
            }
            if (cd.distributionPanel.activeInHierarchy)
                cd.GetComponent<OptionsManualDistrib>().UpdateElement(d.nSerial.ToString("X"), cd.serials[num], d.nAddress, cd.deviceStatus);
            else
            {
                bool isCube = false;
                // The cube flag comes from dictOfType, which GetDeviceInfo fills; a device missing
                // from it is treated as not a cube.
                if (CoreDesktop.Self.dictOfType.ContainsKey(key) && CoreDesktop.Self.dictOfType[key] == 1)
                    isCube = true;
                cd.GetComponent<ClusterDesktop>().UpdateElement(d.nSerial.ToString("X"), cd.serials[num], d.nAddress, cd.deviceStatus, isCube);
            }
        }
    }
    
    /// <summary>
    /// For each device in cluster num, this reads the device info and upserts the manufacturer
    /// serial, firmware revision, hardware generation and type, all keyed by the hex serial.
    /// </summary>
    private void GetDeviceInfo(int num, TelvoMex.SDevice[] cl)
    {
        foreach (TelvoMex.SDevice d in cl)
        {
            string key = d.nSerial.ToString("X");
            TelvoMex.SAddress t = new TelvoMex.SAddress { sSerial = cd.serials[num], nAddress = d.nAddress };
            TelvoMex.Result result = cd.LpMultiThread.GetDeviceInfo(t, out cd.deviceInfo);
            if (result == TelvoMex.Result.Success)
            {
                string manufNumber = cd.deviceInfo.szMfgSerial;
                if (MainDataStorage.self.progress.uidToManufact.ContainsKey(key))
                    MainDataStorage.self.progress.uidToManufact[key] = manufNumber;
                else
                    MainDataStorage.self.progress.uidToManufact.Add(key, manufNumber);
                UnityEngine.Debug.Log("+++");
                if (cd.dictOfFirmware.ContainsKey(key)){
                    cd.dictOfFirmware[key] = (int)cd.deviceInfo.nRevision;
                } 
                else
                    cd.dictOfFirmware.Add(key, (int)cd.deviceInfo.nRevision);
                UnityEngine.Debug.Log("::Hardware = " + cd.deviceInfo.nHardwareVersion + " ::Hardware X = " + (cd.deviceInfo.nHardwareVersion).ToString("X"));
                if (MainDataStorage.self.uidToFirmwareGeneration.ContainsKey(key))
                    MainDataStorage.self.uidToFirmwareGeneration[key] = (cd.deviceInfo.nHardwareVersion).ToString("X");
                else
                    MainDataStorage.self.uidToFirmwareGeneration.Add(key, (cd.deviceInfo.nHardwareVersion).ToString("X"));
                // Bit 0x1000 of the hardware version selects the cube type. For example, 0x1203 &
                // 0x1000 is non-zero, giving 1, while 0x0203 gives 0.
                int isCube = cd.deviceInfo.nHardwareVersion & 0x1000;
                UnityEngine.Debug.Log("::bIsCube = " + isCube);
                int isCubeInt = 0;
                if (isCube != 0)
                {
                    UnityEngine.Debug.Log("::Found CUBE");
                    isCubeInt = 1;
                } else
                    UnityEngine.Debug.Log("::Found Device");
                if (cd.dictOfType.ContainsKey(key))
                    cd.dictOfType[key] = isCubeInt;
                else
                    cd.dictOfType.Add(key, isCubeInt);
                UnityEngine.Debug.Log("ManufNumber = " + manufNumber);
                UnityEngine.Debug.Log("Firmware = " + (cd.deviceInfo.nRevision).ToString());
                UnityEngine.Debug.Log("---");
            }
            else
            {
                UnityEngine.Debug.Log("Error:: Cant get deviceinfo");
            }

            UnityEngine.Debug.Log("cd.NvmCollectorManager.CollectData");
            // Runs whether or not GetDeviceInfo succeeded.
            cd.NvmCollectorManager.CollectData(key, cd.serials[num], d.nAddress);
        }
    }

    /// <summary>
    /// Queries cluster address 0 for its device list. On success it adds the count and the array.
    /// Any failure sets IsClusterChanged, whatever the result code, so the next pass retries.
    /// </summary>
    private void Enumerate(string serial)
    {
        TelvoMex.SAddress sAddress = new TelvoMex.SAddress { sSerial = serial, nAddress = 0 };
        int cntDevice;
        TelvoMex.Result result = cd.LpMultiThread.Enumerate(sAddress, out cd.devices, out cntDevice);
        if (result == TelvoMex.Result.Success)
        {
            cd.cntDevices += cntDevice;
            cd.cluster.Add(cd.devices);
        } else
        {
            UnityEngine.Debug.Log(ErrorLogger.GetTimestamp());
            if (result == TelvoMex.Result.Error)
                UnityEngine.Debug.Log("::::ENUMERATOR ERROR");
            else if (result == TelvoMex.Result.ClusterChanged)
            {
                cd.IsClusterChanged = true;
                UnityEngine.Debug.Log("::::ENUMERATOR CLUSTER CHANGED");
            } else if (result == TelvoMex.Result.DeviceError)
                UnityEngine.Debug.Log("::::ENUMERATOR DEVICE ERROR");
            else if (result == TelvoMex.Result.TransactError)
                UnityEngine.Debug.Log("::::ENUMERATOR TRANSACT ERROR");
            else if (result == TelvoMex.Result.Disconnect)
                UnityEngine.Debug.Log("::::ENUMERATOR DISCONNECT");
            else
                UnityEngine.Debug.Log("::::ENUMERATOR DEFAULT ERROR");
            cd.IsClusterChanged = true;
            cd.cluster.Add(new TelvoMex.SDevice[0]); // an empty entry keeps cd.cluster in step with cd.serials
        }
    }

    /// <summary>
    /// Leaves exactly one empty serial, the marker that GlobalCoroutine treats as no connection.
    /// </summary>
    void NullifyString()
    {
        cd.serials = new string[1];
        cd.serials[0] = "";
    }
    
}
