/*
 * Binds the desktop options screen's toggles, inputs and tabs to the persisted settings in
 * MainDataStorage.self.basicParamsData. Init copies the stored values into the widgets and closes
 * every sub-tab and panel. The Clicked* and Typing handlers write widget values back and call
 * SaveDataVersion. ClickedCloseSaveData parses and clamps the numeric inputs, switches the app
 * state and saves. The static curAlgor, isDebug and isNewDistribution are shared by every
 * instance, and prevNumClusters links Init to HandleNumberClusters so that a changed cluster count
 * can clear the manual layout.
 */
using System.Collections;
using UnityEngine;

public class OptionsDesktop : MonoBehaviour
{

    /// <summary>
    /// Shown only while manual mode is on. Whenever it is updated, the default-key toggle is set to
    /// the opposite visibility, both in Init and in ClickedToggleDisButton.
    /// </summary>
    [SerializeField] private GameObject manualElements;
    

    public ChannelPlashkaController channel1;
    public ChannelPlashkaController channel2;
    public ChannelPlashkaController channel3;
    public ChannelPlashkaController channel4;
    public UIInput treshhold;
    public UIInput ampTime;


    public UIToggle autoDistrib;
    public UIToggle showDisclaimer;
    public UIToggle showNonDirectTest;
    public UIToggle saveAllTests;
    [SerializeField] private UIToggle exportToLis;
    [SerializeField] private UIToggle isThreeCovid;
    [SerializeField] private UIToggle isManualMode;
    [SerializeField] private UIToggle isDirectNew;
    [SerializeField] private UIToggle isPuncture;
    [SerializeField] private UIToggle isSaliva;
    [SerializeField] private UIToggle isDefaultKey;
    [SerializeField] private UILabel defaultKeyLabel;

    public GameObject btnAutoDistrib;
    [Space]
    public GameObject mainTab;
    public GameObject usersTab;
    public GameObject manualDistributionTab;
    public GameObject langSelectTab;
    public GameObject setFolderTab;
    public GameObject usersButton;

    /// <summary>
    /// Static, so every instance shares it. Init pushes it into AlgSelectorControl.Set, and
    /// ClickedCloseSaveData stores it as curSmoothAlg.
    /// </summary>
    public static int curAlgor;

    public GameObject algSwitcher;

    /// <summary>
    /// Stays -1 until Init reads the stored cluster count. While it is -1, HandleNumberClusters
    /// never clears the manual distribution.
    /// </summary>
    private int prevNumClusters = -1;

    /// <summary>
    /// Flipped by EnableDebug, which sets every object in listOfObjectsToDebug to match.
    /// </summary>
    public static bool isDebug;
    public GameObject[] listOfObjectsToDebug;

    /// <summary>
    /// True from StartLongDebugClick until EndLongDebugClick. It stops a second coroutine from
    /// starting and lets the running one abort.
    /// </summary>
    private bool isPressinig;
    public UIToggle antiAliasing;
    public UIToggle isTutorial;
    public Transform movingElement;
    public Vector3 defaultPosition;
    public Vector3 debugPosition;

    public GameObject doctorsMail;
    public UIToggle doctorsMailMark;
    public UIInput doctorsMailInput;
    public UIScrollView myScroll;
    public GameObject galkaEmail;

    ////////////corporate//////////////
    public UIToggle corporateMark;
    public GameObject corporateSetupButton;
    public GameObject corporateSetupScreen;
    private PanelDefaultCode panelDefaultCodeScreen;
    private PanelManualPassword panelManualPasswordScreen;

    /// <summary>
    /// Backing flag that only ChangeDistribAlgor changes. Other code reads it through the
    /// IsNewDistribution property.
    /// </summary>
    private static bool isNewDistribution;
    public static bool IsNewDistribution => isNewDistribution;

    [SerializeField] private UILabel db_version_label;
    [SerializeField] private UIToggle isAutoLoad;
    [SerializeField] private ThreeCovidController threeCovidNew;
    [SerializeField] private UIInput ng_multiplier;
    [SerializeField] private UIInput numClusters;

