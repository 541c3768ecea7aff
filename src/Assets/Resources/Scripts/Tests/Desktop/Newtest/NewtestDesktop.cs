/*
 * Runs the new-test wizard as a list of slides shown one at a time. Init rebuilds the list from
 * the stored basic parameters: in manual mode it builds a preset code, otherwise it uses a start
 * sequence. Later choices append more slides: SetNewPreset picks a sequence from the parsed
 * preset, and passing the swab/UTM/mokrota selector adds a branch. ClickedNext, ClickedBack and
 * ClickedSkip move curFrameIndex, and HandleSlide hides the old slide and sets up the new one from
 * its flags. The final slide starts the test through WizardController with the selected element,
 * assay id and preset.
 */
using System.Collections.Generic;
using UnityEngine;

public class NewtestDesktop : MonoBehaviour
{
    public DelayTimerController delayTimer;
    public UILabel debugText;
    private WizardController wizControl = new WizardController();
    /// <summary>
    /// Taken from the cluster selector in Init and passed to the permission check and StartTest on
    /// the final slide.
    /// </summary>
    private GadgetElement selectedElement;
    /// <summary>
    /// Filled either by parsing the manual-mode code in AddInitVersionOfSlides or by SetNewPreset.
    /// It decides which slides are appended and is shown on confirm-parameter slides.
    /// </summary>
    private WizardSelectedPreset preset;
    private QRCodeScannerController qrControl = new QRCodeScannerController();

     [SerializeField] private List<WizardElement> slides;


    /// <summary>
    /// Blocks ClickedNext for 0.1 seconds after each accepted press, unless the call passes
    /// isOverrideClick. ResetJustClicked clears it through Invoke.
    /// </summary>
    private bool justClicked = false;

    public  static int PREPARATION_TIME = 600;
    private string newAssayId = "";

    public UILabel header;
    public GameObject bSkip;
    public GameObject bClose;
    /// <summary>
    /// A copy of the slide list taken when the swab/UTM selector is shown. ClickedBack restores it
    /// to drop branch slides appended after that choice.
    /// </summary>
    private List<WizardElement> slidesBeforeUtmVtm=new List<WizardElement>();
    private WizardCodeParser wizParser = new WizardCodeParser();
    private void OnEnable()
    {
        WizardController.onDebug += ShowDebug;
    }

    private void OnDisable()
    {
        WizardController.onDebug -= ShowDebug;
    }

