/*
 * Mirrors one test device as a UI tile. UpdateElement takes each status snapshot, loads or creates
 * the stored test record through LookForSavedData, relabels and recolors the tile, and decides
 * when to pull measurement points. Points arrive either at once from the PointsCollectorManager
 * or, in Bluetooth mode, as packets that PointsReceivedBT assembles after CollectPoints opens a
 * transfer. PreparePoints turns raw rows into the sample's point grid, assigns channel types and
 * smooths it, and CollectedPointsManageCompletedTest marks the test finished and may store a
 * cloned copy. Flags such as isRegisteredSave, previousNumPoints, oldStatus and isFinished carry
 * state between updates; SetElement and SetOffline reset them, and ErrorMailLogger builds the
 * error report sent from UpdateElement.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using TelvoMex;

/// <summary>
/// One instance backs one tile; the same component also serves tiles on the options screen, where
/// isOptionsGadget makes most data handling return early or take a shorter branch.
/// </summary>
public class GadgetElement : MonoBehaviour {
    /// <summary>
    /// An empty uid means no device is bound; Clicked checks it, and it is the key for gadgetDict,
    /// NVM, points, manufacturer and firmware lookups.
    /// </summary>
    public string uid = "";
    public string master_uid = "";
    /// <summary>
    /// Bus address handed to ReadFromDeviceBT; SetOffline zeroes it together with uid when the tile
    /// is not assigned.
    /// </summary>
    internal byte nAddress;
    /// <summary>
    /// Set by CollectedPointsManageCompletedTest; while true, UpdateElement collects no further
    /// points, and only SetElement or a non-options SetOffline clears it.
    /// </summary>
    internal bool isFinished;
    /// <summary>
    /// Highest point count already collected. -1 forces collection on the next update with any
    /// points: with -1 stored and a device reporting 5 points, 5 &gt; -1 triggers CollectPoints and
    /// 5 is stored.
    /// </summary>
    internal int previousNumPoints;
    /// <summary>
    /// Lets LookForSavedData do its work once per binding; SetElement and a non-options SetOffline
    /// clear it so the next update reloads the record.
    /// </summary>
    bool isRegisteredSave;

    /// <summary>
    /// Stays -1 until SetElement assigns a slot.
    /// </summary>
    public int positionInCluster = -1;

    /// <summary>
    /// The CurTest property only forwards to this field, so curTest and CurTest below read and
    /// write the same record.
    /// </summary>
    CompletedTests curTest;

    /// <summary>
    /// Latest snapshot stored by UpdateElement; LookForSavedData, CollectPoints, PointsReceivedBT
    /// and the finalizing step all read it.
    /// </summary>
    internal SDeviceStatus deviceStatus;
    /// <summary>
    /// Set to InProgress while the device runs and reset to Initialization by CollectPoints, so a
    /// run that ends without new points still gets one last collection in UpdateElement.
    /// </summary>
    DeviceStatus oldStatus;

    /// <summary>
    /// When false, SetOffline wipes uid, master_uid and nAddress; SetUnassigned sets it false.
    /// </summary>
    public bool isAssigned;

    public int clusterPosition;
    public bool isOnline;
    public bool isSelected;
    public UISprite bg;
    public UISprite bg_selected;

    [Space]

    public UILabel txt;

    internal int cntPoints;
    internal CompletedTests CurTest {
        get {
            return curTest;
        }

        set {
            curTest = value;
        }
    }

    /// <summary>
    /// Subscribing here and unsubscribing in OnDisable ties the options-screen handlers to the time
    /// the component is active, so re-enabling does not add a second subscription.
    /// </summary>
    void OnEnable()
    {
        MainEventManager.onLeavingOptions += HandleLeaveOptions;
		MainEventManager.onVisitingOptions += HandleVisitOptions;
    }

    void OnDisable()
    {
        MainEventManager.onLeavingOptions -= HandleLeaveOptions;
		MainEventManager.onVisitingOptions -= HandleVisitOptions;
    }

    /// <summary>
    /// Copy of isReadyToStart taken when the options screen opens and written back when it closes.
    /// </summary>
    bool oldReadyToStart = false;

    void HandleVisitOptions()
    {
        oldReadyToStart = isReadyToStart;

    }

    /// <summary>
    /// Non-options tiles drop previousNumPoints to -1 here, so the first status update after
    /// leaving options collects the full point set again.
    /// </summary>
    void HandleLeaveOptions()
    {
        if (!isOptionsGadget) {
            previousNumPoints = -1;
        }
        isReadyToStart = oldReadyToStart;
    }

    /// <summary>
    /// Reference passed to CoreDesktop Bluetooth calls and the details panel; Awake sets it and
    /// CollectPoints sets it again if it is still null.
    /// </summary>
    GadgetElement self;
    /// <summary>
    /// NVM record fetched in non-Bluetooth mode; it is set to null again when the stored time or QR
    /// code fails the validity check.
    /// </summary>
    internal SNvmInfo sinfo;

    /// <summary>
    /// Marks a tile shown on the options screen; such tiles skip saved-data loading, point
    /// collection and saving.
    /// </summary>
    internal bool isOptionsGadget;
    public GameObject workingCircle;
    public UILabel percent;
    public GameObject warningSign;
    public GameObject cartridgeSign;

    /// <summary>
    /// Raised when the device reports Error with no points for a known test;
    /// CollectedPointsManageCompletedTest reads it and clears it.
    /// </summary>
    bool _isError = false;

    // Добавление переменных на исполнителе
    // количество пакетов
    int numPacketsCollected = 0;
    // Флаг, обозначающий, что сейчас идет обмен.
    bool isTransactingPoints;
    // Количество пакетов, которые следует собрать.
    int numPacketsToCollect;
    // Добавление отправки NVM, после NVM можно начинать исследование.
    internal int readSendCounter = 0;
    internal bool isReadyToStart;

    /// <summary>
    /// Last assay status seen in non-Bluetooth mode; compared with the new one to spot a change to
    /// Injected.
    /// </summary>
    AssayStatus prevAssayStatus;

    /// <summary>
    /// All indicators start hidden; cartridgeSign is optional, which is why every use of it is
    /// null-checked.
    /// </summary>
    public void Awake()
    {
        self = this;
        workingCircle.SetActive(false);
        warningSign.SetActive(false);
        if (cartridgeSign != null)
        {
            cartridgeSign.SetActive(false);
        }

    } // void Awake

    /// <summary>
    /// Hides the finger hint in Bluetooth mode, then routes the click either to the options
    /// distributor or to the cluster, after the online rules below.
    /// </summary>
    public void Clicked()
    {
        if (CoreDesktop.Self.isBluetooth)
        {
            if (CoreDesktop.Self.finger != null)
            {
                if (CoreDesktop.Self.finger.activeInHierarchy)
                {
                    CoreDesktop.Self.finger.SetActive(false);
                }
            }
        }
        // Options tiles only forward clicks when bound to a device, and never reach the cluster
        // handler.
        if (isOptionsGadget)
        {

            if (uid != "")
            {
                OptionsManualDistrib.self.ClickedGadget(this);
            }
            return;
        }

        // Offline tiles are blocked without Bluetooth; with Bluetooth they stay clickable when a
        // uid is bound or debug mode is on.
        if (!isOnline)
        {
            if (CoreDesktop.Self.isBluetooth)
            {
                if (!CoreDesktop.Self.isDebug && uid == "")
                {
                    return;
                }
            }

            else
            {
                return; //можно нажать только на подключенные гаджеты
            }

        } // if adoptive (or big)

        // In Bluetooth mode with more than a single mobile view, the details panel is filled for
        // this tile before the cluster handles the click.
        if (CoreDesktop.Self.isBluetooth)
        {
            if (!CoreDesktop.Self.isSingleMobile)
                CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().SetData(this, false);
        }
        ClusterDesktop.Self.ClickedGadget(this);
    } // void Clicked

    public void Rover()
    {
        if (isOptionsGadget) { return; }
    }

    public void Rout()
    {
        if (isOptionsGadget) { return; }
    }

    /// <summary>
    /// Select and Deselect pair: the highlight sprite is toggled and EnlightDevice gets 6000 on
    /// select and 0 on deselect.
    /// </summary>
    public void Select()
    {
        isSelected = true;

        bg_selected.gameObject.SetActive(true);
        CoreDesktop.Self.EnlightDevice(this, 6000);
    }

    /// <summary>
    /// Shows the unassigned label with the default background and clears isAssigned; identity
    /// fields are left as they are.
    /// </summary>
    internal void SetUnassigned()
    {
        txt.text = Localization.Get("Unassigned");
        bg.color = new Color(
                 106f / 255f,
                   108f / 255f,
                147f / 255f
                );

        isAssigned = false;
    }

    public void Deselect()
    {
        isSelected = false;
        bg_selected.gameObject.SetActive(false);
        CoreDesktop.Self.EnlightDevice(this, 0);

    }

    /// <summary>
    /// Gives the tile the offline look: offline label, half alpha and the default background;
    /// isAssigned is not touched here.
    /// </summary>
    internal void SetAssigned()
    {
        txt.text = Localization.Get("Offline");
        GetComponent<UISprite>().alpha = 0.5f;
        bg.color = new Color(
                 106f / 255f,
                   108f / 255f,
                147f / 255f
                );
    } // set basic parameters, but offline

    /// <summary>
    /// Binds the tile to a device and returns it to a fresh online state; call it before
    /// UpdateElement so the reset flags take effect.
    /// </summary>
    public void SetElement(string _uid, string _master_serial, byte addr, int _positionInCluster, int _clusterPosition)
    {
        if (isOptionsGadget)
        {
            EnableDrag();
        }

        // Starting from Injected means a cartridge already in place at binding time is not treated
        // as a new insertion, so no auto-select fires on the first update.
        prevAssayStatus = AssayStatus.Injected;
        isReadyToStart = false;
        Debug.Log("Enabling element _uid=" + _uid + " _master_serial=" + _master_serial + " addr = " + addr + " _positionInCluster = " + _positionInCluster + " _clusterPosition=" + _clusterPosition);
        uid = _uid;
        master_uid = _master_serial;
        nAddress = addr;
        positionInCluster = _positionInCluster;
        clusterPosition = _clusterPosition;
        isFinished = false;
        // Clearing this makes the next UpdateElement reload or create the stored record for the
        // new uid.
        isRegisteredSave = false;
        isOnline = true;
        GetComponent<UISprite>().alpha = 1.0f;
    }

    /// <summary>
    /// Returns the tile to the offline look and hides its indicators, deselecting it if needed.
    /// </summary>
    public void SetOffline()
    {
        if (cartridgeSign != null)
        {
            cartridgeSign.SetActive(false);
        }
        // Options tiles only change appearance and keep their identity and flags.
        if (isOptionsGadget)
        {

            isOnline = false;
            bg.color = new Color(
                  106f / 255f,
                    108f / 255f,
                 147f / 255f
                 );
            GetComponent<UISprite>().alpha = 0.5f;
            txt.text = Localization.Get("Offline");
            workingCircle.SetActive(false);
            warningSign.SetActive(false);
            if (this.isSelected)
                this.Deselect();
        } else
        {
            isRegisteredSave = false;
            isOnline = false;
            isFinished = false;
            bg.color = new Color(
                 106f / 255f,
                   108f / 255f,
                147f / 255f
                );
            GetComponent<UISprite>().alpha = 0.5f;
            txt.text = Localization.Get("Offline");
            // Only unassigned tiles lose their device identity; assigned ones keep uid and address
            // so the same slot can come back online.
            if (isAssigned == false)
            {
                uid = "";
                master_uid = "";
                nAddress = 0;
            }
            // Dropping the record forces LookForSavedData, once re-armed, to fetch it again from
            // storage.
            CurTest = null;
            workingCircle.SetActive(false);
            warningSign.SetActive(false);
            if (isSelected)
                Deselect();

        } //if BIG or ADOPTIVE

    }

    /// <summary>
    /// Runs once per binding because of isRegisteredSave. Fetches the record for uid from
    /// gadgetDict or creates one, then requests NVM data over Bluetooth or loads the preset from
    /// stored NVM otherwise.
    /// </summary>
    void LookForSavedData()
    {
        if (isOptionsGadget) { return; }
        if (isRegisteredSave) { return; }

        // Reset so the first update after binding collects whatever points the device already
        // holds.
        previousNumPoints = -1;


        isRegisteredSave = true;
        warningSign.SetActive(false);
        CurTest = null;
        // A stored record without a sample gets an empty one: four threshold slots, start time now
        // in UTC, a zero-row grid of four columns, and the current user name or "User".
        if (MainDataStorage.self.progress.gadgetDict.ContainsKey(uid))
        {
            CurTest = MainDataStorage.self.progress.gadgetDict[uid];

            if (CurTest.sample == null)
            {

                Sample s = new Sample();
                s.ThresholdTimes = new DateTimeOffset?[4];
                s.DateTimeStart = new DateTime?(DateTime.UtcNow);
                s.Id = uid;
                s.Points = new Point[0, 4];

                if (MainDataStorage.self.progress.currentUser != null)
                {
                    s.User = MainDataStorage.self.progress.currentUser.username;

                }
                else
                {
                    s.User = "User";
                }

                CurTest.sample = s;
            }
        } else
        {
            Debug.Log("::: LookForSavedData... Adding new test!");
            // A new record counts as known when the first status seen is Finished or InProgress;
            // that flag later decides whether the test is saved.
            CurTest = new CompletedTests();
            CurTest.id = uid;
            CurTest.cartridgeID = Localization.Get("Not set");
            CurTest.cntPoints = 0;
            if (deviceStatus.status == DeviceStatus.Finished || deviceStatus.status == DeviceStatus.InProgress)
            {
                curTest.knownTest = true;
            }

            // The new record is announced to CoreDesktop before any points are collected.
            CoreDesktop.Self.TestStartedSaveResults(this);
        }

		// In Bluetooth mode the NVM read is requested from the device and the method returns, so
		// the preset loading below only runs without Bluetooth.
		if (CoreDesktop.Self.isBluetooth)
		{
            readSendCounter = 0;
			CoreDesktop.Self.ReadFromDeviceBT(nAddress, self);
			return;
		}

        sinfo = CoreDesktop.Self.NvmCollectorManager.GetNvm(uid);
            if (sinfo != null && sinfo.ID != null)
			{
                Debug.Log("+++++LookForSavedData");
                // NUL characters are removed from both strings before the ID is stored or the QR
                // code parsed.
                sinfo.ID = sinfo.ID.Replace("\0", string.Empty);
				sinfo.QrCode = sinfo.QrCode.Replace("\0", string.Empty);

			// The QR code is used only for Finished, InProgress, Error caused by user
			// interruption, or Warning with progress above zero; in other states sinfo is kept but
			// nothing is copied.
			bool correctQr = false;


			if (deviceStatus.status == DeviceStatus.Finished)
			{
				correctQr = true;
			}
			else if (deviceStatus.status == DeviceStatus.Error)
			{
				if (deviceStatus.Flags.HasFlag(Flag.UserInterrupted))
				{
					correctQr = true;
				}
			}
			else if (deviceStatus.status == DeviceStatus.InProgress)
			{
                correctQr = true;
			}
			else if (deviceStatus.status == DeviceStatus.Warning && (deviceStatus.uPercentComplete) > 0)
			{
				correctQr = true;
			}


			if (correctQr)
			{
				// Both a positive TimeUTC and a QR code that passes CheckValidity are needed;
				// failing either leaves the record untouched and clears sinfo.
				bool checkValidity = true;
				if (sinfo.TimeUTC > 0)
				{
					char[] ch = sinfo.QrCode.ToCharArray();
					if (!new WizardCodeParser().CheckValidity(ch))
					{
						checkValidity = false;
					}
				}
                else
				{
					checkValidity = false;
				}

				if (checkValidity)
				{
					curTest.cartridgeID = sinfo.ID;
					// The NVM time is cast to int when stored as timeDateUnix.
					curTest.timeDateUnix = (int)sinfo.TimeUTC;

					// Loads preset settings
					WizardCodeParser qrParser = new WizardCodeParser();
					qrParser.Init();

					WizardSelectedPreset wizardSelectedPreset;

					qrParser.ParseCode(sinfo.QrCode, out wizardSelectedPreset);
					curTest.preset = wizardSelectedPreset;

					curTest.treshhold = wizardSelectedPreset.threshold;
					curTest.ampTime = wizardSelectedPreset.ampTime;
					curTest.type1 = wizardSelectedPreset.channel1;
					curTest.type2 = wizardSelectedPreset.channel2;
					curTest.type3 = wizardSelectedPreset.channel3;
					curTest.type4 = wizardSelectedPreset.channel4;
				}
                else
				{
					sinfo = null;
				}

			}

		}
    }

    /// <summary>
    /// Handles one status snapshot: reset indicators, load the record, set colors and cartridge
    /// sign, report errors, collect or finalize points, then set the label from the status.
    /// </summary>
    public void UpdateElement(SDeviceStatus _deviceStatus)
    {
        // 2ю фигню убираем
        workingCircle.SetActive(false);
        warningSign.SetActive(false);

        // Картридж добавим "по умолчанию"
        if (cartridgeSign != null)
        {
            cartridgeSign.SetActive(false);
        }

        deviceStatus = _deviceStatus;
        // Must run before anything below, because it creates CurTest on first use and arms
        // previousNumPoints.
        LookForSavedData();
        if ((CurTest == null) && (!isOptionsGadget))
        {
            Debug.Log("::::  CRITICAL error! curtest = null");
        }
        if (!isOptionsGadget)
        {
            CurTest.deviceStatus = _deviceStatus;
        }

        // Every update marks the tile online and resets the background; the status switch below
        // may override the color.
        isOnline = true;
        bg.color = new Color(
                  106f / 255f,
                    108f / 255f,
                 147f / 255f
                 );

        // некоторое управление значком-флажком.
        if (CoreDesktop.Self.isBluetooth)
        {
            // In Bluetooth mode the cartridge sign appears for AssayStatus.Out on options tiles as
            // well.
            if (deviceStatus.assayStatus == AssayStatus.Out)
            {
                if (cartridgeSign != null)
                {
                    cartridgeSign.SetActive(true);
                }
            }

        }

        else
        {
            if(!isOptionsGadget)
            {
                if (deviceStatus.assayStatus == AssayStatus.Out)
                {
                    if (cartridgeSign != null)
                    {
                        cartridgeSign.SetActive(true);
                    }
                }

				// A change to Injected selects this tile automatically, unless debug mode is on or
				// a single tile is already selected.
				if (deviceStatus.assayStatus == AssayStatus.Injected && prevAssayStatus != deviceStatus.assayStatus)
				{
                    Debug.Log("::: CARTRIDGE INSERTED!");
					if (!CoreDesktop.Self.isDebug)
					{
                        if (ClusterSelectorTool.self.GetCurrentSingleSelected() == null) {
							CoreDesktop.Self.GetComponent<ClusterDesktop>().ClickedGadget(this);
						}
					}

				} // if got cartridge

                // Updated on every non-options update so only the transition to Injected counts.
                prevAssayStatus = deviceStatus.assayStatus;


            } // !isOptionsGadget
        } // BigScreen
        if (!isOptionsGadget) 
        {
            // isErrorSaved limits the report to once per record; user-interrupted errors set the
            // flag but send no mail.
            if ((deviceStatus.status == DeviceStatus.Error) && (!curTest.isErrorSaved))
            {
                curTest.isErrorSaved = true;

                if (!deviceStatus.Flags.HasFlag(Flag.UserInterrupted))
                {
                    new ErrorMailLogger().SendError(deviceStatus, curTest, uid);

                }
            }
				
            if (deviceStatus.uCntPoints > 0)
            {
				if (!isFinished)
				{

					// New points arrived. Example: stored 12, device reports 15, so 15 becomes the
					// stored count and points are collected; a report of 15 again falls to the
					// else branch.
					if (deviceStatus.uCntPoints > previousNumPoints)
					{
						previousNumPoints = deviceStatus.uCntPoints;
						CollectPoints();
						if (deviceStatus.uCntPoints == 1)
						{ // first point, renew points send NVM info just to be sure to don't have old one in current test
							CoreDesktop.Self.TestStartedSaveResults(this);
                            CoreDesktop.Self.ResendNVM(this);
                        }
                    }
					else
					{
						// No new points, but the device left InProgress for Available, Ready or
						// Finished, so a final collection closes the run; CollectPoints resets
						// oldStatus, so this fires once.
						if ((oldStatus == DeviceStatus.InProgress)
							&&
							((deviceStatus.status == DeviceStatus.Available) || (deviceStatus.status == DeviceStatus.Ready) || (deviceStatus.status == DeviceStatus.Finished))
						)
						{
							CollectPoints();
						}
					}

				} // if (!isFinished)

			} else
            {
				// Without points, an Error on a known, unfinished test is finalized directly with
				// the error flag raised.
				if ((deviceStatus.status == DeviceStatus.Error) && (!isFinished) && CurTest.knownTest)
				{
					_isError = true;

					CollectedPointsManageCompletedTest();

				}

			} // got points - collect

		} // non options only

        // The manufacturer string gets an "ID: " prefix only when non-empty; it is shown only in
        // Bluetooth multi-device mode.
        string mstr = CoreDesktop.Self.GetManuf(uid);
        if (mstr.Length > 0) { mstr = "ID: " + mstr; }
        

            switch (deviceStatus.status)
            {
            case DeviceStatus.Warning:
                txt.text = Localization.Get("Warning");
                bg.color = new Color(232f / 255f,     72f / 255f,     85f / 255f);
                break;
            case DeviceStatus.Available:
                txt.text = Localization.Get("Available");


                bg.color = new Color(90f / 255f, 120f / 255f, 255f / 255f);



                break;
            // Without Bluetooth, "Ready" is shown only when the record exists with a non-empty
            // cartridge ID; otherwise, and always with Bluetooth, the label reads "Available".
            case DeviceStatus.Ready:
                bg.color = new Color(90f / 255f, 120f / 255f, 255f / 255f);

                if (!CoreDesktop.Self.isBluetooth)
                {
                    txt.text = Localization.Get("Ready");
                    if (CurTest != null)
                    {
                        if ((CurTest.cartridgeID == null) || (CurTest.cartridgeID == ""))
                        {


                            txt.text = Localization.Get("Available");
                        }

                    }
                    else
                    {
                        txt.text = Localization.Get("Available");
                    }
                }
                else
                {
                    txt.text = Localization.Get("Available");
                }

                break;

            case DeviceStatus.InProgress:
                if (!isOptionsGadget)
                {
                    workingCircle.SetActive(true);
                    // uPercentComplete counts tenths of a percent here: 145 displays as "14.5%".
                    percent.text = (deviceStatus.uPercentComplete / 10.0f).ToString() + "%";
                }
                // Remembered so the next update can detect the end of the run.
                oldStatus = deviceStatus.status;
                // Rounded down to whole percent: 145 gives 14, which is above 13 and triggers the
                // warning check; 139 gives 13 and does not.
                int pers = Mathf.FloorToInt(deviceStatus.uPercentComplete / 10.0f);
                Debug.Log("pers = " + pers.ToString());
                if (pers > 13)
                {
                    CheckForWarning();
                }
                txt.text = Localization.Get("In progress");
                bg.color = new Color(189f / 255f, 214f / 255f, 0f / 255f);

                break;
            // Finished keeps the background set at the top of this method and only adds the
            // warning check.
            case DeviceStatus.Finished:
                txt.text = Localization.Get("Completed");
                CheckForWarning();
                break;
            case DeviceStatus.Error:
                CheckForWarning();
                txt.text = "[b]" + Localization.Get("Error") + "[/b]";
                bg.color = new Color(232f / 255f, 72f / 255f, 85f / 255f);
                break;
            // These three statuses leave the label from the previous update, while the background
            // stays the default set above.
            case DeviceStatus.Initialization:
                break;
            case DeviceStatus.Maintenance:
                break;
            case DeviceStatus.FirmwareUpdate:
                break;
            // Any status not listed gets the warming-up label.
            default:
                txt.text = Localization.Get("short warming up");
                break;
            }

            // Bluetooth multi-device mode puts the manufacturer line above the status text.
            if ((CoreDesktop.Self.isBluetooth) && (!CoreDesktop.Self.isSingleMobile))
            {
                txt.text = mstr + "\n" + txt.text;
            }

    } // UpdateElement

    /// <summary>
    /// Shows the warning sign when VirusChecker returns at least one channel type for the record's
    /// sample; without sample points nothing happens. The sign is only shown here, since
    /// UpdateElement hides it at the start of each update.
    /// </summary>
    private void CheckForWarning() {
        if(this.CurTest != null && this.CurTest.sample != null &&
            this.CurTest.sample.Points != null && this.CurTest.sample.Points.Length > 0) {
            bool virusFound = false;

            CompletedTests.AnalizType type1 = this.CurTest.type1;
            CompletedTests.AnalizType type2 = this.CurTest.type2;
            CompletedTests.AnalizType type3 = this.CurTest.type3;
            CompletedTests.AnalizType type4 = this.CurTest.type4;

            List<CompletedTests.AnalizType> types;
            VirusChecker.CheckIfIsVirus(this.CurTest, type1, type2, type3, type4, out virusFound, out types);

            if(types.Count > 0) {
                this.SetWarning();
            }
        }
    }
    private void SetWarning() {
        warningSign.SetActive(true);
    }


    // было представление для dragdrop
    public void StartDragging()
    {
        if (isAssigned)
            Debug.Log("StartDragging element");
    }

    /// <summary>
    /// Only assigned tiles schedule SetNewPosition; the delay is explained in the comment on the
    /// Invoke line.
    /// </summary>
    public void EndDragging()
    {
        if (isAssigned)
        {
            Debug.Log("endDragging element");
            Invoke("SetNewPosition", 0.05f); //это, конечно, костыль. Улучшать свойство Y в TweenPosition длится 0,25 - поэтому вызов функции делаем в конце.
        }
    }

    /// <summary>
    /// Only options tiles report a new position to the options distributor.
    /// </summary>
    public void SetNewPosition()
    {
        if (!isOptionsGadget)
            return;
        OptionsManualDistrib.self.PositionChangedInCluster(this);
    }

    /// <summary>
    /// Turns off the tile's UIDragDropItem component; EnableDrag turns it back on, and SetElement
    /// calls that for options tiles.
    /// </summary>
    internal void DisableDrag()
    {
        GetComponent<UIDragDropItem>().enabled = false;
    }

    internal void EnableDrag()
    {
        GetComponent<UIDragDropItem>().enabled = true;
    }

    /// <summary>
    /// Starts point collection. Bluetooth opens a packet transfer finished by PointsReceivedBT;
    /// otherwise points are read at once, prepared, and the test is finalized when the device state
    /// shows the run is over.
    /// </summary>
    public void CollectPoints()
    {
        if (isOptionsGadget)
        {
            return;
        }

        // Clearing oldStatus stops UpdateElement from requesting the end-of-run collection again.
        oldStatus = DeviceStatus.Initialization;

        if (self == null)
        {
            self = this;
        }

        if (CoreDesktop.Self.isBluetooth)
        {
            numPacketsToCollect = CoreDesktop.Self.GetPointsBT(self); // вызов не блокирующий, ответ прилетит позднее - в PointsReceivedBT

            // The buffers and the transaction flag change only when at least one packet is
            // expected; with zero, nothing is opened.
            if( numPacketsToCollect > 0)
            {
                

                Debug.Log("::Trying to get " + numPacketsToCollect + " packets");

                numPacketsCollected = 0;
                isTransactingPoints = true;

                pointsPackets = new List<ushort[,]>();
                pointsPacketsLength = new List<int>();
            }

        }
        else
        {

            points = CoreDesktop.Self.PointsCollectorManager.GetGadgetPoints(uid);
            // cntPoints takes the device count here, but PreparePoints recomputes it from the
            // array size.
            cntPoints = deviceStatus.uCntPoints;
            PreparePoints();
            // An errored or finished run is finalized right after its points are prepared.
            if ((deviceStatus.status == DeviceStatus.Error) || (deviceStatus.status == DeviceStatus.Finished))
            {
                CollectedPointsManageCompletedTest();
            }
            if (deviceStatus.status == DeviceStatus.Available || deviceStatus.status == DeviceStatus.Ready)
            {

                // An Available or Ready device is finalized only when the dictOfType entry for
                // this uid equals 1.
                if (CoreDesktop.Self.dictOfType.ContainsKey(uid))
                {
                    if (CoreDesktop.Self.dictOfType[uid] == 1)
                    {
                        CollectedPointsManageCompletedTest();

                    }
                }

            }
        }
    }
    //Странным образом CollectedPointsManageCompletedTest может вызываться до сбора всех точек, поэтому нужно финал сохранения бить на 2 части, финал будет вызывать это в том числе.
    public void CalledEndCollectAndSavePoints()
    {
        // Reuses the points already held, with no new fetch; nothing happens while the device
        // reports zero points.
        if (deviceStatus.uCntPoints > 0)
        {
            PreparePoints();
            CollectedPointsManageCompletedTest();
        }
    }


    //функция, которая вызывается асинхронно при получении какого-либо количества данных
    internal void PointsReceivedBT(ushort[,] _points, int _cntPoints)
    {
        if (isTransactingPoints)
        {
            pointsPackets.Add(_points);
            // Each row holds four channel values, so a packet with 80 values adds 20 rows.
            pointsPacketsLength.Add(_points.Length / 4);
            numPacketsCollected++;
            Debug.Log("::Got packets " + numPacketsCollected + " of " + numPacketsToCollect);

            if (numPacketsCollected == numPacketsToCollect)
            {
                Debug.Log("::Completed collecting points. Starting parsing data");
                isTransactingPoints = false;

                // Total rows across all packets sizes the joined array: packets of 20, 20 and 20
                // rows give a 60 by 4 array.
                int totalPoints = 0;
                foreach(int i in pointsPacketsLength)
                {
                    totalPoints += i;
                }

                points = new ushort[totalPoints, 4];

                int offset = 0;

                // Packets are drained in arrival order and packet number k is written from row
                // 20*k, so three 20-row packets fill rows 0 to 19, 20 to 39 and 40 to 59.
                while(pointsPackets.Count > 0)
                {
                    ushort[,] curPoints = pointsPackets[0];

                    int l = pointsPacketsLength[0];

                    pointsPackets.RemoveAt(0);
                    pointsPacketsLength.RemoveAt(0);

                    for (int i = 0; i < l; i++)
                    {
                        points[i + offset * 20, 0] = curPoints[i, 0];
                        points[i + offset * 20, 1] = curPoints[i, 1];
                        points[i + offset * 20, 2] = curPoints[i, 2];
                        points[i + offset * 20, 3] = curPoints[i, 3];
                    }

                    offset++;

                }

                // Zeroed here because PreparePoints derives the count from the joined array.
                cntPoints = 0;

                PreparePoints();

                // An InProgress device leaves the record open; the other listed states close it.
                if ((deviceStatus.status == DeviceStatus.Available) || (deviceStatus.status == DeviceStatus.Ready) || (deviceStatus.status == DeviceStatus.Error) || (deviceStatus.status == DeviceStatus.Finished))
                {
                    CollectedPointsManageCompletedTest();
                }
            }
        }
        else
        {
            // Packets arriving with no open transfer, or after PointsCancelledBT, are logged and
            // dropped.
            Debug.Log("Received Points But didn't expect that");
        }
    } // BLE & isTransactingPoints

    /// <summary>
    /// Converts the raw points array into CurTest.sample.Points, sets the threshold and channel
    /// types, and smooths the sample through the shared CoreDesktop collection. Returns early when
    /// there is no record or no points array.
    /// </summary>
    void PreparePoints()
    {
        if (CurTest == null)
        {
            Debug.Log(ErrorLogger.GetTimestamp() + " ::ERROR IN PREPARE POINTS!");
            return;

        }
        // With no points array, the sample only gets an empty grid if it had none or an empty one;
        // an existing grid is kept.
        if (points == null)
        {

            if (CurTest.sample.Points != null)
            {
                if (CurTest.sample.Points.Length == 0)
                {
                    cntPoints = 0;
                    CurTest.sample.Points = new Point[cntPoints, 4];
                }

            }
            else
            {
                cntPoints = 0;
                CurTest.sample.Points = new Point[cntPoints, 4];
            }

            return;
        }


        // A 30 by 4 array has Length 120, giving 30 rows; the initial 1 by 1 array gives 0.
        cntPoints = points.Length / 4; //cntPoints always = points/4


        if (CurTest.sample == null)
        {
            Debug.Log(ErrorLogger.GetTimestamp() + " ::Error in prepare points - CurTest.sample==null");
            return;
        }
        // A non-empty grid is kept when no rows are available, so an empty read never wipes
        // earlier points.
        if ((CurTest.sample.Points != null) && (CurTest.sample.Points.Length > 0))
        {
            if (cntPoints == 0)
            {
                return;
            }

        }


        CurTest.cntPoints = cntPoints;


        // The grid is rebuilt from scratch on every call, so the old points are replaced, not
        // appended to.
        CurTest.sample.Points = new Point[cntPoints, 4];
        Debug.Log(ErrorLogger.GetTimestamp() + "dbg:: *** PREPARING POINTS ***");

        for (int i = 0; i < cntPoints; i++)
        {
            // X is the row index, Y starts at 0 and RawY holds the raw reading for that channel.
            CurTest.sample.Points[i, 0] = new Point
            {
                X = i,
                Y = 0,
                RawY = points[i, 0],
            };

            CurTest.sample.Points[i, 1] = new Point
            {
                X = i,
                Y = 0,
                RawY = points[i, 1],
            };

            CurTest.sample.Points[i, 2] = new Point
            {
                X = i,
                Y = 0,
                RawY = points[i, 2],
            };

            CurTest.sample.Points[i, 3] = new Point
            {
                X = i,
                Y = 0,
                RawY = points[i, 3],
            };
        }

        if (CurTest.sample.Points.Length > 0)
        {

            // The threshold comes from the record, where LookForSavedData may have copied it from
            // the preset.
            CurTest.sample.Threshold = CurTest.treshhold;
            Debug.Log("::Smoothing points");
                CurTest.sample.Channels = new ChannelType[4];

                // Channel types come from the parsed preset when one exists, else from type1 to
                // type4; each AnalizType maps to the ChannelType of the same name, covid to
                // Covid19, and anything else to none.
                if (curTest.preset == null)
                {
                CoreDesktop.Self.DebugPublish("curTest.preset = null!!!!!!!",true);
                switch (CurTest.type1)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[0] = ChannelType.none;
                            break;

                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[0] = ChannelType.Covid19;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[0] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[0] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[0] = ChannelType.IPC;
                            break;
                case CompletedTests.AnalizType.GBS:
                    CurTest.sample.Channels[0] = ChannelType.GBS;
                    break;
                case CompletedTests.AnalizType.CT:
                    CurTest.sample.Channels[0] = ChannelType.CT;
                    break;
                case CompletedTests.AnalizType.NG:
                    CurTest.sample.Channels[0] = ChannelType.NG;
                    break;
                case CompletedTests.AnalizType.MTB:
                    CurTest.sample.Channels[0] = ChannelType.MTB;
                    break;
                case CompletedTests.AnalizType.MG:
                    CurTest.sample.Channels[0] = ChannelType.MG;
                    break;


                default:
                            CurTest.sample.Channels[0] = ChannelType.none;
                            break;
                    }




                switch (CurTest.type2)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[1] = ChannelType.none;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[1] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[1] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[1] = ChannelType.Covid19;
                            break;
                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[1] = ChannelType.IPC;
                            break;
                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[1] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[1] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[1] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[1] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[1] = ChannelType.MG;
                        break;
                    
                default:
                            CurTest.sample.Channels[1] = ChannelType.none;
                            break;
                    }



                switch (CurTest.type3)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[2] = ChannelType.none;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[2] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[2] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[2] = ChannelType.Covid19;
                            break;

                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[2] = ChannelType.IPC;
                            break;
                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[2] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[2] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[2] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[2] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[2] = ChannelType.MG;
                        break;
                    default:
                            CurTest.sample.Channels[2] = ChannelType.none;
                            break;
                    }

                switch (CurTest.type4)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[3] = ChannelType.none;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[3] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[3] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[3] = ChannelType.Covid19;
                            break;
                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[3] = ChannelType.IPC;
                            break;

                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[3] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[3] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[3] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[3] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[3] = ChannelType.MG;
                        break;

                    default:
                            CurTest.sample.Channels[3] = ChannelType.none;
                            break;
                    }

                } else
                {                
                switch (curTest.preset.channel1)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[0] = ChannelType.none;
                            break;

                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[0] = ChannelType.Covid19;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[0] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[0] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[0] = ChannelType.IPC;
                            break;
                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[0] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[0] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[0] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[0] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[0] = ChannelType.MG;
                        break;
                    default:
                            CurTest.sample.Channels[0] = ChannelType.none;
                            break;
                    }




                switch (curTest.preset.channel2)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[1] = ChannelType.none;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[1] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[1] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[1] = ChannelType.Covid19;
                            break;
                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[1] = ChannelType.IPC;
                            break;
                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[1] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[1] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[1] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[1] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[1] = ChannelType.MG;
                        break;

                    default:
                            CurTest.sample.Channels[1] = ChannelType.none;
                            break;
                    }



                switch (curTest.preset.channel3)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[2] = ChannelType.none;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[2] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[2] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[2] = ChannelType.Covid19;
                            break;

                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[2] = ChannelType.IPC;
                            break;

                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[2] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[2] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[2] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[2] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[2] = ChannelType.MG;
                        break;
                    default:
                            CurTest.sample.Channels[2] = ChannelType.none;
                            break;
                    }

                switch (curTest.preset.channel4)
                    {
                        case CompletedTests.AnalizType.none:
                            CurTest.sample.Channels[3] = ChannelType.none;
                            break;
                        case CompletedTests.AnalizType.fluA:
                            CurTest.sample.Channels[3] = ChannelType.FluA;
                            break;
                        case CompletedTests.AnalizType.fluB:
                            CurTest.sample.Channels[3] = ChannelType.FluB;
                            break;
                        case CompletedTests.AnalizType.covid:
                            CurTest.sample.Channels[3] = ChannelType.Covid19;
                            break;
                        case CompletedTests.AnalizType.IPC:
                            CurTest.sample.Channels[3] = ChannelType.IPC;
                            break;

                    case CompletedTests.AnalizType.GBS:
                        CurTest.sample.Channels[3] = ChannelType.GBS;
                        break;
                    case CompletedTests.AnalizType.CT:
                        CurTest.sample.Channels[3] = ChannelType.CT;
                        break;
                    case CompletedTests.AnalizType.NG:
                        CurTest.sample.Channels[3] = ChannelType.NG;
                        break;
                    case CompletedTests.AnalizType.MTB:
                        CurTest.sample.Channels[3] = ChannelType.MTB;
                        break;
                    case CompletedTests.AnalizType.MG:
                        CurTest.sample.Channels[3] = ChannelType.MG;
                        break;

                    default:
                            CurTest.sample.Channels[3] = ChannelType.none;
                            break;
                    }

                }

                               
               // Smoothing goes through the shared CoreDesktop samples collection: it is cleared,
               // given this sample, smoothed, and the result is read back from Instances[0] and
               // removed. The code relies on Clear followed by Add leaving this sample at index 0.
               CoreDesktop.Self.samples.Clear();
                CoreDesktop.Self.samples.Add(CurTest.sample);
                CoreDesktop.Self.samples.Smooth(0);
                CurTest.sample = CoreDesktop.Self.samples.Instances[0];
                CoreDesktop.Self.samples.Instances.Remove(CurTest.sample);

            Debug.Log (ErrorLogger.GetTimestamp () + " curTest.sample.Points/4 = " + (CurTest.sample.Points.Length / 4).ToString ());
        }
    } // prepare points

    /// <summary>
    /// Closes a run: marks the tile finished, sets the record status and counts, refreshes the
    /// Bluetooth details view, then saves a clone to the archive in Bluetooth mode or through
    /// TestSaver otherwise.
    /// </summary>
    void CollectedPointsManageCompletedTest()
    {
        Debug.Log(ErrorLogger.GetTimestamp() + " ::end Completed test or got error. Managing to save data");
        // Set before any early return so UpdateElement stops collecting points for this binding.
        isFinished = true;
        // The local flag joins the stored error with the current status, and the field is cleared
        // so the next run starts clean.
        bool _isError = this._isError || deviceStatus.status == DeviceStatus.Error;
        this._isError = false;


        if (curTest == null)
        {
            Debug.Log("::: CRITICAL ERROR! curtest==null");
            return;
        }



        // Count is grid size over four: 120 entries give 30 points; a missing or empty grid gives
        // 0.
        curTest.cntPoints = 0;
        if ((curTest.sample != null) && (curTest.sample.Points != null) && (curTest.sample.Points.Length) > 0)
        {
            curTest.cntPoints = curTest.sample.Points.Length / 4;
        }

        // The details panel is refreshed when there is one device, or when this tile is the
        // current single selection; dispErr makes it show the error instead of the graph.
        if (CoreDesktop.Self.isBluetooth)
        {
            bool dispErr = false; // if error occured do not display points on graph, display error instead
            if (_isError)
                dispErr = true;
            if (CoreDesktop.Self.cntDevices > 1)
            {

                GadgetElement ge = ClusterSelectorTool.self.GetCurrentSingleSelected();
                if (ge != null)
                {
                    if (ge.uid == uid)
                    {
                        CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().SetData(self, dispErr);
                        CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().UpdateWorkingData();
                    }
                }

            }
            else
            {
                CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().SetData(self, dispErr);
                CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().UpdateWorkingData();
            }
        }

        // A user-aborted status is kept; any other becomes error or completed.
        if (curTest.status != CompletedTests.TestStatus.user_aborted)
        {
            if (_isError)
            {
                curTest.status = CompletedTests.TestStatus.error;
            }
            else
            {
                curTest.status = CompletedTests.TestStatus.completed;
            }
        }


        // All four results start at 0.
        curTest.res1 = curTest.res2 = curTest.res3 = curTest.res4 = 0;
        // computing of results
        if (CoreDesktop.Self.isBluetooth)
        {

            // A test counts as a duplicate when an archived test has the same deviceID and
            // timeDateUnix.
            bool haveDubsRes = false;
            foreach (CompletedTests oldTest in MainDataStorage.self.progress.completedTests)
            {
                if ((oldTest.deviceID == curTest.deviceID) && (oldTest.timeDateUnix == curTest.timeDateUnix))
                {
                    haveDubsRes = true;
                }
            }



            Debug.Log(ErrorLogger.GetTimestamp() + " ::end Decide to save or not");

            curTest.deviceStatus = deviceStatus; //не понятно, правильно ли это норм
            //сохранить только те тесты, у которых есть с zero больше нуля - кроме того, тесты не должны дублироваться - и не должен быть Error тест начат ранее (проверить, как дублируют результаты)

            if (curTest.cntPoints > 0)
            {
                Debug.Log(":: Unknown test, but got points. Looking for dubs!");
                // With points, a non-duplicate is archived if the test is known or saveAllTests is
                // on; the clone is flagged with showMarker, the progress is saved, and the details
                // view opens it and calls ClickedPDF.
                if (!haveDubsRes)
                {

                    if (curTest.knownTest || MainDataStorage.self.basicParamsData.saveAllTests)
                    {
                        Debug.Log("CurTest.knownTest = " + curTest.knownTest + " and basicParamsData.saveAllTests = " + MainDataStorage.self.basicParamsData.saveAllTests);
                        Debug.Log(":: saving = found no dubs!");

                        TestCloner tCloner = new TestCloner();
                        // The archive receives a clone from TestCloner, not the live record that
                        // keeps changing with later updates.
                        CompletedTests ct2 = tCloner.CloneTest(curTest);

                        ct2.showMarker = true;
                        MainDataStorage.self.progress.completedTests.Add(ct2);
                        MainDataStorage.self.SaveGameProgress();
                        CoreDesktop.Self.GetComponent<DetailsDesktop>().Init(ct2, true);

                        CoreDesktop.Self.GetComponent<DetailsDesktop>().ClickedPDF();
                    } else
                    {
                        Debug.Log("CurTest.knownTest || MainDataStorage.self.basicParamsData.saveAllTests = " + curTest.knownTest + "  " + MainDataStorage.self.basicParamsData.saveAllTests);
                    }

                }
                else
                {
                    Debug.Log(" :: found points but found dubs, do not save!");

                }


            }
            else
            {

                // Without points, only a known, non-duplicate test is archived, and no details
                // view or PDF follows.
                if (!haveDubsRes)
                {
                    if (curTest.knownTest)
                    {
                        Debug.Log(" :: Test is known but has no points and no dubs!. Saving");
                        //save test to list
                        TestCloner tCloner = new TestCloner();
                        CompletedTests ct2 = tCloner.CloneTest(curTest);

                        ct2.showMarker = true;
                        MainDataStorage.self.progress.completedTests.Add(ct2);
                        MainDataStorage.self.SaveGameProgress();
                    }
                    else
                    {
                        Debug.Log(":: Test is known but dubs found. Not saving");
                    }
                }
            }
            // The archive marker button is recalculated after every Bluetooth finalization,
            // whether or not anything was saved.
            CoreDesktop.Self.GetComponent<MainMenuDesktop>().RecalculateArchiveMarkButton();
        } else
        {

            try
            {
                bool fr = false;
                // Only the first save of a record passes true to SaveTest; isLisSaved is set on
                // the record and on its gadgetDict entry, and the progress is saved.
                if (!curTest.isLisSaved)
                {
                    fr = true; //первый сейв - ставим ldbus_data_ready
                    curTest.isLisSaved = true;
                    if (MainDataStorage.self.progress.gadgetDict.ContainsKey(uid))
                    {
                        MainDataStorage.self.progress.gadgetDict[uid].isLisSaved = true;
                        MainDataStorage.self.SaveGameProgress();
                    }

                }

                TestCloner tCloner = new TestCloner();
                CompletedTests ct2 = tCloner.CloneTest(CurTest);

                TestSaver saver = new TestSaver();
                // Any exception from flagging, cloning or saving is caught below and only logged,
                // so the tile stays finished either way.
                saver.SaveTest(fr, null, ct2);
            }
            catch
            {
                Debug.Log("Error! Unable to save results to file! Sorry.");
            }
        }



    } // CollectedPointsManageCompletedTest

    /// <summary>
    /// Closes the transfer flag only; packets already buffered stay until the next CollectPoints
    /// replaces the lists.
    /// </summary>
    internal void PointsCancelledBT()
    {
        isTransactingPoints = false;
    }

    /// <summary>
    /// Packet buffers for an open Bluetooth transfer, with the row count of each packet kept at the
    /// same index.
    /// </summary>
    private List<ushort[,]> pointsPackets = new List<ushort[,]>();
    private List<int> pointsPacketsLength = new List<int>();
    /// <summary>
    /// Starts as a 1 by 1 array, not null, so PreparePoints takes the counting path and gets 0 rows
    /// from it.
    /// </summary>
    internal ushort[,] points = new ushort[1, 1];

} // GadgetElement

/// <summary>
/// Builds a plain-text report of a device error and hands it to the MailSender on CoreDesktop's
/// logger object and to ErrorLogger.
/// </summary>
public class ErrorMailLogger {

	internal void SendError(SDeviceStatus deviceStatus, CompletedTests curTest, string uid)
	{
		string mailBody = "\n*******\n";
		mailBody += "Got error!\n";
        mailBody += "device id = " + curTest.deviceID + "\n";
        mailBody += "device # = " + CoreDesktop.Self.GetManuf(uid) + "\n";
        mailBody += "deviceStatus.uPercentBatteryCharge = " + deviceStatus.uPercentBatteryCharge + "\n";

        // Counters and codes are written in hexadecimal, so 255 appears as FF.
        mailBody += "deviceStatus.uSecFromStart = " + deviceStatus.uSecFromStart.ToString("X") + "\n";
        mailBody += "deviceStatus.uTemp = " + deviceStatus.uTemp.ToString("X") + "\n";
        mailBody += "deviceStatus.uLastError = " + deviceStatus.uLastError.ToString("X")  + "\n";
        // The error tag is written raw and then localized.
        mailBody += "Error tag =" + Errors.GetTag(deviceStatus.uLastError) + " " + Localization.Get(Errors.GetTag(deviceStatus.uLastError)) + "\n";
        mailBody += "deviceStatus.uCntErrors=" + deviceStatus.uCntErrors.ToString("X") + "\n";


        mailBody += "cntPoints=" + curTest.cntPoints + "\n";
        mailBody += "Application.version = " + Application.version + "\n";
        // Firmware is read from dictOfFirmware by uid.
        mailBody += "Fimware = " + CoreDesktop.Self.dictOfFirmware[uid].ToString();
        

                // The device name is set on the sender before the send call, which also takes the
                // error code in hexadecimal.
                CoreDesktop.Self.loggerObject.GetComponent<MailSender>().devicename = CoreDesktop.Self.GetManuf(uid);
        CoreDesktop.Self.loggerObject.GetComponent<MailSender>().SendEmailErrorDesktop(mailBody, deviceStatus.uLastError.ToString("X"));
        // The same text is also written to the error log.
        ErrorLogger.LogData(mailBody);
    }


}