    /// <summary>
    /// Subscriptions are added here and removed in OnDisable, so a disabled screen gets no clicks
    /// or debug events and re-enabling never adds a second subscription.
    /// </summary>
    private void OnEnable()
    {
        OptionsClicker.onClickAction += ClickedHandler;
        MainEventManager.onEnableDisableDebug += EnableDebug;
    }

    private void OnDisable()
    {
        OptionsClicker.onClickAction -= ClickedHandler;
        MainEventManager.onEnableDisableDebug -= EnableDebug;
    }

    /// <summary>
    /// Resets the screen to its opening state: main tab on, sub-tabs and panels closed, widgets
    /// loaded from basicParamsData. ClickedLang runs it again so that localized labels are rebuilt
    /// in the new language.
    /// </summary>
    public void Init()
    {
        if (db_version_label != null)
        {
            db_version_label.text = Localization.Get("database version") + " " + MainDataStorage.self.basicCodes.version;
        }

        if (CoreDesktop.Self.isBluetooth)
        {
             CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.Options;
        }

        ClusterDesktop.Self.DeselectAll();
        mainTab.SetActive(true);

        // Without includeInactive, GetComponentInChildren only finds components on active objects.
        // A lookup that fails here is retried on the next Init because the field stays null.
        if (panelDefaultCodeScreen == null)
        {
            panelDefaultCodeScreen = GetComponentInChildren<PanelDefaultCode>();
        }
        if (panelDefaultCodeScreen != null)
        {
            panelDefaultCodeScreen.Close();
        }

        if (panelManualPasswordScreen == null)
        {
            panelManualPasswordScreen = GetComponentInChildren<PanelManualPassword>();
        }
        if (panelManualPasswordScreen != null)
        {
            panelManualPasswordScreen.Close();
        }

        if (CoreDesktop.Self.isBluetooth)
        {
            GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();
        }

        GetComponent<SelectedDeviceDesktop>().HideGraphs();
        GetComponent<OptionsUsers>().panelAddModify.SetActive(false);
        GetComponent<OptionsUsers>().panelDelete.SetActive(false);

        usersTab.SetActive(false);
        manualDistributionTab.SetActive(false);
        if(langSelectTab != null)
        {
            langSelectTab.SetActive(false);
        }
        if(corporateSetupScreen != null)
        {
            corporateSetupScreen.SetActive(false);
        }
        setFolderTab.SetActive(false);



        if (!CoreDesktop.Self.isBluetooth) //It's NOT bluetooth
        {
            antiAliasing.value = MainDataStorage.self.basicParamsData.antiAliasing;
            isTutorial.value = MainDataStorage.self.basicParamsData.isTutorialEnabled;
        }

        channel1.SetCurrent(MainDataStorage.self.basicParamsData.type1);
        channel2.SetCurrent(MainDataStorage.self.basicParamsData.type2);
        channel3.SetCurrent(MainDataStorage.self.basicParamsData.type3);
        channel4.SetCurrent(MainDataStorage.self.basicParamsData.type4);
        // Start is invoked directly before the values are assigned, so setting up the inputs does
        // not depend on Unity having already called it.
        treshhold.Start();
        ampTime.Start();
        ng_multiplier.Start();
        treshhold.value = MainDataStorage.self.basicParamsData.treshhold.ToString();
        ampTime.value = MainDataStorage.self.basicParamsData.ampTime.ToString();
        ng_multiplier.value = MainDataStorage.self.basicParamsData.ng_multiplier.ToString();
        // Optional input. When present, its stored value also becomes the baseline that
        // HandleNumberClusters compares against.
        if (numClusters != null)
        {
            numClusters.Start();
            numClusters.value = MainDataStorage.self.basicParamsData.numClusters.ToString();
            prevNumClusters = MainDataStorage.self.basicParamsData.numClusters;
        }
        if (showDisclaimer != null)
        {
            showDisclaimer.value = MainDataStorage.self.basicParamsData.showIntro;
        }
        if (showNonDirectTest != null)
        {
            showNonDirectTest.value = MainDataStorage.self.basicParamsData.isNonDirect;
        }
        if (saveAllTests != null)
        {
            saveAllTests.value = MainDataStorage.self.basicParamsData.saveAllTests;
        }
        if (exportToLis != null)
        {
            exportToLis.value = MainDataStorage.self.basicParamsData.exportToLis;
        }
        if (isThreeCovid != null)
        {
            isThreeCovid.value = MainDataStorage.self.basicParamsData.isThreeCovid;
        }
        if (isManualMode != null)
        {
            isManualMode.value = MainDataStorage.self.basicParamsData.isManual;
        }
        // Manual mode on shows the manual elements and hides the default-key toggle; manual mode
        // off does the reverse.
        if (manualElements != null)
        {
            manualElements.SetActive(MainDataStorage.self.basicParamsData.isManual);
            isDefaultKey.gameObject.SetActive(!MainDataStorage.self.basicParamsData.isManual);
        }

        if (isDefaultKey != null)
        {
            isDefaultKey.value = MainDataStorage.self.basicParamsData.isDefaultKey;
        }
        if (isDirectNew != null)
        {
            isDirectNew.value = MainDataStorage.self.basicParamsData.isDirectNew;
        }
        if (isPuncture != null)
        {
            isPuncture.value = MainDataStorage.self.basicParamsData.isPuncture;
        }
        if (isSaliva != null)
        {
            isSaliva.value = MainDataStorage.self.basicParamsData.isSaliva;
        }


        if (isAutoLoad != null)
        {
            // Inverted mapping: the toggle is on when autoload is not suspended.
            isAutoLoad.value = !MainDataStorage.self.basicParamsData.isAutoloadSuspended;
        }

        if (threeCovidNew != null)
        {
            threeCovidNew.SetElement(MainDataStorage.self.basicParamsData.isThreeCovidNew, false);
        }

        // On Bluetooth the label shows only the code in parentheses, or nothing. On desktop it
        // always shows the localized caption, with the code added when the default key is on. For
        // example, code 1234 gives "(1234)" on Bluetooth and "Default test code (1234)" on
        // desktop.
        if (defaultKeyLabel != null)
        {
            if (CoreDesktop.Self.isBluetooth)
            {
                if (MainDataStorage.self.basicParamsData.isDefaultKey)
                {
                    defaultKeyLabel.text = "(" + MainDataStorage.self.basicParamsData.default_code + ")";
                }
                else
                {
                    defaultKeyLabel.text = "";
                }
            }
            else
            {
                if (MainDataStorage.self.basicParamsData.isDefaultKey)
                {
                    defaultKeyLabel.text = Localization.Get("Default test code") + " (" + MainDataStorage.self.basicParamsData.default_code + ")";
                }
                else
                {
                    defaultKeyLabel.text = Localization.Get("Default test code");
                }
            }
        }


        autoDistrib.value = MainDataStorage.self.basicParamsData.autoPosition;

        // autoDistrib was just loaded from storage, so the write-back inside UpdateToggleButtons
        // keeps the same value. The call is made here for its side effects: clearing gadgets and
        // setting the button state.
        UpdateToggleButtons();

        // With no current user, usersButton keeps whatever visibility it already had.
        if (MainDataStorage.self.progress.currentUser != null)
        {
            usersButton.SetActive(MainDataStorage.self.progress.currentUser.isAdmin);
        }

        if (algSwitcher != null)
        {
            algSwitcher.GetComponent<AlgSelectorControl>().Set(curAlgor);
        }


        // Bluetooth-only widgets. An empty stored email turns the doctor-mail toggle off and hides
        // both the field and its check mark.
        if (CoreDesktop.Self.isBluetooth)
        {
            corporateSetupScreen.SetActive(false);
            myScroll.ResetPosition();
            doctorsMailInput.value = MainDataStorage.self.basicParamsData.doctors_email;

            if (MainDataStorage.self.basicParamsData.doctors_email != "")
            {
                doctorsMail.SetActive(true);

                doctorsMailMark.value = true;
                galkaEmail.SetActive(true);
            }
            else
            {
                doctorsMail.SetActive(false);
                doctorsMailMark.value = false;
                galkaEmail.SetActive(false);
            }

            corporateMark.value = MainDataStorage.self.basicParamsData.isCorporate;
            corporateSetupButton.SetActive(MainDataStorage.self.basicParamsData.isCorporate);
        }
    }

