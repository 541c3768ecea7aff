/*
 * Polls a cluster of devices on a background thread and applies the results to the UI on Unity's
 * main thread. Init starts a worker that idles until threadMainLoopWorking is set. UpdateDevice
 * sets that flag and starts a coroutine that waits each frame until the worker clears it, then
 * pushes the collected statuses into the distribution panel or the cluster view. In each cycle the
 * worker reads the cluster serials, re-enumerates when the cluster count or a change flag says so,
 * gathers device info, and then stores device statuses keyed by hex serial. The two threads share
 * the CoreDesktop fields and the volatile flags, and isReadyToUpdate keeps a single cycle in
 * flight.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using static PointsCollector;
using static NvmCollector;

//The below namespace must be included to be able to call the Telvomex functions
using TelvoMex;

public class ThreadDesktopUpdater : MonoBehaviour, IDesktopUpdater
{
    /// <summary>
    /// Keyed by the device serial in uppercase hex. The worker clears and refills it each cycle,
    /// and the coroutine reads it only after the worker has signalled that it is done.
    /// </summary>
    Dictionary<string, SDeviceStatus> devStatuses = new Dictionary<string, SDeviceStatus>();
    /// <summary>
    /// Caches device info by hex serial, so a device is queried only once even after
    /// re-enumeration. An entry is added only when the query returns Success.
    /// </summary>
    Dictionary<string, SDeviceInfo> devInfos = new Dictionary<string, SDeviceInfo>();

    /// <summary>
    /// Stays null until Init runs.
    /// </summary>
    private static ThreadDesktopUpdater self;
    public static ThreadDesktopUpdater Self { get { return self; } }

    private CoreDesktop cd;

    private System.Threading.Thread deviceThread;
    private bool isEnumerating;
    public bool IsEnumerating { get { return isEnumerating; } }

    /// <summary>
    /// UpdateDevice sets this on the main thread and the worker clears it when a cycle finishes.
    /// Volatile makes each thread see the other's writes.
    /// </summary>
    private volatile bool threadMainLoopWorking; //shared variable for signaling the main thread 
    private volatile bool cancelFlag;

    public void Init(CoreDesktop _coreDesktop)
    {
        self = this;
        cd = _coreDesktop;
        deviceThread = new System.Threading.Thread(ThreadFunc) { Name = "DeviceThread" };
        cancelFlag = false;
        threadMainLoopWorking = false;
        deviceThread.Start();

    }

    void OnApplicationQuit()
    {
        //siganl the thread to stop its loop
        cancelFlag = true;
        // Join blocks until the worker leaves its loop, which may mean finishing a running cycle,
        // so LpMultiThread is cleared only after the thread stops using it.
        deviceThread.Join();

        if (cd.LpMultiThread != null)
        {
            cd.LpMultiThread.Clear();
        }
    }


    void ThreadFunc()
    {
        Debug.Log("Thread started");
        // Checks the flag again on every pass with no wait in between, so the thread keeps running
        // while idle.
        while (!cancelFlag)
        {
            if (threadMainLoopWorking)
            {
                GetDataMultiThread();
                // Clearing this only after GetDataMultiThread returns is what releases
                // MainLoopController to read the results.
                threadMainLoopWorking = false;
            }
        }
        Debug.Log($"{Thread.CurrentThread.Name} finished");

    }


    void GetDataMultiThread()
    {
        // Sets serials to one empty string, which the code below treats as "nothing connected". It
        // runs before the call, on an exception and on an empty array, so serials[0] always exists
        // at the check below.
        void NullifyString()
        {
            cd.serials = new string[1];
            cd.serials[0] = "";
        }

        NullifyString();
        try {  cd.LpMultiThread.GetClusters(out cd.serials); }
        catch { NullifyString();  }
        if (cd.serials.Length == 0) { NullifyString(); }

        bool isClusterCountChanged = false;
        if (cd.serials[0] != "")
        {
            cd.isConnected = true;
            // For example, with 2 clusters last cycle and 3 serials now, the change flag is set
            // and the count becomes 3.
            if (cd.curConnectedClusters != cd.serials.Length) { isClusterCountChanged = true; }
            cd.curConnectedClusters = cd.serials.Length;
        }
        else
        {
            cd.cntDevices = 0;
            cd.isConnected = false;
            // Resetting the count to 0 makes any later reconnect register as a count change, which
            // triggers enumeration.
            cd.curConnectedClusters = 0;
        }

        // This flag may have been set in an earlier cycle by a device status flag or a failed
        // enumeration. It is consumed here.
        if (cd.IsClusterChanged) { isClusterCountChanged = true; cd.IsClusterChanged = false; }

        if (isClusterCountChanged && cd.isConnected)
        {
            isEnumerating = true;
            isNeedToInitDistrib = true;
            cd.cntDevices = 0;
            // Enumerate adds one entry per serial, even on failure, so the indexes b and i below
            // line up with cd.serials.
            cd.cluster = new List<SDevice[]>();
            foreach (string s in cd.serials)
            {
                Enumerate(s);
            }
            Debug.Log(":::End of enum! cntDevices after enum == " + cd.cntDevices.ToString());
            // Expects at least one device per cluster. With 2 serials and 1 device found in total,
            // 1 < 2, so the next cycle enumerates again.
            if (cd.cntDevices < cd.serials.Length)
            {
                Debug.Log("::: ERROR ENUM MISMATCH! START REENUM");
                cd.IsClusterChanged = true;
            }

            int b = 0;
            foreach (SDevice[] scEl in cd.cluster)
            {
                GetDeviceInfo(b, scEl);
                b++;
            }
            Debug.Log(":::End of getting dev info!");
        }

        // Statuses are read every cycle, not only after enumeration. Clearing first drops entries
        // for devices that are no longer listed.
        if (cd.isConnected && cd.cntDevices > 0)
        {
            devStatuses.Clear();

            int i = 0;
            foreach (SDevice[] scEl in cd.cluster)
            {

                GetDeviceStatus(i, scEl);
                i++;
            }
        }
        isEnumerating = false;


    }


    bool isReadyToUpdate = true;

    public void UpdateDevice()
    {
        if (cd == null) { return; }

        if (!isReadyToUpdate) { return; }
        // Only the main thread touches this flag. It stays false until MainLoopController
        // finishes.
        isReadyToUpdate = false;
        threadMainLoopWorking = true;
        StartCoroutine(MainLoopController());

    }

    private IEnumerator MainLoopController()
    {
        float t_start = Time.realtimeSinceStartup;
        // Yields one frame at a time while the worker runs, so the main thread is not blocked.
        while (threadMainLoopWorking)
        {
            yield return new WaitForEndOfFrame();
        }

        cd.GetComponent<MainMenuDesktop>().DisplayConnectionStatus();


        // Set by the worker when it re-enumerated. The distribution options are re-initialised and
        // progress saved once per enumeration.
        if (isNeedToInitDistrib)
        {
            isNeedToInitDistrib = false;
            cd.GetComponent<OptionsManualDistrib>().Init();
            MainDataStorage.self.SaveGameProgress();
        }

        // Whether the distribution panel is visible decides which component receives the updates.
        // All elements are flagged disconnected before the per-device updates below.
        if (cd.distributionPanel.activeInHierarchy)
        {
            cd.GetComponent<OptionsManualDistrib>().FlagAllDisconnected();
            
        }
        else
        {
            cd.GetComponent<ClusterDesktop>().FlagAllDisconnected();
        }



        if (cd.isConnected && cd.cntDevices > 0)
        {
            int i = 0;
            foreach (SDevice[] scEl in cd.cluster)
            {


                foreach (SDevice el in scEl)
                {
                    // Relies on GetDeviceStatus having added an entry for every device, since both
                    // loops walk the same cd.cluster.
                    SDeviceStatus el_status = devStatuses[el.nSerial.ToString("X")];


                    if (cd.distributionPanel.activeInHierarchy)
                    {
                        cd.GetComponent<OptionsManualDistrib>().UpdateElement(el.nSerial.ToString("X"), cd.serials[i], el.nAddress, el_status);
                    }
                    else
                    {
                        bool isCube = false;
                        string el_serial = el.nSerial.ToString("X");
                        // A type of 1 comes from GetDeviceInfo when bit 0x1000 of the hardware
                        // version is set.
                        if ((CoreDesktop.Self.dictOfType.ContainsKey(el_serial)) && (CoreDesktop.Self.dictOfType[el_serial] == 1))
                        {
                            isCube = true;
                        }

                        cd.GetComponent<ClusterDesktop>().UpdateElement(el.nSerial.ToString("X"), cd.serials[i], el.nAddress, el_status, isCube);
                    }
                }
                i++;
            }
        }

        if (cd.distributionPanel.activeInHierarchy)
        {
            cd.GetComponent<OptionsManualDistrib>().DataCollectedManagingDevices();
        }
        else
        {
            cd.GetComponent<ClusterDesktop>().DataCollectedManagingDevices();
        }

        PrioritizedSender.Self.HandlePrioritizedData();

        float t_end = Time.realtimeSinceStartup;
        var delta_t = t_end - t_start;
        Debug.Log($"Elapsed time = {delta_t}");
        // Set back to true only at the end, so the next UpdateDevice call can start a new cycle.
        isReadyToUpdate = true;

    }


	void GetDeviceStatus(int num, SDevice[] cl)
	{
		//Receive the information from all devices

		foreach (SDevice elDev in cl)
		{
			SAddress addr = new SAddress();
			// num indexes cd.serials in the same order as cd.cluster.
			addr.sSerial = cd.serials[num];
			addr.nAddress = elDev.nAddress;


            cd.LpMultiThread.GetDeviceStatus(addr, out cd.deviceStatus);

            //Handle multiple connect/disconnects situations
            if (cd.deviceStatus.Flags.HasFlag(Flag.ClusterChanged))
            {
                cd.IsClusterChanged = true;
            }



            string itemName = elDev.nSerial.ToString("X");
            // A serial seen twice in one cycle keeps its later status, and the duplicate is
            // logged.
            if (devStatuses.ContainsKey(itemName))
            {
                devStatuses[itemName] = cd.deviceStatus;
                Debug.Log("::: Error! devStatuses.ContainsKey(itemName)");
            }
            else
            {
                devStatuses.Add(itemName, cd.deviceStatus);
            }

            // Points are collected only when the collector reports a changed count and the new
            // count is above zero.
            if (cd.PointsCollectorManager.CheckNewPointsCount(itemName, cd.deviceStatus.uCntPoints))
            {
                if (cd.deviceStatus.uCntPoints > 0) //get only once when 0 -> >0
                {
                    int cnt_points;
                    ushort[,] points;
                    cd.PointsCollectorManager.CollectPointsFromThread(itemName, cd.serials[num],
                                                                    elDev.nAddress, out points, out cnt_points);
                }
            }
            
            
        }

    }

    void GetDeviceInfo(int num, SDevice[] cl)
    {
        foreach (SDevice dev in cl)
        {
            SAddress addr = new SAddress();
            addr.sSerial = cd.serials[num];
            addr.nAddress = dev.nAddress;
            string itemName = dev.nSerial.ToString("X");
            Result res;

            // A cached entry counts as Success, so the mapping updates below still run for it.
            if (devInfos.ContainsKey(itemName))
            {
                res = Result.Success;
                cd.deviceInfo = devInfos[itemName];
            }
            else
            {
                res = cd.LpMultiThread.GetDeviceInfo(addr, out cd.deviceInfo);
                if (res == Result.Success)
                {
                    devInfos.Add(itemName, cd.deviceInfo);
                }
            }

            if (res == Result.Success)
            {
                string MfgSerial = cd.deviceInfo.szMfgSerial;


                // The manufacturer serial mapping is refreshed on every enumeration, including
                // from cached info.
                if (MainDataStorage.self.progress.uidToManufact.ContainsKey(itemName))
                {
                    MainDataStorage.self.progress.uidToManufact[itemName] = MfgSerial;
                }
                else
                {
                    MainDataStorage.self.progress.uidToManufact.Add(itemName, MfgSerial);
                }

                Debug.Log("+++");
                if (cd.dictOfFirmware.ContainsKey(itemName))
                { cd.dictOfFirmware[itemName] = (int)cd.deviceInfo.nRevision; }
                else { cd.dictOfFirmware.Add(itemName, (int)cd.deviceInfo.nRevision); }

                Debug.Log("::Hardware = " + cd.deviceInfo.nHardwareVersion.ToString() + " ::Hardware X = " + cd.deviceInfo.nHardwareVersion.ToString("X"));
                if (MainDataStorage.self.uidToFirmwareGeneration.ContainsKey(itemName))
                { MainDataStorage.self.uidToFirmwareGeneration[itemName] = cd.deviceInfo.nHardwareVersion.ToString("X"); }
                else
                {
                    MainDataStorage.self.uidToFirmwareGeneration.Add(itemName, cd.deviceInfo.nHardwareVersion.ToString("X"));
                }
                // For example, 0x1203 & 0x1000 gives 0x1000, so DevType is 1 and the device is
                // logged as a cube. 0x0203 gives 0, so DevType stays 0.
                int tmp = 0x1000 & cd.deviceInfo.nHardwareVersion;
                Debug.Log("::bIsCube = " + tmp.ToString());

                int DevType = 0;
                if (tmp != 0)
                {
                    Debug.Log("::Found CUBE");
                    DevType = 1;
                }
                else
                {
                    Debug.Log("::Found Device");
                    
                }


                if (cd.dictOfType.ContainsKey(itemName))
                { cd.dictOfType[itemName] = DevType; }
                else { cd.dictOfType.Add(itemName, DevType); }





                Debug.Log("ManufNumber = " + MfgSerial);
                Debug.Log("Firmware = " + ((int)cd.deviceInfo.nRevision).ToString());
                Debug.Log("---");
            }
            else { Debug.Log("Error:: Cant get deviceinfo"); }
            Debug.Log("cd.NvmCollectorManager.CollectData");
            // Runs for every device, whether or not its info was obtained.
            cd.NvmCollectorManager.CollectData(itemName, cd.serials[num], dev.nAddress);
        }
    }


    void Enumerate(string serial)
    {
        SAddress addr = new SAddress();
        addr.sSerial = serial;
        addr.nAddress = 0;
        Result res = cd.LpMultiThread.Enumerate(addr, out cd.devices, out int cnt);

        if (res == Result.Success)
        {
            // cnt is added to a total that covers all serials in this enumeration.
            cd.cntDevices += cnt;
            cd.cluster.Add(cd.devices);
        }
        else
        {
            Debug.Log(ErrorLogger.GetTimestamp());

            switch (res)
            {
                case (Result.Error):
                    Debug.Log("::::ENUMERATOR ERROR");
                    break;
                case (Result.ClusterChanged):
                    Debug.Log("::::ENUMERATOR CLUSTER CHANGED");
                    break;
                case (Result.DeviceError):
                    Debug.Log("::::ENUMERATOR DEVICE ERROR");
                    break;
                case (Result.TransactError):
                    Debug.Log("::::ENUMERATOR TRANSACT ERROR");
                    break;
                case (Result.Disconnect):
                    Debug.Log("::::ENUMERATOR DISCONNECT");
                    break;
                default:
                    Debug.Log("::::ENUMERATOR DEFAULT ERROR");
                    break;
            }

            // Any failure makes the next cycle enumerate again.
            cd.IsClusterChanged = true;
            // Without this empty entry the later indexes into cd.serials would shift.
            cd.cluster.Add(new SDevice[0]); // an empty entry keeps cd.cluster in step with cd.serials

        }
    }


    /// <summary>
    /// The worker sets this and the coroutine reads and clears it after the worker has finished its
    /// cycle.
    /// </summary>
    bool isNeedToInitDistrib;


    public void StartAutoUpdate()
    {
        StartCoroutine(AutoUpdateCoroutine());
    }


    /// <summary>
    /// Calls UpdateDevice every 0.3 s of real time, so Time.timeScale has no effect. A tick that
    /// arrives while a cycle is still running returns at the isReadyToUpdate check, so slow cycles
    /// skip ticks instead of queueing them.
    /// </summary>
    IEnumerator AutoUpdateCoroutine()
    {
        
        while (true)
        {
            UpdateDevice();
            yield return new WaitForSecondsRealtime(0.3f);
        }
    }

}