    /// <summary>
    /// Escape always closes the wizard. Return advances only on desktop and only when the current
    /// slide is marked IsEnterNext.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ClickedClose();
        }

        if (Input.GetKeyDown(KeyCode.Return))
        {
            if(!CoreDesktop.Self.isBluetooth)
            if (currentSlide != null)
            {
                var c = currentSlide.GetComponent<WizardElement>();
                if (c != null)
                {
                    if (c.IsEnterNext)
                    {
                        ClickedNext();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resets all wizard state and shows the first slide. It must run before any navigation,
    /// because slides, preset and curFrameIndex are only consistent after it.
    /// </summary>
    public void Init(bool isRename = false)
    {
        if (CoreDesktop.Self.isBluetooth)
        {
            // In Bluetooth mode the wizard also drives the screen state and the QR scanner.
            CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.NewTest;
        }

        if (CoreDesktop.Self.isBluetooth)
        {
            qrControl.Init(this);
        }
        
        wizParser.Init();



        // These are the slides from the previous run; AddInitVersionOfSlides replaces the list, so
        // they are hidden here first.
        if (slides != null && slides.Count > 0)
        {
            foreach (var c in slides)
            {
                c.gameObject.SetActive(false);
            }

            currentSlide = null;
        }

        currentSlide = null;
        justClicked = false;
        // Drops a pending debounce reset from the previous run so the first ClickedNext below is
        // not blocked.
        CancelInvoke("ResetJustClicked");
        newAssayId = "";
        preset = null;
        
        AddInitVersionOfSlides();

        EnableSkip();
        ShowDebug("");

        selectedElement = ClusterSelectorTool.self.GetCurrentSingleSelected();
        CoreDesktop.Self.ResetErrors(selectedElement);

        // Starting at -1 makes the ClickedNext below move to index 0 and show the first slide.
        curFrameIndex = -1;
        ClickedNext();
    }
    
    
   

    /// <summary>
    /// Replaces the slide list with the starting sequence. In manual mode it also builds a preset
    /// code from the stored parameters and parses it into preset.
    /// </summary>
    private void AddInitVersionOfSlides()
    {
        slides = new List<WizardElement>();
        if (MainDataStorage.self.basicParamsData.isManual)
        {
            string prebulidCode = "";
            // The threshold is left-padded to three digits, e.g. 7 becomes "007" and 45 becomes
            // "045". A value of three or more digits is used as is.
            string t = MainDataStorage.self.basicParamsData.treshhold.ToString();
            if (t.Length == 1)
            {
                t = "00" + t;
            }

            if (t.Length == 2)
            {
                t = "0" + t;
            }

            prebulidCode += t;
            prebulidCode += "1";
            string an = "";
            // The four analysis-type codes are appended in the order type4, type3, type2, type1.
            an += TelvomexUtils.GetQRCodeAnalizType(MainDataStorage.self.basicParamsData.type4);
            an += TelvomexUtils.GetQRCodeAnalizType(MainDataStorage.self.basicParamsData.type3);
            an += TelvomexUtils.GetQRCodeAnalizType(MainDataStorage.self.basicParamsData.type2);
            an += TelvomexUtils.GetQRCodeAnalizType(MainDataStorage.self.basicParamsData.type1);
            prebulidCode += an;
            // One digit encodes the sample mode: 0 for neither, 1 for direct only, 2 for puncture
            // only, 3 for both. For example, threshold 45, direct without puncture and amp time 30
            // give "045", "1", the four type codes, then "1", "30" and "0".
            if (!MainDataStorage.self.basicParamsData.isDirectNew && !MainDataStorage.self.basicParamsData.isPuncture)
            {
                prebulidCode += "0";
            }else
            if (MainDataStorage.self.basicParamsData.isDirectNew && !MainDataStorage.self.basicParamsData.isPuncture)
            {
                prebulidCode += "1";
            }else
            if (!MainDataStorage.self.basicParamsData.isDirectNew && MainDataStorage.self.basicParamsData.isPuncture)
            {
                prebulidCode += "2";
            }else
            if (MainDataStorage.self.basicParamsData.isDirectNew && MainDataStorage.self.basicParamsData.isPuncture)
            {
                prebulidCode += "3";
            }

            string ampT = MainDataStorage.self.basicParamsData.ampTime.ToString();
            prebulidCode += ampT;
            prebulidCode += "0";

            // With the tutorial off, only the ultrashort sequence is used, with a puncture
            // variant.
            if (!MainDataStorage.self.basicParamsData.isTutorialEnabled)
            {
                if (MainDataStorage.self.basicParamsData.isPuncture)
                {
                    AddSlides(japan_slides_ultrashort_puncture);
                }
                else
                {
                    AddSlides(japan_slides_ultrashort);
                }
            }
            else
            {
                // With the tutorial on, the sequence is chosen from eight variants by the direct,
                // puncture and saliva flags.
                if (!MainDataStorage.self.basicParamsData.isDirectNew &&
                    !MainDataStorage.self.basicParamsData.isPuncture && !MainDataStorage.self.basicParamsData.isSaliva)
                {
                    AddSlides(japan_slides_plenka_indirect_nos);
                }
                else if (!MainDataStorage.self.basicParamsData.isDirectNew &&
                    !MainDataStorage.self.basicParamsData.isPuncture && MainDataStorage.self.basicParamsData.isSaliva)
                {
                    AddSlides(japan_slides_plenka_indirect_sluna);
                }
                else if (MainDataStorage.self.basicParamsData.isDirectNew && !MainDataStorage.self.basicParamsData.isPuncture)
                {
                    if (MainDataStorage.self.basicParamsData.isSaliva)
                    {
                        AddSlides(japan_slides_plenka_direct_sluna);
                    }
                    else
                    {
                        AddSlides(japan_slides_plenka_direct_nos);
                    }
                }
                else if (MainDataStorage.self.basicParamsData.isDirectNew && MainDataStorage.self.basicParamsData.isPuncture)
                {
                    if (!MainDataStorage.self.basicParamsData.isSaliva)
                    {
                        AddSlides(japan_slides_puncture_direct_nos);
                    }
                    else
                    {
                        AddSlides(japan_slides_puncture_direct_sluna);
                    }
                }
                else if (!MainDataStorage.self.basicParamsData.isDirectNew && MainDataStorage.self.basicParamsData.isPuncture)
                {
                    if (MainDataStorage.self.basicParamsData.isSaliva)
                    {
                        AddSlides(japan_slides_puncture_indirect_sluna);
                    }
                    else
                    {
                        AddSlides(japan_slides_puncture_indirect_nos);
                    }
                }

                
            }
            // Parsing happens after the slides are chosen, so preset is ready before any
            // confirm-parameter slide is shown.
            wizParser.ParseCode(prebulidCode, out preset);
        }
        else
        {
            // Outside manual mode the desktop skip sequence is used only when the tutorial is off;
            // Bluetooth always starts from init_slides.
            if (!MainDataStorage.self.basicParamsData.isTutorialEnabled)
            {
                if (!CoreDesktop.Self.isBluetooth)
                {
                    AddSlides(skip_version);
                }
                else
                {
                    AddSlides(init_slides);
                }
            }
            else
            {
                AddSlides(init_slides);
            }
        }
    }
    /// <summary>
    /// Appends rather than replaces, so branch sequences land after the slides already in the list.
    /// Each added slide is initialised as it is added.
    /// </summary>
    private void AddSlides(WizardVariant wizVariant)
    {
        foreach (var a in wizVariant.Slides)
        {
            slides.Add(a);
            a.Init();
        }
    }
    /// <summary>
    /// Slide sequences assigned in the Inspector; each field is picked by one branch of
    /// AddInitVersionOfSlides, SetNewPreset, ClickedSwab, ClickedUtmVtm or ClickedMokrota.
    /// </summary>
    [Space][SerializeField] private WizardVariant japan_slides_ultrashort;
    [SerializeField] private WizardVariant japan_slides_ultrashort_puncture;
    [SerializeField] private WizardVariant japan_slides_puncture_direct_sluna;
    [SerializeField] private WizardVariant japan_slides_puncture_direct_nos;
    [SerializeField] private WizardVariant japan_slides_puncture_indirect_sluna;
    [SerializeField] private WizardVariant japan_slides_puncture_indirect_nos;
    [SerializeField] private WizardVariant japan_slides_plenka_direct_sluna;
    [SerializeField] private WizardVariant japan_slides_plenka_direct_nos;
    [SerializeField] private WizardVariant japan_slides_plenka_indirect_sluna;
    [SerializeField] private WizardVariant japan_slides_plenka_indirect_nos;
    
    [Space][SerializeField] private WizardVariant init_slides;
    [SerializeField] private WizardVariant skip_version;
    
    [Space][SerializeField] private WizardVariant mobile_nazal_direct;
    [SerializeField] private WizardVariant mobile_nazal_indirect;
    [SerializeField] private WizardVariant mobile_nazal_direct_piercing;
    [SerializeField] private WizardVariant mobile_nazal_indirect_piercing;
    
    [Space][SerializeField] private WizardVariant mobile_sluna_direct;
    [SerializeField] private WizardVariant mobile_sluna_indirect;
    [SerializeField] private WizardVariant mobile_sluna_direct_piercing;
    [SerializeField] private WizardVariant mobile_sluna_indirect_piercing;
    
    [Space][SerializeField] private WizardVariant desktop_nazofar_second;
    
    [Space][SerializeField] private WizardVariant desktop_nazofar_third_swab_direct;
    [SerializeField] private WizardVariant desktop_nazofar_third_swab_indirect;
    [SerializeField] private WizardVariant desktop_nazofar_third_utmvtm_direct;
    [SerializeField] private WizardVariant desktop_nazofar_third_utmvtm_indirect;

    [Space] [SerializeField] private WizardVariant desktop_nazofar_third_swab_direct_piercing;
    [SerializeField] private WizardVariant desktop_nazofar_third_swab_indirect_piercing;
    [SerializeField] private WizardVariant desktop_nazofar_third_utmvtm_direct_piercing;
    [SerializeField] private WizardVariant desktop_nazofar_third_utmvtm_indirect_piercing;
    
    
    [Space][SerializeField] private WizardVariant desktop_nazofar_third_mokrota_direct;
    [SerializeField] private WizardVariant desktop_nazofar_third_mokrota_indirect;
    [SerializeField] private WizardVariant desktop_nazofar_third_mokrota_direct_piercing;
    [SerializeField] private WizardVariant desktop_nazofar_third_mokrota_indirect_piercing;


   
    /// <summary>
    /// Index into slides of the slide on screen; it is -1 only between Init and its first
    /// ClickedNext.
    /// </summary>
    private int curFrameIndex = 0;
    private GameObject currentSlide;

    /// <summary>
    /// Steps back one slide, or closes the wizard when already on the first slide.
    /// </summary>
    public void ClickedBack()
    {
        if (curFrameIndex > 0)
        {
            curFrameIndex--;
        }
        else
        {
            ClickedClose();
            return;
        }

        if (CoreDesktop.Self.isBluetooth)
        {
            delayTimer.Hide();
        }

        
        // Outside manual mode, stepping back onto a branching slide undoes the slides it added.
        // The index is kept, so it must still point at the same slide in the restored list.
        if (!MainDataStorage.self.basicParamsData.isManual)
        {
            // Returning to the selector restores the snapshot taken when it was shown, removing
            // the swab, UTM or mokrota branch.
            if (slides[curFrameIndex].IsSwabUtm)
            {
                slides = new List<WizardElement>();
                foreach (var c in slidesBeforeUtmVtm)
                {
                    slides.Add(c);
                }
            }

            // Returning to the code entry slide rebuilds the starting list, dropping the sequence
            // that SetNewPreset appended.
            if (slides[curFrameIndex].IsCodeParser)
            {
                AddInitVersionOfSlides();
            }
        }
        
        ShowDebug("");

        EnableSkip();
        HandleSlide();

        // On desktop with the tutorial off, each step back also calls the same screen reset that
        // ClickedClose uses.
        if (!CoreDesktop.Self.isBluetooth)
            if (!MainDataStorage.self.basicParamsData.isTutorialEnabled)
            {
                GetComponent<CoreDesktop>()
                    .HideAllButMenuAndWorkingScreens();
            }
    }

    /// <summary>
    /// Advances one slide, or starts the test from the final slide. When the current slide is the
    /// swab/UTM selector, it first appends the branch for the chosen sample.
    /// </summary>
    public void ClickedNext(bool isOverrideClick = false)
    {
        if (justClicked&&!isOverrideClick)
        {
            return;
        }

        // No step is taken while the slide pause timer runs.
        if (DelayTimerController.isDelayTimerWorking)
        {
            return;
        }

        if (currentSlide != null)
        {
            if (currentSlide.GetComponent<WizardElement>().IsFinal)
            {
                ClickedFinal();
                return;
            }

            if (currentSlide.GetComponent<WizardElement>().IsSwabUtm)
            {
                // The appended branch follows the current slide, so the increment below moves onto
                // its first slide. With nothing selected, the wizard stays put.
                switch (currentSlide.GetComponent<SwabUtmSelector>().GetCurrentElement)
                {
                    case SwabUtmSelector.WizardSelectableElements.swab:
                        ClickedSwab(true);
                        break;
                    case SwabUtmSelector.WizardSelectableElements.utm:
                        ClickedUtmVtm();
                        break;
                    case SwabUtmSelector.WizardSelectableElements.mokrota:
                        ClickedMokrota();
                        break;
                    case SwabUtmSelector.WizardSelectableElements.none:
                        return;
                }
            }
        }

        // The debounce starts only once the press is accepted.
        justClicked = true;
        Invoke("ResetJustClicked", 0.1f);

        // On the last slide the index stays put, and HandleSlide shows that slide again.
        if (curFrameIndex < slides.Count - 1)
        {
            curFrameIndex++;
        }

        HandleSlide();
    }

    /// <summary>
    /// The test starts only if WizardController grants permission for the selected element.
    /// Otherwise nothing happens and the final slide stays on screen.
    /// </summary>
    private void ClickedFinal()
    {
        if (wizControl.CheckPermissions(selectedElement))
        {
            wizControl.StartTest(selectedElement, newAssayId, preset);
        }
    }

    /// <summary>
    /// Hides the delay timer in Bluetooth mode and resets to the menu and working screens. In
    /// Bluetooth mode it also returns the state to the selected device.
    /// </summary>
    public void ClickedClose()
    {
        if (CoreDesktop.Self.isBluetooth)
        {
            delayTimer.Hide();
        }

        GetComponent<CoreDesktop>().HideAllButMenuAndWorkingScreens();
        if (CoreDesktop.Self.isBluetooth)
        {
            CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.SelectedDevice;
        }
    }

    public void ClickedSkip()
    {
        if (CoreDesktop.Self.isBluetooth)
        {
            delayTimer.Hide();
        }

        // Nothing to skip from the last or final slide.
        if (curFrameIndex == slides.Count - 1 || currentSlide.GetComponent<WizardElement>().IsFinal)
        {
            return;
        }

        // Moves to the first later slide that is the last one, final, or marked IsSkipToThis. For
        // example, from index 2 with slide 5 marked, slides 3 and 4 are passed over and slide 5 is
        // shown.
        for (int i = curFrameIndex + 1; i < slides.Count; i++)
        {
            curFrameIndex = i;
            var c = slides[curFrameIndex];
            if (i == slides.Count - 1 || c.IsFinal || c.IsSkipToThis)
            {
                HandleSlide();
                break;
            }
        }
    }

    public void SwipeDetector_OnSwipe(SwipeData data)
    {
        Debug.Log("Swipe in Direction: " + data.Direction.ToString());
        if (data.Direction == SwipeDirection.Left)
        {
            // Further swipes are disabled before acting, so one gesture causes one step.
            SwipeDetector.canDetect = false;
            ClickedNext();
        }
        if (data.Direction == SwipeDirection.Right)
        {
            SwipeDetector.canDetect = false;
            ClickedBack();
        }
    }
    
    /// <summary>
    /// Hides the old slide after calling its Leave, shows slides[curFrameIndex], and then sets up
    /// the new slide from its flags. The boolean returned by Show is passed to the pause check and
    /// to the code and name input controllers.
    /// </summary>
    private void HandleSlide()
    {
        if (currentSlide != null)
        {
            currentSlide.GetComponent<WizardElement>().Leave();
            currentSlide.SetActive(false);
        }

        WizardElement w = slides[curFrameIndex];
        currentSlide = w.gameObject;
        currentSlide.SetActive(true);
        var isShowParameterised = w.Show();
        header.text = Localization.Get(w.GetCustomHeader, true);
        debugText.text = "";

        // A pausing slide starts a 5 second timer, and ClickedNext ignores presses while
        // DelayTimerController reports it is running.
        if (w.NeedPause(isShowParameterised))
        {
            delayTimer?.Show(5f);
        }
        
        
        if (w.IsCodeParser)
        {
            // The code entry slide receives the shared parser, which Init prepared.
            currentSlide.GetComponent<WizardInputCodeController>().Show(wizParser, isShowParameterised);
            
        }

        if (w.IsInputText)
        {
            currentSlide.GetComponent<WizardInputNameController>().Show(isShowParameterised);
        }

        if (w.IsAcceptParams)
        {
            currentSlide.GetComponent<ConfirmTestParams>().SetData(preset);
        }

        // On desktop any animation left on the slide is stopped first; movie slides are then reset
        // and restarted below.
        var anim = currentSlide.GetComponent<TutorialAnimationController>();
        if (anim != null)
        {
            if (!CoreDesktop.Self.isBluetooth)
            {
                anim.ClickedStopAnimation();
            }
        }

        if (w.IsMovie)
        {
            currentSlide.GetComponent<TutorialAnimationController>().ResetAnimElements();
            currentSlide.GetComponent<TutorialAnimationController>().HideStatic();
            currentSlide.GetComponent<TutorialAnimationController>().PrepareElement();
            currentSlide.GetComponent<TutorialAnimationController>().ClickedStartAnimation(false);
        }

        if (w.IsSwabUtm)
        {
            // The snapshot holds the list before any branch is appended, which ClickedBack relies
            // on.
            slidesBeforeUtmVtm = new List<WizardElement>();
            foreach (var c in slides)
            {
                slidesBeforeUtmVtm.Add(c);
            }
            currentSlide.GetComponent<SwabUtmSelector>().Init();
        }

        // The skip button is dimmed and made unclickable on slides that disable it, and restored
        // otherwise.
        if (w.IsSkipDisabled)
        {
            DisableSkip();
        }
        else
        {
            EnableSkip();
        }
    }

    public void ShowDebug(string v)
    {
        // Shows the message and replays the fade. An empty string is used to clear it. A failure
        // here, such as a missing tween component, is only logged.
        try
        {
            debugText.gameObject.SetActive(true);
            debugText.text = v;
            debugText.GetComponent<TweenAlpha>().PlayForward();
            debugText.GetComponent<TweenAlpha>().ResetToBeginning();
        }
        catch
        {
            Debug.Log("NewtestDesktop.cs ShowDebug error!!!!!!!!!!! ");
        }
    }

    private void ResetJustClicked()
    {
        justClicked = false;
    }

    /// <summary>
    /// Leaves the button visible but without a collider and at 0.45 alpha.
    /// </summary>
    private void DisableSkip()
    {
        if (bSkip != null)
        {
            bSkip.GetComponent<Collider>().enabled = false;
            bSkip.GetComponent<UISprite>().alpha = 0.45f;
        }
    }

    private void EnableSkip()
    {
        if (bSkip != null)
        {
            bSkip.SetActive(true);
            bSkip.GetComponent<Collider>().enabled = true;
            bSkip.GetComponent<UISprite>().alpha = 1f;
        }
    }

    /// <summary>
    /// Stores the id handed to StartTest on the final slide, then advances.
    /// </summary>
    public void SetAssayId(string s)
    {
        newAssayId = s;
        ClickedNext();
    }

    /// <summary>
    /// Stores the preset and, when the tutorial is on, appends the sample sequence chosen by
    /// zabType. Values 0 and 2 pick a mobile variant by puncture and direct flags, 1 picks the
    /// nasopharyngeal path, and 3 or more adds just the last skip slide.
    /// </summary>
    public void SetNewPreset(WizardSelectedPreset _preset)
    {
        preset = _preset;
        
        // With the tutorial off no slides are added; only the preset is kept.
        if (!MainDataStorage.self.basicParamsData.isTutorialEnabled)
        {
            return;
        }
        if (preset.zabType == 0)//nazal
        {
            if (preset.isProkol)
            {
                if (preset.isDirect)
                {
                    AddSlides(mobile_nazal_direct_piercing);
                }
                else
                {
                    AddSlides(mobile_nazal_indirect_piercing);
                }
            }
            else
            {
                if (preset.isDirect)
                {
                    AddSlides(mobile_nazal_direct);
                }
                else
                {
                    AddSlides(mobile_nazal_indirect);
                }
            }
        }
        
        if (preset.zabType == 2)//sluna
        {
            if (preset.isProkol)
            {
                if (preset.isDirect)
                {
                    AddSlides(mobile_sluna_direct_piercing);
                }
                else
                {
                    AddSlides(mobile_sluna_indirect_piercing);
                }
            }
            else
            {
                if (preset.isDirect)
                {
                    AddSlides(mobile_sluna_direct);
                }
                else
                {
                    AddSlides(mobile_sluna_indirect);
                }
            }
        }


        //////НАЗОФАРИНГЕАЛЬНЫЙ
        if (preset.zabType == 1)
        {
            // Counts empty channels to detect the one combination that goes straight to UTM/VTM
            // slides.
            bool forceToUtm = false;
            int countEmptyChannels = 0;
            if (preset.channel1 == CompletedTests.AnalizType.empty)
            {
                countEmptyChannels++;
            }

            if (preset.channel2 == CompletedTests.AnalizType.empty)
            {
                countEmptyChannels++;
            }

            if (preset.channel3 == CompletedTests.AnalizType.empty)
            {
                countEmptyChannels++;
            }

            if (preset.channel4 == CompletedTests.AnalizType.empty)
            {
                countEmptyChannels++;
            }
            // Exactly two empty channels plus an IPC channel and a covid channel force the UTM/VTM
            // branch. For example, covid, IPC, empty, empty qualifies, while covid, IPC, empty and
            // a fourth analysis does not.
            if (countEmptyChannels == 2) //Если два пустые, то один из них IPC
            {
                bool isExistIPC = false;
                if (preset.channel1 == CompletedTests.AnalizType.IPC)
                {
                    isExistIPC = true;
                }

                if (preset.channel2 == CompletedTests.AnalizType.IPC)
                {
                    isExistIPC = true;
                }

                if (preset.channel3 == CompletedTests.AnalizType.IPC)
                {
                    isExistIPC = true;
                }

                if (preset.channel4 == CompletedTests.AnalizType.IPC)
                {
                    isExistIPC = true;
                }

                if (isExistIPC)
                {
                    if (preset.channel1 == CompletedTests.AnalizType.covid)
                    {
                        forceToUtm = true;
                    }

                    if (preset.channel2 == CompletedTests.AnalizType.covid)
                    {
                        forceToUtm = true;
                    }

                    if (preset.channel3 == CompletedTests.AnalizType.covid)
                    {
                        forceToUtm = true;
                    }

                    if (preset.channel4 == CompletedTests.AnalizType.covid)
                    {
                        forceToUtm = true;
                    }
                }
            }

            // Normally the second nasopharyngeal sequence is appended; in the forced case the
            // UTM/VTM slides are appended directly instead.
            if (!forceToUtm)
            {
                AddSlides(desktop_nazofar_second);

            }
            else
            {
                ClickedUtmVtm();
            }

            
        }
        
        // Only the last slide of skip_version is appended and initialised here.
        if (preset.zabType >= 3)
        {
            var c = skip_version.Slides[skip_version.Slides.Length - 1];
            slides.Add(c);
            c.Init();
        }
        
    }

    public void ClickedQR()
    {
        qrControl.ClickedScan();
    }

    /// <summary>
    /// Appends the swab branch chosen by the preset's puncture and direct flags. ClickedUtmVtm and
    /// ClickedMokrota below do the same for their samples, and all three need preset to be set.
    /// </summary>
    public void ClickedSwab(bool isClickNext = true)
    {
        if (preset.isProkol)
        {
            if (preset.isDirect)
            {
                AddSlides(desktop_nazofar_third_swab_direct_piercing);
            }
            else
            {
                AddSlides(desktop_nazofar_third_swab_indirect_piercing);
            }
        }
        else
        {
            if (preset.isDirect)
            {
                AddSlides(desktop_nazofar_third_swab_direct);
            }
            else
            {
                AddSlides(desktop_nazofar_third_swab_indirect);
            }
        }
    }

    public void ClickedUtmVtm()
    {
        if (preset.isProkol)
        {
            if (preset.isDirect)
            {
                AddSlides(desktop_nazofar_third_utmvtm_direct_piercing);
            }
            else
            {
                AddSlides(desktop_nazofar_third_utmvtm_indirect_piercing);
            }
        }
        else
        {
            if (preset.isDirect)
            {
                AddSlides(desktop_nazofar_third_utmvtm_direct);
            }
            else
            {
                AddSlides(desktop_nazofar_third_utmvtm_indirect);
            }
        }
    }

    public void ClickedMokrota()
    {
        if (preset.isProkol)
        {
            if (preset.isDirect)
            {
                AddSlides(desktop_nazofar_third_mokrota_direct_piercing);
            }
            else
            {
                AddSlides(desktop_nazofar_third_mokrota_indirect_piercing);
            }
        }
        else
        {
            if (preset.isDirect)
            {
                AddSlides(desktop_nazofar_third_mokrota_direct);
            }
            else
            {
                AddSlides(desktop_nazofar_third_mokrota_indirect);
            }
        }
    }
}