    /// <summary>
    /// Reacts to clicks that OptionsClicker reports through its static event. Turning a feature off
    /// happens right here, but turning one on goes through a panel instead.
    /// </summary>
    private void ClickedHandler(OptionsClicker.ClickType clickType)
    {
        switch (clickType)
        {
            // When the default key is off, the code-entry panel opens and the flag is left
            // unchanged here. When it is on, it is switched off. A save follows in both cases.
            case OptionsClicker.ClickType.Default_key:
                if (!MainDataStorage.self.basicParamsData.isDefaultKey)
                {
                    panelDefaultCodeScreen.ShowPanel();
                }
                else
                {
                    MainDataStorage.self.basicParamsData.isDefaultKey = false;
                }
                MainDataStorage.self.SaveDataVersion();
                break;
            // Enabling manual mode opens the password panel. Disabling clears isManual and then
            // re-copies every toggle through ClickedToggleDisButton. When isManualMode is
            // assigned, that copy sets isManual to the toggle's current value.
            case OptionsClicker.ClickType.Show_manual_mode_panel:
                if (!MainDataStorage.self.basicParamsData.isManual)
                {
                    panelManualPasswordScreen.ShowPanel();
                }
                else
                {
                    MainDataStorage.self.basicParamsData.isManual = false;
                    ClickedToggleDisButton();
                }
                break;
        }
    }

