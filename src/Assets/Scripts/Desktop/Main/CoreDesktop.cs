/*
 * Runs a diagnostic device session from one scene component. At start-up it picks a Bluetooth or a
 * wired transport, then polls the connected devices on a timer and turns user actions such as
 * start, stop, reset or read into queued device commands. In Bluetooth mode the commands go into
 * queueList, which QueueMobileManager drains, and each reply comes back through a Result...BT
 * callback that updates shared fields such as deviceStatus, cluster, dictOfFirmware and the
 * affected GadgetElement. In wired mode the commands go to a prioritized sender, and polling is
 * handed to an IDesktopUpdater. Test data that changes is written into MainDataStorage and saved,
 * and helper methods tween the screens in and out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text;
using TelvoMex;
using UnityEngine;
using UnityEngine.SceneManagement;
using FilterMode = UnityEngine.FilterMode;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;
using Math = System.Math;
using Object = System.Object;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Scene component reached through the static Self property once Init has succeeded. Other
/// components reach it there to queue device commands and read connection state.
/// </summary>
public class CoreDesktop : MonoBehaviour
{
    public bool isDebug;
    public bool isMobile;

    [SerializeField] internal LinkShareController linkShareController;
    [SerializeField] internal CurrentStateManager stateManager;
    [SerializeField] internal GameObject loggerObject;

    public Animator animConnection;
    [SerializeField] private GameObject bottomDetails;

    public GameObject zeroScreen;
    public GameObject zeroScreen_info;
    public GameObject zeroScreen_no_info;
    
    public UIToggle showAtStartToggle;

    public GameObject newProfileScreen;
    public GameObject mainMenuScreen;
    public GameObject connectionScreen;
    public GameObject optionsScreen;
    public GameObject detailsScreen;
    public GameObject loginScreen;
    public GameObject corporateLogin;

    [Space]
    private static CoreDesktop _self;
    
    /// <summary>
    /// True while UpdateDeviceBT sees at least one cluster serial. It gates status polling and the
    /// missed-status watchdog.
    /// </summary>
    internal bool isConnected;
    /// <summary>
    /// Number of clusters seen on the previous poll. A change in this count triggers a
    /// re-enumeration of the devices.
    /// </summary>
    internal int curConnectedClusters;
    /// <summary>
    /// Duration in seconds for every screen tween started here. It is also the delay before
    /// HideMainMenu is invoked after a screen is shown.
    /// </summary>
    private readonly float tweenTime = .15f;
    
    public GameObject blackScreen;
    
    public static CoreDesktop Self
    {
        get { return _self; }
    }
    public CoreMobile lpad;  

    /// <summary>
    /// Devices from the last successful enumeration. Outside options debug mode this array holds
    /// only the first reported device.
    /// </summary>
    internal SDevice[] devices;
    internal int cntDevices;
    internal bool isBluetooth;
    public UILabel debugText;
    internal SDeviceInfo deviceInfo;
    /// <summary>
    /// Counts coroutine ticks since the last successful status reply while connected. Reaching 31
    /// forces a disconnect.
    /// </summary>
    private int missedStatusCounter;
    internal SDeviceStatus deviceStatus;
    internal int curPointsCount;
    private int updateCounter;
    public UILabel debugPoints;
    /// <summary>
    /// Set when a status reply carries the ClusterChanged flag. UpdateDeviceBT consumes it on its
    /// next pass to re-enumerate.
    /// </summary>
    private bool isClusterChanged;

    public bool IsClusterChanged
    {
        get { return isClusterChanged; }
        set { isClusterChanged = value; }
    }

    public Samples samples;
    public GameObject distributionPanel;
    public Camera interface_camera;
    /// <summary>
    /// Pending Bluetooth commands. Methods append to it and then call QueueManager.CheckQueue to
    /// send them, and UpdateDeviceBT skips polling while it is not empty.
    /// </summary>
    public List<SendingQueueData> queueList;
    public TransacterBluetooth transBlue;
    private List<SDevice> queuedDevices;
    /// <summary>
    /// Test remembered by ClickedExternalStartTest. The start reply uses it when the element has no
    /// current test.
    /// </summary>
    private CompletedTests startedTest;
    /// <summary>
    /// Element whose start command is in flight. It is cleared once the start reply is handled.
    /// </summary>
    private GadgetElement startedTestElement;
    /// <summary>
    /// Position in cluster[0] of the device whose status was requested last. It walks from 0 up to
    /// the array length during one polling round.
    /// </summary>
    internal int deviceIndex;
    /// <summary>
    /// Hex serial of the device whose status is awaited. A reply is discarded unless the device at
    /// deviceIndex still has this serial.
    /// </summary>
    internal string curDeviceGettingStatusUID;
    /// <summary>
    /// Element that receives point replies. GetPointsBT sets it, so only one element's point
    /// collection can be in flight at a time.
    /// </summary>
    private GadgetElement gElementToUpdatePoints;
    internal int isFreeCounter;
    private bool isPendingReady;
    private bool isPendingResetErrors;
    /// <summary>
    /// Stays true from a stop request until a stop confirmation arrives. While it is true,
    /// CheckStop resends the stop to pendingStopAddress.
    /// </summary>
    private bool isPendingStop;
    private byte pendingStopAddress;
    /// <summary>
    /// Stays true from EnumerateBT until an enumeration succeeds. While it is true,
    /// CheckEnumeration requeues the request every 0.6 seconds.
    /// </summary>
    private bool isEnumerating;
    /// <summary>
    /// Cluster serials from the last poll. NullifyString keeps this array at least one element long
    /// so that index 0 can always be read.
    /// </summary>
    internal string[] serials = new string[0];
    /// <summary>
    /// One device array per successful enumeration. UpdateDeviceBT resets it before re-enumerating,
    /// and status polling reads only the first entry.
    /// </summary>
    internal List<SDevice[]> cluster = new List<SDevice[]>();

    private IDesktopUpdater desktopUpdater;

    private IPrioritizedSender prioritizedSender;

    private PointsCollector pointsCollector;
    public PointsCollector PointsCollectorManager
    {
        get { return pointsCollector; }
    }
    private NvmCollector nvmCollector;
    public NvmCollector NvmCollectorManager
    {
        get { return nvmCollector; }
    }
    private WarningReasonCollector warningReasonCollector;
    public WarningReasonCollector WarningReasonManager
    {
        get { return warningReasonCollector; }
    }
    private CoreMobileUpdater mobileUpdater;
    private QueueMobileManager queueManager;
    public QueueMobileManager QueueManager
    {
        get { return queueManager; }
    }
    private TelvoMexMultiThread lpMultiThread;
    public TelvoMexMultiThread LpMultiThread
    {
        get { return lpMultiThread; }
    }
    
    private IntroController introCon;
    public IntroController IntroCon
    {
        get { return introCon; }
    }

    public bool isSingleMobile;
    public GameObject finger;
    public GameObject whatNextPanel;
    internal bool isLogged;
    public GameObject redLight;
    /// <summary>
    /// Only read here through IsRelaunch. Nothing in this class assigns it.
    /// </summary>
    private static bool isRelaunch;
    public static bool IsRelaunch
    {
        get { return isRelaunch; }
    }

    internal static bool canConnect;
    
    /// <summary>
    /// Hex serial of the device at address 0 from the last enumeration. It is passed with every
    /// status update so elements can be grouped under their master.
    /// </summary>
    private string masterName = "unnamedMaster";

    /// <summary>
    /// Starts the JSON download, when a downloader is assigned, before the rest of the setup runs.
    /// GetShortCodes later reads that downloaded data.
    /// </summary>
    public void Start()
    {
        if (jsonDownloader != null)
        {
            jsonDownloader.DownloadData();
        }
        Init();
    }

    public void DebugGetPoints()
    {
        
    }

    /// <summary>
    /// Delay in seconds before an unconfirmed stop command is sent again.
    /// </summary>
    private float timeToCheck = 2f;
    /// <summary>
    /// Firmware revision per device hex serial, filled from device-info replies. GetPointsBT uses
    /// it to decide whether the last point is requested.
    /// </summary>
    internal Dictionary<string, int> dictOfFirmware = new Dictionary<string, int>();
    public GameObject introElement1;
    public GameObject introElement2;
    /// <summary>
    /// Element that the next read-from-device reply applies to. ResultReadFromDeviceBT retries on
    /// it after a failure.
    /// </summary>
    internal GadgetElement currentElemToRead;
    /// <summary>
    /// With showFlag the message gets a timestamp and a marker prefix. Without it the message is
    /// logged unchanged.
    /// </summary>
    public void DebugPublish(string s, bool showFlag = true)
    {
        if (showFlag)
        {
            Debug.Log(ErrorLogger.GetTimestamp() + " ::REDLIGHT:: " + s);
        }
        else
        {
            Debug.Log(s);
        }
    }

    internal void DisplayLog(string v)
    {
        Debug.Log(v);
    }

    public void DbgClickedGetStat()
    {
        GetDeviceStatusBT();
    }

    public void DbgClickedGetInfo()
    {
        GetDeviceInfoBT();
    }

    public void DbgClickedSetAssay()
    {
        SetAssayStatus();
    }

    /// <summary>
    /// Sets up both transport modes and their helpers. The steps before the MainDataStorage check
    /// run again on every 0.1-second retry, so IntroController is recreated and FirstSetup is
    /// called again each time. Only after storage exists does the component register itself as
    /// Self.
    /// </summary>
    public void Init()
    {
        Application.runInBackground = true;
        if (isDebug)
        {
            isDebug = false;
        }

        // This call comes before isBluetooth is assigned, and SetUpdateTimer only changes the
        // period in Bluetooth mode. On a fresh component the Bluetooth period therefore stays at
        // its initial 3 seconds until an enumeration sets it.
        SetUpdateTimer(1f);
        isSingleMobile = true;
        introCon = new IntroController();
        introCon.FirstSetup(this);

        if (bottomDetails != null)
            bottomDetails.SetActive(false);
        
        if (MainDataStorage.self == null)
        {
            // Init is invoked by name, so renaming the method breaks this retry.
            Invoke("Init", .1f);
            return;
        }

        _self = this;

        if (linkShareController != null)
        {
            linkShareController.Init();
        }
        else
        {
            Debug.Log("ERROR! Cant find linkShareController component");
        }


        introCon.ManageIntro();

        queueList = new List<SendingQueueData>();

        samples = Samples.Instance;
        IsClusterChanged = false;
        updateCounter = 0;
        isConnected = false;
        this.GetComponent<SelectedDeviceDesktop>().Init();

        this.GetComponent<MultiChartsDesktop>().Init();
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        cntDevices = 0;
        isBluetooth = false;

        // Having no Bluetooth transacter assigned selects wired mode. That mode uses an HID
        // transacter, the prioritized sender, the collectors, and a one-second UpdateDevice
        // repeat.
        if (transBlue == null)
        {

            Debug.Log(" lpMultiThread = new TelvoMexMultiThread");
            lpMultiThread = new TelvoMexMultiThread {Transacter = new TransacterHidapi()};
            desktopUpdater = GetComponentInChildren<IDesktopUpdater>();
            desktopUpdater.Init(this);
            prioritizedSender = new PrioritizedSender();
            prioritizedSender.Init();
            pointsCollector = new PointsCollector();
            PointsCollectorManager.Init();
            nvmCollector = new NvmCollector();
            NvmCollectorManager.Init();
            warningReasonCollector = new WarningReasonCollector();
            WarningReasonManager.Init();

            // Wired polling runs every second from here. UpdateDevice itself returns early until
            // isLogged is true.
            InvokeRepeating("UpdateDevice", 1f, 1f);


            Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, Screen.fullScreen);

            if (MainDataStorage.self.basicParamsData.antiAliasing)
            {
                QualitySettings.antiAliasing = MainDataStorage.self.ANTIALIASING;
            }
            else
            {
                QualitySettings.antiAliasing=0;
            }
        }
        else
        {
            // Bluetooth mode: the mobile helper uses the Bluetooth transacter. Polling starts only
            // later, through StartUpdateBT.
            isBluetooth = true;
            lpad.Transacter = transBlue;
            this.GetComponent<MainMenuDesktop>().newBattery.SetActive(false);
            stateManager.Init();

            zeroScreen_no_info.SetActive(true);
            zeroScreen_info.SetActive(false);
        }

        this.GetComponent<ClusterDesktop>().Init();
        Debug.Log("QualitySettings.antiAliasing = " + QualitySettings.antiAliasing);

        mobileUpdater = new CoreMobileUpdater();
        queueManager = new QueueMobileManager();
        // Created in both modes. The Bluetooth command methods depend on QueueManager through
        // CheckQueue.
        queueManager.Init(this, lpad);

        if (transBlue != null)
        {
            transBlue.FirstInit();
        }

        introCon.HandleAutoUpdater();
    }

    private bool updateDeviceBTStarted;

    /// <summary>
    /// The flag makes sure that only one polling coroutine is started, however many times this is
    /// called.
    /// </summary>
    public void StartUpdateBT()
    {
        if (updateDeviceBTStarted)
            return;
        updateDeviceBTStarted = true;
        StartCoroutine(UpdateDeviceBTCoroutine());
    }

    public void ShowCorporateLogin()
    {
        if (corporateLogin != null)
        {
            corporateLogin.SetActive(true);
        }
    }

    /// <summary>
    /// Clears canConnect before moving on to the first screen through the intro controller.
    /// </summary>
    internal void CorporateLoginDone()
    {
        corporateLogin.SetActive(false);
        canConnect = false;
        ClickedFirstScreen();
    }


    /// <summary>
    /// In wired mode, Ctrl+1 restores the system display resolution and Ctrl+2 switches to
    /// 1920x1080 in a window. In Bluetooth mode, Backspace opens the new-test screen only when
    /// isDebug is set.
    /// </summary>
    public void Update()
    {
        if (!isBluetooth)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1) && Input.GetKey(KeyCode.LeftControl))
            {
                Debug.Log("Set current resolution");
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, Screen.fullScreen);
            }

            if (Input.GetKeyDown(KeyCode.Alpha2) && Input.GetKey(KeyCode.LeftControl))
            {
                Debug.Log("Set default resolution");
                Screen.SetResolution(1920, 1080, false);
            }
        }
        else
        {
            if (isDebug && Input.GetKeyDown(KeyCode.Backspace))
            {
                ShowNewTest();
            }
        }
    }

    /// <summary>
    /// Only the Bluetooth coroutine period changes. In wired mode the call only logs, because the
    /// one-second InvokeRepeating is fixed.
    /// </summary>
    internal void SetUpdateTimer(float time)
    {
        if (isBluetooth)
        {
            currentUpdateTime = time;
        }
            
        Debug.Log("::: ::: ::: ::: ::: ::: ::: ::: ::: :::");
        Debug.Log("::: new update time = " + time);
        Debug.Log("::: ::: ::: ::: ::: ::: ::: ::: ::: :::");
    }


    /// <summary>
    /// Wired-mode tick. It does nothing until a user is logged in, and then delegates device
    /// polling to the child updater.
    /// </summary>
    internal void UpdateDevice()
    {
        if (!isLogged)
        {
            return;
        }
       
        Debug.Log(string.Format("::: ping ::: {0}", Time.realtimeSinceStartup));
        if (desktopUpdater != null)
        {
            desktopUpdater.UpdateDevice();
        }
    }

    /// <summary>
    /// Bluetooth polling loop. It waits one second, then runs UpdateDeviceBT every
    /// currentUpdateTime seconds. The watchdog counter rises on each connected tick and is reset by
    /// a successful status reply. At a 1-second period, about 31 seconds without a reply
    /// disconnects the device and deselects it.
    /// </summary>
    IEnumerator UpdateDeviceBTCoroutine()
    {
        yield return new WaitForSeconds(1);
        while (true)
        {
            UpdateDeviceBT();
            if (isConnected)
            {
                missedStatusCounter++;
                if (missedStatusCounter > 30)
                {
                    Debug.Log("missedStatusCounter > 30! Cancelling connection!");
                    missedStatusCounter = 0;
                    GetComponent<MainMenuDesktop>().ClickedDisconnect();
                    MobileScrollHelper.self.MobileClickedDeselect();
                }
            }
            else
            {
                missedStatusCounter = 0;
            }
            yield return new WaitForSeconds(currentUpdateTime);
        }
    }

    /// <summary>
    /// Each call cancels any pending retry and schedules a fresh one, so at most one
    /// CheckEnumeration is pending. Every retry appends another enumerate command to the queue.
    /// </summary>
    public void EnumerateBT()
    {
        CancelInvoke("CheckEnumeration");
        queueList.Add(new SendingQueueData(){uid = "",nAddress = 0,command = SendingQueueData.SendingCommand.GetEnumerateBT});
        Invoke("CheckEnumeration",.6f);       
        isEnumerating = true;
        QueueManager.CheckQueue();
    }

    

    public void GetWarningBT(byte addr)
    {
        queueList.Add(new SendingQueueData(){uid = "",nAddress = addr, command = SendingQueueData.SendingCommand.GetWarningBT});
        QueueManager.CheckQueue();
    }
    /// <summary>
    /// The com value travels in the command's cnt field. ResultConfirmBT later receives the confirm
    /// type for the reply.
    /// </summary>
    public void ConfirmBT(byte addr, int com = 0)
    {
        queueList.Add(new SendingQueueData(){uid = "",nAddress = addr, command = SendingQueueData.SendingCommand.ConfirmBT, cnt = com});
        QueueManager.CheckQueue();
    }


    /// <summary>
    /// Invoked by name from EnumerateBT. It only resends while no successful enumeration has
    /// cleared isEnumerating.
    /// </summary>
    void CheckEnumeration()
    {
        if (isEnumerating)
        {
            EnumerateBT();
        }
    }

    public void ResetErrorsBT(byte nAddress)
    {
        queueList.Add(new SendingQueueData(){uid = "",nAddress =  nAddress, command = SendingQueueData.SendingCommand.ResetErrorsBT});
        QueueManager.CheckQueue();
    }

    /// <summary>
    /// Records the target address and schedules CheckStop after timeToCheck seconds. A stop that is
    /// not confirmed within 2 seconds is sent again with the same address.
    /// </summary>
    public void StopTestBT(byte nAddress)
    {
        Debug.Log("---Stop test clicked");
        isPendingStop = true;
        pendingStopAddress = nAddress;
        CancelInvoke("CheckStop");
        Invoke("CheckStop", timeToCheck);
        queueList.Add(new SendingQueueData(){uid = "",nAddress =nAddress, command = SendingQueueData.SendingCommand.StopBT});
        QueueManager.CheckQueue();
    }

    void CheckStop()
    {
        if (isPendingStop)
        {
            StopTestBT(pendingStopAddress);
        }
    }

    /// <summary>
    /// Queues three commands in a fixed order for the element's address: reset errors, set assay
    /// status, then init test with the duration in seconds and selectedTemperature. The default
    /// duration of 2400 seconds is 40 minutes.
    /// </summary>
    public void StartTestBT(int secTime = 2400, GadgetElement el = null)
    {
        CancelInvoke("CheckStartClicked");


        if (el != null)
        {
            startedTestElement = el;
        }

        GetComponent<SelectedDeviceDesktop>().isDisplayError = false;

        Debug.Log("---StartingTest clicked");
        queueList.Add(new SendingQueueData(){uid = "", nAddress = el.nAddress, command = SendingQueueData.SendingCommand.ResetErrorsBT});
        queueList.Add(new SendingQueueData(){uid = "",nAddress = el.nAddress, command = SendingQueueData.SendingCommand.SetAssayStatusBT});        
        queueList.Add(new SendingQueueData(){uid = "",nAddress = el.nAddress, command = SendingQueueData.SendingCommand.InitTestBT, time = secTime, temperature = selectedTemperature});
        QueueManager.CheckQueue();
    }

    /// <summary>
    /// Address 0 is the default target, which is also the address that ResultEnumerateBT treats as
    /// the master.
    /// </summary>
    public void GetDeviceStatusBT(byte addr = 0)
    {
        Debug.Log("queuing status dev addr " + addr.ToString());
        queueList.Add(new SendingQueueData(){uid = "",nAddress =addr, command = SendingQueueData.SendingCommand.GetDeviceStatusBT});
        QueueManager.CheckQueue();
        
    }

    /// <summary>
    /// ResultReadFromDeviceBT applies the reply to currentElemToRead, not to elem, so that field
    /// must point at the same element.
    /// </summary>
    public void ReadFromDeviceBT(byte addr, GadgetElement elem)
    {        
        Debug.Log("queuing ReadDev");
        queueList.Add(new SendingQueueData(){uid = "",nAddress = addr, command = SendingQueueData.SendingCommand.ReadFromDeviceBT, el = elem});
        QueueManager.CheckQueue();
    }

    /// <summary>
    /// Serializes the test's cartridge ID, Unix start time and preset code into an SNvmInfo buffer
    /// and sends it in small chunks. Eleven 7-byte chunks cover offsets 0 to 76, and one 3-byte
    /// chunk covers 77 to 79. The buffer must therefore hold at least 80 bytes, or Array.Copy
    /// throws.
    /// </summary>
    public void WriteDeviceIphoneBT(GadgetElement el)
    {
        

        byte addr = el.nAddress;
        string ID = el.CurTest.cartridgeID;
        // Cast to uint: a negative stored time would become a very large unsigned value.
        int timeUTC = el.CurTest.timeDateUnix;
        SNvmInfo obj = new SNvmInfo
        {
            ID = ID,
            TimeUTC = (uint)timeUTC,
            QrCode = el.CurTest.preset.code
        };

        byte[] buf = obj.Serialize();
        Debug.Log("::: WriteToDevice length = " + buf.Length);

        Debug.Log(":::: Write to IOS protocol (8 messages)");
        for (int i = 0; i < 11; i++)
        {
            byte[] arSend = new byte[7];
            Array.Copy(buf, i * 7, arSend, 0, 7);

            queueList.Add(new SendingQueueData()
            {
                nAddress = addr,
                from = i * 7,
                bytes = arSend,
                command = SendingQueueData.SendingCommand.WriteToDeviceIphoneBT,
            });
        }
        // Final 3-byte tail starting at offset 77, right after the last full 7-byte chunk.
        byte[] arSend1 = new byte[3];
        Array.Copy(buf, 77, arSend1, 0, 3);

        queueList.Add(new SendingQueueData()
        {
            nAddress = addr,
            from = 77,
            bytes = arSend1,
            command = SendingQueueData.SendingCommand.WriteToDeviceIphoneBT,
        });
        QueueManager.CheckQueue();
    }

    public void GetDeviceInfoBT(byte addr = 0)
    {
        queueList.Add(new SendingQueueData(){uid = "", nAddress =addr,command = SendingQueueData.SendingCommand.GetDeviceInfoBT});
        QueueManager.CheckQueue();
    }


    /// <summary>
    /// Splits the device's point count into requests of at most 20 points and returns how many were
    /// queued. decrCnt is 0 for a known revision of 5060 or more and 1 otherwise, so older or
    /// unknown firmware gets one point fewer in the last request. Example: 47 points gives steps 2
    /// and remainder 7, so the requests are (0,20), (20,20) and (40, 7 - decrCnt), and the method
    /// returns 3.
    /// </summary>
    internal int GetPointsBT(GadgetElement self)
    {
        int decrCnt = 1;
        if (dictOfFirmware.ContainsKey(self.uid))
        {
            if (dictOfFirmware[self.uid] >= 5060)
            {
                decrCnt = 0;
            }
            else
            {
                decrCnt = 1;
            }
        }

        Debug.Log("::Starting to collect points BT");
        gElementToUpdatePoints = self;
        int numRequests = 0;
        if (gElementToUpdatePoints.deviceStatus.uCntPoints > 0)
        {

            Debug.Log("::Got gElementToUpdatePoints.deviceStatus.uCntPoints = " +
                      gElementToUpdatePoints.deviceStatus.uCntPoints);
            int curCntPoints = gElementToUpdatePoints.deviceStatus.uCntPoints;
            // For 2 to 20 points one request is queued with count curCntPoints - decrCnt. With
            // exactly 1 point nothing is queued and the method returns 0.
            if (curCntPoints <= 20)
            {
                if (curCntPoints > 1)
                {
                    Debug.Log(":: Adding single request");
                    queueList.Add(new SendingQueueData()
                    {
                        from = 0,
                        cnt = curCntPoints - decrCnt,
                        uid = "",
                        nAddress = self.nAddress,
                        command = SendingQueueData.SendingCommand.GetPointsBT,
                    });
                    QueueManager.CheckQueue();
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                int steps = (int)Mathf.Floor((float)gElementToUpdatePoints.deviceStatus.uCntPoints / (float)20);

                int decrement = curCntPoints - (steps * 20);
                Debug.Log(":: Adding multiple requests... " + steps);
                for (int i = 0; i < steps; i++)
                {
                    Debug.Log(":: Adding request #" + i);
                    queueList.Add(new SendingQueueData()
                    {
                        from = i * 20,
                        cnt = 20,
                        uid = "",
                        nAddress = self.nAddress,
                        command = SendingQueueData.SendingCommand.GetPointsBT,
                    });
                }

                // A remainder of 0 or 1 gets no final request. For 41 points only two requests of
                // 20 are queued and 2 is returned.
                if (decrement > 1)
                {
                    queueList.Add(new SendingQueueData()
                    {
                        from = steps * 20,
                        cnt = decrement - decrCnt,
                        uid = "",
                        nAddress = self.nAddress,
                        command = SendingQueueData.SendingCommand.GetPointsBT,
                    });

                    Debug.Log(":: Adding final request");

                    numRequests = steps + 1;
                }
                else
                {
                    numRequests = steps;
                }

                QueueManager.CheckQueue();
                return numRequests;
            }
        }
        else
        {
            Debug.Log("::Got gElementToUpdatePoints.deviceStatus.uCntPoints = " + gElementToUpdatePoints.deviceStatus.uCntPoints + " , dont send anything");
            return numRequests;
        }
    }

    /// <summary>
    /// Turns a stored manufacturer serial into display text, and returns the uid itself when none
    /// is stored. A value with three consecutive NULs becomes the localized Not set text, any
    /// remaining NULs are removed, and leading zeros are trimmed when more than 3 characters are
    /// left. For example, 000123 becomes 123.
    /// </summary>
    internal string GetManuf(string uid)
    {
        if (MainDataStorage.self.progress.uidToManufact.ContainsKey(uid))
        {
            string s = MainDataStorage.self.progress.uidToManufact[uid];
            if (s.Contains("\0\0\0"))
            {
                s = Localization.Get("Not set", true);
            }
            s = s.Replace("\0",string.Empty);
            if (s.Length > 3)
            {
                s = s.TrimStart('0');
            }
            return s;
        }
        else
        {
            return uid;
        }
    }

    /// <summary>
    /// On success it stops enumeration retries, stores the devices, records the master serial,
    /// requests info for each device and sets the polling period from the device count. That period
    /// is 1 s for up to 2 devices, 2 s for 3 to 4, and 3 s for 5 or more. Each success appends
    /// another array to cluster.
    /// </summary>
    public void ResultEnumerateBT(Result r, int _cntDevices, SDevice[] _devices)
    {
        if (r == Result.Ok)
        {
            isEnumerating = false;
            // Outside options debug mode only the first reported device is kept, so the
            // multi-device timers and the multi-device container apply only in that debug mode.
            if (_cntDevices > 1 && !OptionsDesktop.isDebug)
            {
                SDevice temp = _devices[0];
                _cntDevices = 1;
                _devices = new SDevice[1];
                _devices[0] = temp;
            }

            CancelInvoke("CheckEnumeration");
            cntDevices = _cntDevices;
            devices = _devices;
            Debug.Log(".......................");
            Debug.Log("cntDevices = " + cntDevices);
            cluster.Add(devices);
            foreach (var device in devices)
            {
                if (device.nAddress == 0)
                {
                    masterName = device.nSerial.ToString("X");
                }

                if (!isDebug)
                {
                    Debug.Log("Getting device info = " + device.nSerial.ToString("X") + " and address = " + device.nAddress);
                    GetDeviceInfoBT(device.nAddress);
                }

                
            }

            // Once more than one device is enumerated, isSingleMobile is false, and in this class
            // only Init sets it back to true.
            if (cntDevices > 1)
            {
                isSingleMobile = false;
                if (cntDevices < 3)
                {
                    SetUpdateTimer(1f);
                }
                else if (cntDevices > 2 && cntDevices < 5)
                {
                    SetUpdateTimer(2f);
                }
                else if (cntDevices > 4)
                {
                    SetUpdateTimer(3f);
                }
            }
            else
            {
                SetUpdateTimer(1f);
            }

            if (!isSingleMobile)
            {
                GetComponent<SelectedDeviceDesktop>().multiMobileContainer.SetActive(true);
            }
            else
            {
                // In single-device mode the bottom panel is shown and the address-0 element is
                // selected automatically.
                bottomDetails.SetActive(true);
                ClusterDesktop.Self.ClickedGadget(GetComponent<ClusterDesktop>().GetZeroPlask());
            }
        }
        else
        {
            Debug.Log("Error getting ResultEnumerateBT");
        }
    }

    /// <summary>
    /// Code 1 confirms a start and code 2 confirms a stop. After a start the test is re-prepared
    /// and saved, then its NVM record is written to the device, so the write uses the freshly
    /// prepared CurTest.
    /// </summary>
    public void ResultDeviceStartOrStopBT(Result r, int code)
    {
        
        if (r == Result.Ok)
        {
            if (code == 1)
            {             
                isPendingReady = false;
                Debug.Log("******************************************************");
                Debug.Log("*********************Completed start test");
                Debug.Log("******************************************************");
                var el = startedTestElement;
                if (el == null)
                {
                    Debug.Log("========= ERROR! el ==null");
                    return;
                }
                el.isFinished = false;
                if (el.CurTest == null)
                {
                    Debug.Log("=== el.curTest==null");
                    el.CurTest = startedTest;
                }
                startedTestElement = null;
                TestStartedSaveResults(el); 
                WriteDeviceIphoneBT(el);
            }
            else if (code == 2)
            {                
                isPendingReady = false;
                Debug.Log("Completed stop test");
                isPendingStop = false;
                CancelInvoke("CheckStop");
            }
            else
            {
                Debug.Log("ERROR:: Start stop test unknown error");
            }
        }
    }

    /// <summary>
    /// Point replies go to whichever element GetPointsBT set last. On failure that element is told
    /// the collection was cancelled.
    /// </summary>
    public void ResultPointsBT(Result r, ushort[,] _points, int _cntPoints)
    {
        if (r == Result.Ok)
        {
            Debug.Log("**********Got points: num points = " + _points.Length + " cntp " + _cntPoints + " res = " + r);


            gElementToUpdatePoints.PointsReceivedBT(_points, _cntPoints);


        }
        else
        {
            gElementToUpdatePoints.PointsCancelledBT();

            Debug.Log("====CANT READ POINTS! GOT ERROR!");
            return;
        }
    }

    /// <summary>
    /// Clears the ready flag that SetReady raised.
    /// </summary>
    public void ResultSetAssayStatusBT(Result r)
    {
        if (r == Result.Ok)
        {
            Debug.Log("Completed Set assay status");
            isPendingReady = false;
            CancelInvoke("CheckReady");
        }
    }

    public void ResultResetErrorsBT(Result r)
    {
        if (r == Result.Ok)
        {
            Debug.Log("Completed Reset Errors bt");
            isPendingResetErrors = false;
            CancelInvoke("CheckResetErrorsBT");
        }
    }

    public void ResultWriteToDevice(Result r)
    {
        if (r == Result.Ok)
        {
            Debug.Log("::::Completed write to device");          
        }
        else
        {
            Debug.Log("::::Error writing to device!");            
        }
    }

    /// <summary>
    /// Only GetReason confirmations carry data. The reason code is formatted as W followed by
    /// upper-case hex, so 26 becomes W1A.
    /// </summary>
    public void ResultConfirmBT(Result r, short reason, ConfirmType ct)
    {
        if (r == Result.Ok)
        {
            if (ct == ConfirmType.GetReason)
            {                
                string reasonString = "W" + reason.ToString("X");
                GetComponent<SelectedDeviceDesktop>().GotReasonBT(reasonString);
            }
        }
        else
        {
            Debug.Log("::::Error confirmBT");
        }
    }
    /// <summary>
    /// Accepts the stored record only when its time is positive and its QR code passes validation.
    /// It then copies the cartridge ID, time, preset, threshold, amplification time and channel
    /// types into the test, and saves the test under the element's uid. A failed read is sent again
    /// for currentElemToRead while its incremented counter stays below 3.
    /// </summary>
    public void ResultReadFromDeviceBT(Result r, SNvmInfo nvmInfo)
    {
        if (r == Result.Ok)
        {
            Debug.Log("::::Completed reading from device");
            

            if (currentElemToRead != null)
            {
                Debug.Log("::: nvmInfo.TimeUTC=" + nvmInfo.TimeUTC + " name = " + nvmInfo.ID);

                bool dataIsCorrect = false;
                // A zero time is treated as an empty record and is rejected.
                if ((int)nvmInfo.TimeUTC > 0)
                {
                    nvmInfo.ID = nvmInfo.ID.Replace("\0", string.Empty);
                    nvmInfo.QrCode = nvmInfo.QrCode.Replace("\0", string.Empty);
                            
                    dataIsCorrect = true;
                    

                    char[] code = nvmInfo.QrCode.ToCharArray();
                    WizardCodeParser wizardCode = new WizardCodeParser();


                    if (!wizardCode.CheckValidity(code))
                    {
                        dataIsCorrect = false;

                    }

                    if (dataIsCorrect)
                    {
                        WizardCodeParser new_code = new WizardCodeParser();
                        new_code.Init();

                        WizardSelectedPreset selection;
                        new_code.ParseCode(nvmInfo.QrCode, out selection);
                        currentElemToRead.CurTest.preset = selection;
                       

                        string oldInfo = currentElemToRead.CurTest.cartridgeID;
                        int oldTime = currentElemToRead.CurTest.timeDateUnix;
                        currentElemToRead.CurTest.timeDateUnix = (int)nvmInfo.TimeUTC;

                        currentElemToRead.CurTest.cartridgeID = nvmInfo.ID;
                        currentElemToRead.CurTest.preset.code = nvmInfo.QrCode;

                        currentElemToRead.CurTest.treshhold = selection.threshold;
                        currentElemToRead.CurTest.ampTime = selection.ampTime;
                        currentElemToRead.CurTest.type1 = selection.channel1;
                        currentElemToRead.CurTest.type2 = selection.channel2;
                        currentElemToRead.CurTest.type3 = selection.channel3;
                        currentElemToRead.CurTest.type4 = selection.channel4;
                        Debug.Log(":::type " + currentElemToRead.CurTest.type1 + " " + currentElemToRead.CurTest.type2 + " " + currentElemToRead.CurTest.type3 + " " + currentElemToRead.CurTest.type4);

                        // The knownTest flag is recomputed only when the cartridge or the start
                        // time differs from what was held. It is true when the device already
                        // reports a running or finished test.
                        if (oldInfo != currentElemToRead.CurTest.cartridgeID || oldTime != currentElemToRead.CurTest.timeDateUnix)
                        {
                            if (currentElemToRead.deviceStatus.status == DeviceStatus.Finished ||
                                currentElemToRead.deviceStatus.status == DeviceStatus.InProgress)
                            {
                                currentElemToRead.CurTest.knownTest = true;
                            }
                            else
                            {
                                currentElemToRead.CurTest.knownTest = false;
                            }
                        }
                        
                    }
                }
                else
                {
                    dataIsCorrect = false;
                }
                if (dataIsCorrect)
                {
                    Debug.Log(":: Got correct data from the device! Updating local save");
                    if (MainDataStorage.self.progress.gadgetDict.ContainsKey(currentElemToRead.uid))
                    {
                        MainDataStorage.self.progress.gadgetDict[currentElemToRead.uid] = currentElemToRead.CurTest;
                    }
                    else
                    {
                        MainDataStorage.self.progress.gadgetDict.Add(currentElemToRead.uid, currentElemToRead.CurTest);
                    }
                    MainDataStorage.self.SaveGameProgress();
                }
                else
                {
                    Debug.Log(":: ERROR! Got incorrect data from the device! Can't update data");
                }
            }
            else
            {
                Debug.Log("::::::ERROR! GE IS NOT SELECTED");
            }
        }
        else
        {
            if (currentElemToRead != null)
            {
                Debug.Log("::::Error reading from device! Retrying");
                // Starting from 0, this allows two resends after the first failure. Nothing here
                // resets the counter.
                currentElemToRead.readSendCounter += 1;
                if (currentElemToRead.readSendCounter < 3)
                {
                    ReadFromDeviceBT(currentElemToRead.nAddress, currentElemToRead);
                }
                else
                {
                    Debug.Log("::::::ERROR CANT GET DATA FROM THE DEVICE!");
                }
            }
            else
            {
                Debug.Log("::::::ERROR! GE IS NOT SELECTED");
            }
        }
    }

    /// <summary>
    /// Stores three facts per device under its upper-case hex serial: the manufacturer serial, the
    /// hardware version as hex, and the firmware revision. GetPointsBT looks up the revision by
    /// element uid, so it only matches when that uid equals this hex serial.
    /// </summary>
    public void ResultDeviceInfoBT(Result r, SDeviceInfo _devInfo)
    {
        if (r == Result.Ok)
        {
            deviceInfo = _devInfo;
            Debug.Log(":: ResultDeviceInfoBT. device serial = " + deviceInfo.nSerial.ToString("X"));
            string dev_serial = deviceInfo.nSerial.ToString("X");
            string manufNumber = deviceInfo.szMfgSerial;
            Debug.Log("key = " + dev_serial + " manuf = " + manufNumber);
            if (MainDataStorage.self.progress.uidToManufact.ContainsKey(dev_serial))
            {
                MainDataStorage.self.progress.uidToManufact[dev_serial] = manufNumber;
            }
            else
            {
                MainDataStorage.self.progress.uidToManufact.Add(dev_serial,manufNumber);
            }

            if (MainDataStorage.self.uidToFirmwareGeneration.ContainsKey(dev_serial))
            {
                MainDataStorage.self.uidToFirmwareGeneration[dev_serial] = deviceInfo.nHardwareVersion.ToString("X");
            }
            else
            {
                MainDataStorage.self.uidToFirmwareGeneration.Add(dev_serial, deviceInfo.nHardwareVersion.ToString("X"));
            }
            Debug.Log("+++");

            if (dictOfFirmware.ContainsKey(dev_serial))
            {
                dictOfFirmware[dev_serial] = (int) deviceInfo.nRevision;
            }
            else
            {
                dictOfFirmware.Add(dev_serial, (int)deviceInfo.nRevision);
            }
            Debug.Log("ManufNumber = " + manufNumber);
            Debug.Log("---");
        }
        else
        {
            Debug.Log("Error getting ResultDeviceInfoBT");
        }
    }

    /// <summary>
    /// Handles one step of a status round. Each reply, whether it succeeded or failed, advances
    /// deviceIndex and requests the next device in cluster[0]. After the last device the cluster
    /// view is told that data collection is complete. A reply whose device no longer matches the
    /// awaited serial resets the index and ends the round without requesting more.
    /// </summary>
    public void ResultDeviceStatusBT(Result r, SDeviceStatus ds_bt, byte nAddress)
    {
        SDevice[] val0 = cluster[0];

        if (val0 == null)
        {
            Debug.Log("ResultDeviceStatusBT = Cluster is null!");
            return;
        }

        if (deviceIndex >= val0.Length)
        {
            Debug.Log("ResultDeviceStatusBT = Cant find our device!");
            return;
        }
        SDevice device = val0[deviceIndex];

        if (curDeviceGettingStatusUID != device.nSerial.ToString("X"))
        {
            //sometimes irrelevant data could come
            deviceIndex = 0;
            return;
        }
        if (r == Result.Ok)
        {
            // Any successful reply resets the watchdog in UpdateDeviceBTCoroutine.
            missedStatusCounter = 0;
            deviceStatus = ds_bt;

            Debug.Log("device status = " + deviceStatus.status + " battery = " + deviceStatus.uPercentBatteryCharge);


            this.GetComponent<SelectedDeviceDesktop>().HideUpdatingSign();
            if (deviceStatus.Flags.HasFlag(Flag.ClusterChanged))
            {
                Debug.Log("CLUSTER CHANGED!");
                IsClusterChanged = true;
            }

            Debug.Log("Updating el name= " + device.nSerial.ToString("X") + " adr" + device.nAddress);

            this.GetComponent<ClusterDesktop>().UpdateElement(device.nSerial.ToString("X"), masterName, device.nAddress, deviceStatus);
        }
        else
        {
            Debug.Log("Error getting ResultDeviceStatusBT");
        }

        deviceIndex++;
        if (deviceIndex >= val0.Length)
        {
            
            GetComponent<ClusterDesktop>().DataCollectedManagingDevices();
        }
        else
        {
            var dev = val0[deviceIndex];
            curDeviceGettingStatusUID = dev.nSerial.ToString("X");
            GetDeviceStatusBT(dev.nAddress);
        }
    }

    /// <summary>
    /// Wired mode only. The device shows its ping display for pingTime seconds, and the value is
    /// cast to a byte, so it must stay within 0 to 255.
    /// </summary>
    internal void EnlightDevice(GadgetElement el, int pingTime = 2)
    {
        if (isBluetooth)
        {
            return;
        }

        LpMultiThread.SetDisplayedData(new SAddress
        {
            sSerial = el.master_uid,
            nAddress = el.nAddress
        }, DisplayType.PingTimeSec, (byte) pingTime);
    }

    /// <summary>
    /// Falls back to address 0 when no single element is selected.
    /// </summary>
    public void AutoResetErrorsBT()
    {
        GadgetElement selElem = ClusterSelectorTool.self.GetCurrentSingleSelected();
        
        if (selElem == null)
        {
            ResetErrorsBT(0);
            return;
        }

        ResetErrorsBT(selElem.nAddress);
    }

    /// <summary>
    /// Uses the given element or, failing that, the current selection. Bluetooth mode still sends
    /// to address 0 without one, while wired mode needs an element because the command is routed by
    /// its master uid.
    /// </summary>
    public void ResetErrors(GadgetElement _el = null)
    {
        GetComponent<SelectedDeviceDesktop>().isDisplayError = false;

        Debug.Log("Reset error clicked");
        GadgetElement el = _el;
        if (_el == null)
        {
            el = ClusterSelectorTool.self.GetCurrentSingleSelected();
        }

        if (isBluetooth)
        {
            if (el == null)
            {
                ResetErrorsBT(0);
                return;
            }
            ResetErrorsBT(el.nAddress);
            return;
        }

        if (el == null)
        {
            return;
        }
        prioritizedSender.Add(new SendingQueueData()
        {
            uid = el.master_uid,
            nAddress = el.nAddress,
            command = SendingQueueData.SendingCommand.ResetErrorsBT
        });
    }

    /// <summary>
    /// Bluetooth mode always targets address 0. Wired mode targets the selected element directly
    /// through the multi-thread transport and bypasses the prioritized sender.
    /// </summary>
    public void SetAssayStatus()
    {
        
        Debug.Log("*************ERROR!!! CALLING DEPRECATED FUNCTION!");
        
        if (isBluetooth)
        {
            queueList.Add(new SendingQueueData()
            {
                uid = "", nAddress = 0, command = SendingQueueData.SendingCommand.SetAssayStatusBT
            });
            QueueManager.CheckQueue();
            return;
        }

        GadgetElement el = ClusterSelectorTool.self.GetCurrentSingleSelected();
        if (el == null)
        {
            return;
        }
            
        Debug.Log("LpMultiThread.SetAssayStatus(new SAddress { sSerial = el.master_uid, nAddress = el.nAddress }, AssayStatus.Ready);");
        LpMultiThread.SetAssayStatus(new SAddress { sSerial = el.master_uid, nAddress = el.nAddress }, AssayStatus.Ready);
    }

    /// <summary>
    /// Resets the element's point count before starting. Bluetooth mode also sets previousNumPoints
    /// to -1 and uses the three-command start sequence, while wired mode sends a single init-test
    /// command with the element attached.
    /// </summary>
    public void StartTest(GadgetElement el, int timeToTest = 2400)
    {
        el.cntPoints = 0;
        if (isBluetooth)
        {
            el.previousNumPoints = -1;
            StartTestBT(timeToTest, el);
            return;
        }

        prioritizedSender.Add(new SendingQueueData()
        {
            uid = el.master_uid,
            nAddress = el.nAddress,
            command = SendingQueueData.SendingCommand.InitTestBT,
            time = timeToTest,
            el = el,
            temperature = selectedTemperature
        });
    }
    
    /// <summary>
    /// Bluetooth mode rebuilds and chunks the NVM record here. Wired mode hands the element to the
    /// prioritized sender with the same command.
    /// </summary>
    public void ResendNVM(GadgetElement el)
    {
        if (Self.isBluetooth)
        {
            WriteDeviceIphoneBT(el);
            return;
        }

        prioritizedSender.Add(new SendingQueueData()
        {
            uid = el.master_uid,
            nAddress = el.nAddress,
            command = SendingQueueData.SendingCommand.WriteToDeviceIphoneBT,
            el = el
        });
    }

    /// <summary>
    /// PrepareTest replaces CurTest, so knownTest and isLisSaved are read before the call and
    /// restored afterwards. The prepared test then becomes the storage's current test and is saved.
    /// </summary>
    internal void TestStartedSaveResults(GadgetElement el)
    { 
        bool knownTest = el.CurTest.knownTest;
        bool isLisSaved = el.CurTest.isLisSaved;
        el.CurTest = TestPreparator.PrepareTest(el, el.CurTest.cartridgeID, el.CurTest.preset);
        el.CurTest.knownTest = knownTest;
        el.CurTest.isLisSaved = isLisSaved;

        MainDataStorage.self.progress.currentTest = el.CurTest;
        Debug.Log(ErrorLogger.GetTimestamp() + " Saved new test!");
        MainDataStorage.self.SaveGameProgress();
    }

    /// <summary>
    /// Requires a single selected element. The test duration is ampTime minutes in seconds, so an
    /// ampTime of 40 gives 2400.
    /// </summary>
    public void ClickedExternalStartTest()
    {
        GadgetElement el = ClusterSelectorTool.self.GetCurrentSingleSelected();
        startedTest = el.CurTest;
        startedTestElement = el;
        MainDataStorage.self.progress.currentTest = el.CurTest;
        StartTest(el, el.CurTest.ampTime* 60);        
    }

    /// <summary>
    /// Bluetooth mode sends to address 0 when no element is given and raises the pending-ready
    /// flag. Wired mode needs an element.
    /// </summary>
    public void SetReady(GadgetElement el = null)
    {
        if (isBluetooth)
        {
            byte nAddress = 0;
            if (el != null)
            {
                nAddress = el.nAddress;
            }
            CancelInvoke("CheckReady");
            queueList.Add(new SendingQueueData(){uid = "",nAddress = nAddress , command = SendingQueueData.SendingCommand.SetAssayStatusBT});
            isPendingReady = true;
            QueueManager.CheckQueue();
            return;
        }
        if (el == null)
        {
            return;
        }
        prioritizedSender.Add(new SendingQueueData()
        {
            uid = el.master_uid, nAddress = el.nAddress,
            command = SendingQueueData.SendingCommand.SetAssayStatusBT
        });
    }

    /// <summary>
    /// Marks the test as user-aborted. In Bluetooth mode the element collects and saves its points
    /// 3 seconds later, while the stop is sent with retries. In wired mode the test is marked
    /// LIS-saved once, a clone is saved, and the stop is queued. When dictOfType holds 1 for the
    /// uid, a set-assay-status command follows the stop.
    /// </summary>
    public void StopTestDirect(GadgetElement el)
    {
        el.CurTest.status = CompletedTests.TestStatus.user_aborted;
        if (isBluetooth)
        {
            el.Invoke("CalledEndCollectAndSavePoints", 3.0f);
            StopTestBT(el.nAddress);
            return;
        }
        
        bool flagToSave = false;
        if (!el.CurTest.isLisSaved)
        {
            flagToSave = true;
            el.CurTest.isLisSaved = true;
            if (MainDataStorage.self.progress.gadgetDict.ContainsKey(el.uid))
            {
                MainDataStorage.self.progress.gadgetDict[el.uid].isLisSaved = true;
                MainDataStorage.self.SaveGameProgress();
            }
        }
        // A clone is saved so the element's CurTest is not the object handed to the saver.
        CompletedTests test =  new TestCloner().CloneTest(el.CurTest);
        
        new TestSaver().SaveTest(flagToSave, null, test);


        prioritizedSender.Add(new SendingQueueData()
        {
            uid = el.master_uid,
            nAddress = el.nAddress,
            command = SendingQueueData.SendingCommand.StopBT
        });
        
        if (dictOfType.ContainsKey(el.uid))
        {
            if (dictOfType[el.uid] == 1)
            {
                prioritizedSender.Add(new SendingQueueData()
                {
                    uid = el.master_uid, nAddress = el.nAddress, command = SendingQueueData.SendingCommand.SetAssayStatusBT
                });
            }
        }
    }

    public void StopTest()
    {
        GadgetElement el = ClusterSelectorTool.self.GetCurrentSingleSelected();
        if (el == null)
        {
            Debug.Log(ErrorLogger.GetTimestamp() + " Error! Cant find element in stoptest");
            return;
        }

        StopTestDirect(el);
    }

    /// <summary>
    /// Tweens out the visible zero, connection and new-profile screens, switches the options screen
    /// off, and hides the details screen. The main menu and the working screens are left as they
    /// are. The connection screen also stops its connection checks.
    /// </summary>
    public void HideAllButMenuAndWorkingScreens()
    {
        if (zeroScreen.activeInHierarchy)
            TweenIt(zeroScreen);
        if (connectionScreen.activeInHierarchy)
        {
            GetComponent<DeviceConnectionDesktop>().StopCheckingConnection();
            TweenIt(connectionScreen);
        }
            
        if (newProfileScreen.activeInHierarchy)
            TweenIt(newProfileScreen);
        if (optionsScreen.activeInHierarchy)
            optionsScreen.SetActive(false);
        if (detailsScreen.activeInHierarchy)
            GetComponent<DetailsDesktop>().Hide();
    }

    /// <summary>
    /// Details already open are re-initialised with the second argument false instead of being
    /// activated again.
    /// </summary>
    internal void ShowDetails(CompletedTests myTest)
    {
        if (isBluetooth)
        {
            CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.Details;
        }
        if (!detailsScreen.activeInHierarchy)
        {
            detailsScreen.SetActive(true);
            GetComponent<DetailsDesktop>().Init(myTest);
        }
        else
        {
            GetComponent<DetailsDesktop>().Init(myTest, false);
        }
    }

    public void PleaseAllowBluetooth()
    {
        Debug.Log("==InitScanPermissions");
        // Calls a static method on an Android plugin class, so this only works on Android builds
        // where that class exists.
        AndroidJavaClass unityClass = new AndroidJavaClass("com.BriraVel.Telvomex.CylafenPlugin");

        unityClass.CallStatic("InitScanPermissions");
    }

    public void PleaseEnableGPS()
    {
        AndroidJavaClass unityClass = new AndroidJavaClass("com.BriraVel.Telvomex.CylafenPlugin");
        unityClass.CallStatic("PleaseEnableGPS");
    }

    /// <summary>
    /// Once location services are enabled, it stops its own repeat, hides the GPS notice, and
    /// restarts the Bluetooth transacter with a new scan.
    /// </summary>
    void CheckIfGeoChanged()
    {
        if (Input.location.isEnabledByUser)
        {
            CancelInvoke("CheckIfGeoChanged");
            GetComponent<MainMenuDesktop>().NoGPS.SetActive(false);
            transBlue.Initialize();
            transBlue.ResetAfterGPS();
            transBlue.OnScanClick();
        }
    }

    /// <summary>
    /// Prefers a TweenPosition in the screen's children and otherwise falls back to a TweenAlpha.
    /// It plays forward at tweenTime and then resets to the beginning.
    /// </summary>
    private void TweenIt(GameObject screen)
    {
        TweenPosition tweenPosition = screen.GetComponentInChildren<TweenPosition>();
        if (tweenPosition != null)
        {
            tweenPosition.duration = tweenTime;
            tweenPosition.PlayForward();
            tweenPosition.ResetToBeginning();
        }
        else
        {
            TweenAlpha tweenAlpha = screen.GetComponentInChildren<TweenAlpha>();
            tweenAlpha.duration = tweenTime;
            tweenAlpha.PlayForward();
            tweenAlpha.ResetToBeginning();
        }
    }

    public void ClickedFirstScreen()
    {
       introCon.ClickedFirstScreen();
    }

    public void ClickedReconnect()
    {
        Debug.Log("ClickedReconnect. Doing nothing. Delete it?");
    }

    /// <summary>
    /// Does nothing if the options screen is already visible. Otherwise it deselects the device in
    /// Bluetooth mode or raises the options-visit event in wired mode, hides the other screens, and
    /// fades options in by playing its alpha tween in reverse.
    /// </summary>
    public void ShowOptions()
    {
        if (!optionsScreen.activeInHierarchy)
        {
            if (isBluetooth)
            {
                MobileScrollHelper.self.MobileClickedDeselect();
            }
            else
            {
                MainEventManager.onVisitingOptions?.Invoke();
            }

            HideAllButMenuAndWorkingScreens();
            optionsScreen.SetActive(true);


            GetComponent<OptionsDesktop>().Init();
            TweenAlpha ta = optionsScreen.GetComponentInChildren<TweenAlpha>();
            ta.duration = tweenTime;
            optionsScreen.GetComponentInChildren<HideWhenComplete>().skip = true;
            ta.PlayReverse();
            ta.ResetToBeginning();
            Invoke("HideMainMenu", tweenTime);
        }
    }

    /// <summary>
    /// Opens the new-test screen in its new-test mode, with false passed to Init. RenameReadyTest
    /// is identical except that it passes true.
    /// </summary>
    public void ShowNewTest()
    {
        HideAllButMenuAndWorkingScreens();
        newProfileScreen.SetActive(true);
        GetComponent<NewtestDesktop>().Init(false);
        TweenPosition tp = newProfileScreen.GetComponentInChildren<TweenPosition>();
        newProfileScreen.GetComponentInChildren<HideWhenComplete>().skip = true;
        tp.duration = tweenTime;
        tp.PlayReverse();
        tp.ResetToBeginning();
        Invoke("HideMainMenu", tweenTime);
    }

    public void RenameReadyTest()
    {
        HideAllButMenuAndWorkingScreens();
        newProfileScreen.SetActive(true);
        GetComponent<NewtestDesktop>().Init(true);
        TweenPosition tp = newProfileScreen.GetComponentInChildren<TweenPosition>();
        newProfileScreen.GetComponentInChildren<HideWhenComplete>().skip = true;
        tp.duration = tweenTime;
        tp.PlayReverse();
        tp.ResetToBeginning();
        Invoke("HideMainMenu", tweenTime);
    }

    public void ShowMainMenu(bool showArchive = false)
    {
        Debug.Log("Show main menu");
        HideAllButMenuAndWorkingScreens();
        mainMenuScreen.SetActive(true);
        GetComponent<MainMenuDesktop>().Init();
        if (showArchive)
        {
            GetComponent<MainMenuDesktop>().ShowArchive();
        }
    }

    public void ShowNewUserTab()
    {
    }

    public void ShowConnectionTab()
    {
        HideAllButMenuAndWorkingScreens();
        connectionScreen.SetActive(true);
        GetComponent<DeviceConnectionDesktop>().Init();
        TweenPosition tp = connectionScreen.GetComponentInChildren<TweenPosition>();
        connectionScreen.GetComponentInChildren<HideWhenComplete>().skip = true;
        tp.duration = tweenTime;
        tp.PlayReverse();
        tp.ResetToBeginning();
        Invoke("HideMainMenu", tweenTime);
    }

    public void BackFromConnectionTab()
    {
        HideAllButMenuAndWorkingScreens();
        mainMenuScreen.SetActive(true);
        GetComponent<MainMenuDesktop>().Init();
    }

    public void MinimizeApp()
    {
        Screen.fullScreen = !Screen.fullScreen;
    }

    public void HideMainMenu()
    {
    }

    /// <summary>
    /// Whole seconds since 1970-01-01 UTC, truncated to int.
    /// </summary>
    internal int GetCurrentUnixTime()
    {
        System.DateTime epochStart = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

        return (int) (DateTime.UtcNow - epochStart).TotalSeconds;
    }

    /// <summary>
    /// In Bluetooth mode it disconnects the device first. Then it hides the screens, clears the
    /// selection and shows user management.
    /// </summary>
    public void BackToLogin()
    {       
        
        if (isBluetooth)
        {
            transBlue.ClickedDisconnect();            
        }
       
        HideAllButMenuAndWorkingScreens();   
        ClusterSelectorTool.self.DeselectAll();

        GetComponent<UsersManagementDesktop>().Show();
    }
  
    public void CloseApp()
    {
        // Clears the wired multi-thread transport when it exists before quitting. In Bluetooth
        // mode it is null.
        lpMultiThread?.Clear();
        AppQuit();
    }

    private void AppQuit()
    {
        Application.Quit();
    }

    [SerializeField] private JsonDownloader jsonDownloader;
    /// <summary>
    /// Pairs shortCodes[i] with longCodes[i]. longCodes needs at least as many entries as
    /// shortCodes, and a repeated short code makes Dictionary.Add throw.
    /// </summary>
    public Dictionary<string, string> GetShortCodes()
    {
        var json = jsonDownloader.GetData();
        Dictionary<string, string> res = new Dictionary<string, string>();
        for (int i = 0; i < json.shortCodes.Count; i++)
        {
            res.Add(json.shortCodes[i], json.longCodes[i]);
        }
        return res;
    }


    internal Dictionary<string, int> dictOfType = new Dictionary<string, int>();
    /// <summary>
    /// Bluetooth polling period in seconds. It starts at 3 and is changed only through
    /// SetUpdateTimer in Bluetooth mode.
    /// </summary>
    private float currentUpdateTime = 3.0f;
    /// <summary>
    /// Temperature value sent with every init-test command.
    /// </summary>
    private int selectedTemperature = 6700;
    
    /// <summary>
    /// Resets serials to a single entry so that index 0 stays readable when no cluster is reported.
    /// </summary>
    void NullifyString()
    {
        serials = new string[1];
        serials[0]="";
    }

    /// <summary>
    /// One Bluetooth poll. It skips the pass while connected with commands still queued. It reads
    /// the cluster serials, updates the connection state and re-enumerates when the cluster count
    /// changes or a cluster-change flag was raised. It then marks all elements as disconnected and
    /// starts a status round at the first device, and each status reply marks its element again.
    /// </summary>
    void UpdateDeviceBT()
    {
        Debug.Log(ErrorLogger.GetTimestamp() + " :::::::::: ping");
        if (queueList.Count > 0 && isConnected)
        {
            Debug.Log("*** Cant update while queue is busy");
            return;
        }

        NullifyString();

        // GetClusters replaces serials. An empty result is padded back to one entry below.
        lpad.GetClusters(out serials);

        if (serials.Length == 0)
        {
            NullifyString();
        }

        Time.timeSinceLevelLoad.ToString();
       

        if (isDebug)
        {
            serials[0] = "connected";
        }

        bool needsConfirmDevices = false;

        if (serials[0] != "")
        {
            isConnected = true;
            if (curConnectedClusters != serials.Length)
            {
                if (isBluetooth)
                {
                    if (!isDebug)
                    {
                        lpad.SubscribeChar();
                    }
                }
                needsConfirmDevices = true;
            }

            curConnectedClusters = serials.Length;
        }
        else
        {
            // Disconnected: the queue is dropped so stale commands are not sent later. A
            // transition from connected also hides the screens and restarts scanning.
            GetComponent<SelectedDeviceDesktop>().HideGraphs();
            cntDevices = 0;
            isConnected = false;
            if (queueList.Count > 0)
            {
                queueList = new List<SendingQueueData>();
            }

            if (curConnectedClusters > 0)
            {
                GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();
                transBlue.OnScanClick();
            }


            curConnectedClusters = 0;
        }

        GetComponent<MainMenuDesktop>().DisplayConnectionStatus();

        if (IsClusterChanged)
        {
            needsConfirmDevices = true;
            IsClusterChanged = false;
        }

        if (needsConfirmDevices && isConnected)
        {
            Debug.Log("Enumerating " + serials.Length + " clusters");
            // The cluster list is emptied before enumeration, and ResultEnumerateBT adds the fresh
            // device array.
            cluster = new List<SDevice[]>();
            Debug.Log("-----------------------8");
            EnumerateBT();
        }

        GetComponent<ClusterDesktop>().FlagAllDisconnected();


        if (isConnected && cntDevices > 0)
        {
            if (isDebug) return;
            // Polling waits for the first successful enumeration to fill cluster.
            if (cluster.Count == 0) return;
            SDevice[] val0 = cluster[0];
            deviceIndex = 0;
            SDevice device = val0[deviceIndex];
            curDeviceGettingStatusUID = device.nSerial.ToString("X");
            GetDeviceStatusBT(device.nAddress);

            // In single-device mode the address-0 element is selected again whenever nothing is
            // selected.
            if (isSingleMobile)
            {

                var curElement = ClusterSelectorTool.self.GetCurrentSingleSelected();
                if (curElement == null)
                {
                    var cd = GetComponent<ClusterDesktop>();
                    cd.ClickedGadget(cd.GetZeroPlask());
                }
            }
            
        }


    }
    
   
}