    /// <summary>
    /// Flips the shared flag and returns the new value. For example, false becomes true and true is
    /// returned.
    /// </summary>
    internal bool ChangeDistribAlgor()
    {
        isNewDistribution = !isNewDistribution;
        return IsNewDistribution;
    }

    private void SwipeDetector_OnSwipe(SwipeData data)
    {
    }

    /// <summary>
    /// Stores the address only when it passes ValidateEmail; otherwise the stored address is
    /// cleared. The check mark follows the result, and the data is saved on every call.
    /// </summary>
    public void TypingDoctorEmail()
    {
        if (ValidateEmail(doctorsMailInput.value))
        {
            MainDataStorage.self.basicParamsData.doctors_email = doctorsMailInput.value;
            galkaEmail.SetActive(true);
        }
        else
        {
            MainDataStorage.self.basicParamsData.doctors_email = "";
            galkaEmail.SetActive(false);
        }

        MainDataStorage.self.SaveDataVersion();
    }

    private bool ValidateEmail(string email)
    {
        if (email.Trim().EndsWith("."))
        {
            return false;
        }

        try
        {
            return EmailValidator.EmailIsValid(email);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the toggle, shows or hides the setup button, saves, and refreshes the setup screen.
    /// When corporate mode is switched on while the setup is not valid, the setup screen opens at
    /// once.
    /// </summary>
    public void ClickedCorporateToggle()
    {
        MainDataStorage.self.basicParamsData.isCorporate = corporateMark.value;

        corporateSetupButton.SetActive(MainDataStorage.self.basicParamsData.isCorporate);
        MainDataStorage.self.SaveDataVersion();
        GetComponent<CorporateSetupScreen>().Init();
        if (MainDataStorage.self.basicParamsData.isCorporate && !GetComponent<CorporateSetupScreen>().IsValid())
        {
            ClickedCorporateSetup();
        }
    }

    /// <summary>
    /// Turning the toggle off clears the stored address but leaves the text in the input. Turning
    /// it on stores the text only if it validates.
    /// </summary>
    public void ClickedDoctorToggle()
    {
        doctorsMail.SetActive(doctorsMailMark.value);

        if (doctorsMailMark.value)
        {
            if (ValidateEmail(doctorsMailInput.value))
            {
                MainDataStorage.self.basicParamsData.doctors_email = doctorsMailInput.value;
            }
            else
            {
                MainDataStorage.self.basicParamsData.doctors_email = "";
            }
        }
        else
        {
            MainDataStorage.self.basicParamsData.doctors_email = "";
        }
        MainDataStorage.self.SaveDataVersion();
    }

    /// <summary>
    /// Init runs after activation so the screen shows the current corporate data.
    /// </summary>
    public void ClickedCorporateSetup()
    {
        corporateSetupScreen.SetActive(true);

        //Refresh
        GetComponent<CorporateSetupScreen>().Init();
    }

    public void ShowLangSelectorScreen()
    {
        langSelectTab.SetActive(true);
        GetComponent<SetLanguageDesktop>().Init();
    }

    public void HideLangSelectorScreen()
    {
        langSelectTab.SetActive(false);
    }

    /// <summary>
    /// Saves the setup fields first, then sets the corporate flag to whether the setup is valid, so
    /// an incomplete setup turns corporate mode off. The toggle and the button are then synced to
    /// that result.
    /// </summary>
    public void HideCorporateScreen()
    {
        GetComponent<CorporateSetupScreen>().SaveAll();
        MainDataStorage.self.basicParamsData.isCorporate = GetComponent<CorporateSetupScreen>().IsValid();
        corporateSetupScreen.SetActive(false);

        corporateMark.value = MainDataStorage.self.basicParamsData.isCorporate;
        corporateSetupButton.SetActive(MainDataStorage.self.basicParamsData.isCorporate);
        GetComponent<CorporateSetupScreen>().Init();
    }

    /// <summary>
    /// The distribution component is disabled before its tab is hidden.
    /// </summary>
    public void HideManualDistribution()
    {
        GetComponent<OptionsManualDistrib>().DisableObject();
        manualDistributionTab.SetActive(false);
    }

    public void ShowManualDistribution()
    {
        Debug.Log("Show manual distrib clicked");
        manualDistributionTab.SetActive(true);
        GetComponent<OptionsManualDistrib>().Init();
    }

    public void HideSetFolder()
    {
        setFolderTab.SetActive(false);
    }

    public void ShowSetFolder()
    {
        Debug.Log("Show set folder clicked");
        setFolderTab.SetActive(true);
        GetComponent<SetFolderDesktop>().Init();
    }

    public void HideUsers()
    {
        usersTab.SetActive(false);
    }

    public void ShowUsers()
    {
        Debug.Log("Show users clicked");
        usersTab.SetActive(true);
        GetComponent<OptionsUsers>().Init();
    }

    /// <summary>
    /// The cluster count is applied first. A changed count then clears the old manual layout before
    /// the visiting event fires and the tab's Init runs.
    /// </summary>
    public void ClickedManualDictribution()
    {
        Debug.Log("Clicked Manual Distribution");

        HandleNumberClusters();
        MainEventManager.onVisitingManualDistribution?.Invoke();

        ShowManualDistribution();
    }

    /// <summary>
    /// Persists both the data version and the game progress after refreshing the auto-distribution
    /// state.
    /// </summary>
    public void ClickedToggleButton()
    {
        Debug.Log("ClickedToggleButton");
        UpdateToggleButtons();

        MainDataStorage.self.SaveDataVersion();
        MainDataStorage.self.SaveGameProgress();
    }

    /// <summary>
    /// Desktop only. The change applies immediately: 0 turns anti-aliasing off, and otherwise the
    /// level comes from MainDataStorage.self.ANTIALIASING.
    /// </summary>
    public void ClickedToggleAntialiasing()
    {
        if (!CoreDesktop.Self.isBluetooth)
        {
            MainDataStorage.self.basicParamsData.antiAliasing = antiAliasing.value;

            if (MainDataStorage.self.basicParamsData.antiAliasing)
            {
                QualitySettings.antiAliasing = MainDataStorage.self.ANTIALIASING;
            }
            else
            {
                QualitySettings.antiAliasing = 0;
            }
        }
    }

    public void ClickedToggleTutorial()
    {
        if (!CoreDesktop.Self.isBluetooth)
        {
            MainDataStorage.self.basicParamsData.isTutorialEnabled = isTutorial.value;
        }
    }

    /// <summary>
    /// One handler serves every option toggle: it copies each assigned toggle into basicParamsData
    /// in a single pass, then saves once. Stored values for unassigned toggles are left unchanged.
    /// </summary>
    public void ClickedToggleDisButton()
    {
        if (showDisclaimer != null)
        {
            MainDataStorage.self.basicParamsData.showIntro = showDisclaimer.value;
        }
        if (showNonDirectTest != null)
        {
            MainDataStorage.self.basicParamsData.isNonDirect = showNonDirectTest.value;
        }
        if (saveAllTests != null)
        {
            MainDataStorage.self.basicParamsData.saveAllTests = saveAllTests.value;
        }
        if (exportToLis != null)
        {
            MainDataStorage.self.basicParamsData.exportToLis = exportToLis.value;
        }
        if (isThreeCovid != null)
        {
            MainDataStorage.self.basicParamsData.isThreeCovid = isThreeCovid.value;
        }
        if (isManualMode != null)
        {
            MainDataStorage.self.basicParamsData.isManual = isManualMode.value;
            if (manualElements != null)
            {
                manualElements.SetActive(MainDataStorage.self.basicParamsData.isManual);
                isDefaultKey.gameObject.SetActive(!MainDataStorage.self.basicParamsData.isManual);
            }
        }
        if (isDirectNew != null)
        {
            MainDataStorage.self.basicParamsData.isDirectNew = isDirectNew.value;
        }
        if (isPuncture != null)
        {
            MainDataStorage.self.basicParamsData.isPuncture = isPuncture.value;
        }
        if (isSaliva != null)
        {
            MainDataStorage.self.basicParamsData.isSaliva = isSaliva.value;
        }
        // Inverted, matching Init: an active toggle means autoload is not suspended.
        if (isAutoLoad != null)
        {
            MainDataStorage.self.basicParamsData.isAutoloadSuspended = !isAutoLoad.value;
        }

        MainDataStorage.self.SaveDataVersion();
    }

    /// <summary>
    /// Begins a long press. The isPressinig guard ensures that only one countdown coroutine runs at
    /// a time.
    /// </summary>
    public void StartLongDebugClick()
    {
        if (!isPressinig)
        {
            isPressinig = true;
            StartCoroutine(InitEnablingDebug());
        }
    }

    /// <summary>
    /// Polls 50 times at 0.1 s intervals, about 5 seconds in total. If the button is released
    /// earlier, isPressinig becomes false and the coroutine exits without toggling debug.
    /// </summary>
    private IEnumerator InitEnablingDebug()
    {
        var counter = 0;
        var maxCounter = 50;
        while (counter < maxCounter)
        {
            counter++;
            if (!isPressinig)
            {
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
        }

        // Checked again after the loop because the release may fall inside the final wait.
        if (isPressinig)
        {
            EnableDebug();
        }
    }

    /// <summary>
    /// Also subscribed to MainEventManager.onEnableDisableDebug. Each call inverts the shared debug
    /// flag, so two calls restore the original state.
    /// </summary>
    private void EnableDebug()
    {
        print("Options ::: EnableDebug || DisableDebug");

        isDebug = !isDebug;

        foreach (var item in listOfObjectsToDebug)
        {
            item.SetActive(isDebug);
        }
    }
    public void EndLongDebugClick()
    {
        isPressinig = false;
    }

    /// <summary>
    /// Writes the auto-distribution toggle to storage. Gadgets are cleared on desktop, and on
    /// Bluetooth only when isSingleMobile is set. The distribution button is disabled while auto
    /// mode is on.
    /// </summary>
    public void UpdateToggleButtons()
    {
        MainDataStorage.self.basicParamsData.autoPosition = autoDistrib.value;

        if (!CoreDesktop.Self.isBluetooth)
        {
            ClusterDesktop.Self.ClearCurrentGadgets();
        }
        else if(CoreDesktop.Self.isSingleMobile)
        {
            ClusterDesktop.Self.ClearCurrentGadgets();
        }

        if (MainDataStorage.self.basicParamsData.autoPosition)
        {
            btnAutoDistrib.GetComponent<UIButton>().isEnabled = false;
        }
        else
        {
            btnAutoDistrib.GetComponent<UIButton>().isEnabled = true;
        }
    }

    /// <summary>
    /// Known codes set the Localization language and re-run Init to refresh labels. An unknown code
    /// leaves the language unchanged, but the data is still saved and ClusterDesktop is
    /// re-initialized.
    /// </summary>
    public void ClickedLang(string lang)
    {
        switch (lang)
        {
            case "rus":
                Localization.language = "Russian";
                Init();
                break;
            case "eng":
                Localization.language = "English";
                Init();
                break;
            case "jp":
                Localization.language = "Japan";
                Init();
                break;
            case "ger":
                Localization.language = "Deutch";
                Init();
                break;
            case "por":
                Localization.language = "Portuguese";
                Init();
                break;
            default:
                break;
        }
        MainDataStorage.self.SaveDataVersion();
        GetComponent<ClusterDesktop>().Init();
    }

    /// <summary>
    /// Commits the screen: language and channel types first, then the state change, then the
    /// numeric inputs. The state switch happens before the numbers are parsed and the data is
    /// saved.
    /// </summary>
    public void ClickedCloseSaveData()
    {
        MainDataStorage.self.basicParamsData.param_selectedLang = Localization.language;

        MainDataStorage.self.basicParamsData.type1 = channel1.GetCurrent();
        MainDataStorage.self.basicParamsData.type2 = channel2.GetCurrent();
        MainDataStorage.self.basicParamsData.type3 = channel3.GetCurrent();
        MainDataStorage.self.basicParamsData.type4 = channel4.GetCurrent();

        if (!CoreDesktop.Self.isBluetooth)
        {
            GetComponent<MultiChartsDesktop>().Init();
        }
        else
        {
            if (CoreDesktop.Self.isConnected)
            {
                CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.SelectedDevice;
            }
            else
            {
                CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.Connection;
            }
        }

        // Text that does not parse as an int keeps the previously stored value instead of
        // overwriting it.
        if (int.TryParse(treshhold.value, out int treshholdValue)) MainDataStorage.self.basicParamsData.treshhold = treshholdValue;
        if (int.TryParse(ampTime.value, out int ampTimeValue)) MainDataStorage.self.basicParamsData.ampTime = ampTimeValue;
        if (int.TryParse(ng_multiplier.value, out int ng_multiplierValue)) MainDataStorage.self.basicParamsData.ng_multiplier = ng_multiplierValue;

        HandleNumberClusters();

        // ampTime is clamped to 30..90, so 120 becomes 90 and 10 becomes 30. treshhold and
        // ng_multiplier only have a lower bound of 1.
        if (MainDataStorage.self.basicParamsData.ampTime < 30)
        {
            MainDataStorage.self.basicParamsData.ampTime = 30;
        }

        if (MainDataStorage.self.basicParamsData.ampTime > 90)
        {
            MainDataStorage.self.basicParamsData.ampTime = 90;
        }

        if (MainDataStorage.self.basicParamsData.treshhold < 1)
        {
            MainDataStorage.self.basicParamsData.treshhold = 1;
        }

        if (MainDataStorage.self.basicParamsData.ng_multiplier < 1)
        {
            MainDataStorage.self.basicParamsData.ng_multiplier = 1;
        }

        MainDataStorage.self.basicParamsData.curSmoothAlg = curAlgor;

        MainDataStorage.self.SaveDataVersion();
        MainDataStorage.self.SaveGameProgress();

        // The leaving event is raised only on desktop. On Bluetooth, the state change above
        // handles navigation.
        if(!CoreDesktop.Self.isBluetooth)
        MainEventManager.onLeavingOptions?.Invoke();
    }

    /// <summary>
    /// Requires numClusters to be assigned, since it is read without a null check. Parsed values
    /// outside 1..12 become 12, so "0" and "15" both give 12, and unparseable text keeps the stored
    /// value. A change against the baseline clears the manual layout only when auto positioning is
    /// off, and the baseline is updated only when the value changed.
    /// </summary>
    private void HandleNumberClusters()
    {
        if (int.TryParse(numClusters.value, out int numClustersValue)) MainDataStorage.self.basicParamsData.numClusters = numClustersValue;

        if (MainDataStorage.self.basicParamsData.numClusters <= 0)
        {
            MainDataStorage.self.basicParamsData.numClusters = 12;
        }
        else if (MainDataStorage.self.basicParamsData.numClusters > 12)
        {
            MainDataStorage.self.basicParamsData.numClusters = 12;
        }

        if (prevNumClusters > -1 && prevNumClusters != MainDataStorage.self.basicParamsData.numClusters)
        {
            if (!MainDataStorage.self.basicParamsData.autoPosition)
            {
                GetComponent<OptionsManualDistrib>().ClickClear();
            }
            prevNumClusters = MainDataStorage.self.basicParamsData.numClusters;
        }
    }
}
