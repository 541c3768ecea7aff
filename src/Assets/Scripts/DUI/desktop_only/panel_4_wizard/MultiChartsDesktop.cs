/*
 * Builds one chart per gadget element under a shared container, keeps a uid-to-chart map, and
 * drives four colored legend buttons whose on/off state lives in a static dictionary passed to
 * every chart's ChartsManager. Init must run first, because it creates the map and the legend
 * dictionary that every other method reads. Show adds a chart and returns the value from SetData;
 * FinalizeElement later passes a max to each of that chart's four lines. Clicking a legend or the
 * raw toggle changes state and asks ClusterDesktop to redraw all charts, while clicking the chart
 * area selects the element whose line point lies nearest the cursor.
 */
using System.Collections.Generic;
using UnityEngine;


public class MultiChartsDesktop : MonoBehaviour
{

    public GameObject chartsElement;
    /// <summary>
    /// Filled only by Show through Add, so each uid may be shown once between resets.
    /// </summary>
    Dictionary<string, GameObject> uidToChart;

    public GameObject cont;
    public UIToggle rawToggle;
    public UIToggle rawToggleMain;
    public GameObject redLeg;
    public GameObject greenLeg;
    public GameObject blueLeg;
    public GameObject yellowLeg;

    public UILabel redText;
    public UILabel greenText;
    public UILabel blueText;
    public UILabel yellowText;

    public UILabel multiMax;

    /// <summary>
    /// Static, so every instance shares it; keys are exactly "red", "green", "blue" and "yellow",
    /// the strings ClickedLegend expects.
    /// </summary>
    public static Dictionary<string, bool> legStatus;

    public bool isMulti;
    public TimeControl tcontrol;

	internal bool isCubes = false;
	public UIGrid legGrid;
	public GameObject selectDeviceTypePanel;

    public void Init()
    {
        uidToChart = new Dictionary<string, GameObject>();
        // Replacing the static dictionary here resets every channel to visible for all instances.
        legStatus = new Dictionary<string, bool>();
        legStatus.Add("red", true);
        legStatus.Add("green", true);
        legStatus.Add("blue", true);
        legStatus.Add("yellow", true);
    }

    public void ResetElement()
    {
        // Charts are hidden before the map is replaced, and the container's children are destroyed
        // after.
        foreach (KeyValuePair<string, GameObject> item in uidToChart)
        {
            item.Value.SetActive(false);
        }

        uidToChart = new Dictionary<string, GameObject>();

        NGUITools.DestroyChildren(cont.transform);

        // The raw toggle is shown only in debug mode and mirrors the current global raw flag.
        rawToggle.gameObject.SetActive(OptionsDesktop.isDebug);
        rawToggle.value = DetailsDesktop.isRaw;
    }

	internal void DisplayLegendsAndData(WizardSelectedPreset preset)
	{
		legGrid.gameObject.SetActive(true);
		selectDeviceTypePanel.SetActive(false);
		isCubes = false;

		var t1 = MainDataStorage.self.basicParamsData.type1;
		var t2 = MainDataStorage.self.basicParamsData.type2;
		var t3 = MainDataStorage.self.basicParamsData.type3;
		var t4 = MainDataStorage.self.basicParamsData.type4;


		// Channels map to colors as red = 1, yellow = 2, blue = 3, green = 4; the same order is
		// used for the preset labels below.
		redText.text = Localization.Get("channel 1");
		yellowText.text = Localization.Get("channel 2");
		blueText.text = Localization.Get("channel 3");
		greenText.text = Localization.Get("channel 4");
		// A legend that was hidden comes back switched on, while a visible one keeps the state the
		// user toggled.
		if (!redLeg.activeSelf) legStatus["red"] = true;
		if (!greenLeg.activeSelf) legStatus["green"] = true;
		if (!blueLeg.activeSelf) legStatus["blue"] = true;
		if (!yellowLeg.activeSelf) legStatus["yellow"] = true;
		redLeg.SetActive(true);
		greenLeg.SetActive(true);
		blueLeg.SetActive(true);
		yellowLeg.SetActive(true);

		if (preset != null) {
			t1 = preset.channel1;
			t2 = preset.channel2;
			t3 = preset.channel3;
			t4 = preset.channel4;

			SelectedDeviceHelpers.SetTypeNameLabel(t1, redText);
			SelectedDeviceHelpers.SetTypeNameLabel(t2, yellowText);
			SelectedDeviceHelpers.SetTypeNameLabel(t3, blueText);
			SelectedDeviceHelpers.SetTypeNameLabel(t4, greenText);

			// A channel whose type equals the enum default is hidden and marked off, so its line
			// is not drawn.
			if (t1 == default(CompletedTests.AnalizType)) {
				redLeg.SetActive(false);
				legStatus["red"] = false;
			}
			if (t2 == default(CompletedTests.AnalizType)) {
				yellowLeg.SetActive(false);
				legStatus["yellow"] = false;
			}
			if (t3 == default(CompletedTests.AnalizType)) {
				blueLeg.SetActive(false);
				legStatus["blue"] = false;
			}
			if (t4 == default(CompletedTests.AnalizType)) {
				greenLeg.SetActive(false);
				legStatus["green"] = false;
			}
		}

		// Repositioning after the activation changes lets the grid close gaps left by hidden
		// legends.
		legGrid.Reposition();
		DisplayLegButtons();
	}

	void DisplayLegButtons()
    {
        SetLegColor(redLeg, legStatus["red"]);
        SetLegColor(greenLeg, legStatus["green"]);
        SetLegColor(blueLeg, legStatus["blue"]);
        SetLegColor(yellowLeg, legStatus["yellow"]);

        foreach (KeyValuePair<string, GameObject> item in uidToChart)
        {
            // Every chart receives the same dictionary, so one legend click affects all charts.
            item.Value.GetComponent<ChartsManager>().SetChartsVisible(legStatus);
        }
    }

    private void SetLegColor(GameObject selectedLeg, bool v)
    {
        // Off legends are dimmed to 0.2 alpha rather than hidden, so they stay clickable to turn
        // back on.
        if (v)
        {
            selectedLeg.GetComponent<UISprite>().alpha = 1;
        }
        else
        {
            selectedLeg.GetComponent<UISprite>().alpha = 0.2f;
        }
    }

    public void ClickedLegend(string leg)
    {
        // leg must be one of the four keys; any other string makes the dictionary lookup throw.
        legStatus[leg] = !legStatus[leg];

        gameObject.GetComponent<ClusterDesktop>().ShowAllCharts();
    }

    public void ClickedToggleButton()
    {
        // The raw flag is stored globally and the working data rebuilt before the charts are
        // redrawn.
        DetailsDesktop.isRaw = rawToggle.value;
        CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().UpdateWorkingData();

        gameObject.GetComponent<ClusterDesktop>().ShowAllCharts();
    }

    internal float Show(GadgetElement item)
    {

        GameObject temp = null;

        // Samples with 8 or fewer points get no chart and return 0, so FinalizeElement later skips
        // their uid.
        if (item.CurTest != null && item.CurTest.sample != null && item.CurTest.sample.Points != null && item.CurTest.sample.Points.Length > 8)
        {
            temp = NGUITools.AddChild(cont, chartsElement);

            temp.SetActive(true);

            uidToChart.Add(item.uid, temp);

            return temp.GetComponent<ChartsManager>().SetData(item);
        }
        else
        {
            return 0f;
        }

    }

    internal void ResetData()
    {
        uidToChart.Clear();
    }

    public void ClickedCharts()
    {
        Camera cam = CoreDesktop.Self.interface_camera;
        // The mouse position is projected onto the camera's near plane, then z is set to 0 for the
        // distance test.
        Vector3 clickPosition = Input.mousePosition;
        float zdist = cam.nearClipPlane;
        Vector3 screenCoords = new Vector3(clickPosition.x, clickPosition.y, zdist);

        Vector3 point = cam.ScreenToWorldPoint(screenCoords);
        point.z = 0;

        int nChartCluster = 0;
        GameObject closest = null;
        string closestUID = "";
        // Starting at 999 means any point wins the first comparison; only a nearest distance below
        // 2 selects, e.g. 1.5 selects and 2.5 does nothing.
        float closestDist = 999f;

        foreach (KeyValuePair<string, GameObject> item in uidToChart)
        {
            var linesList = new GameObject[] {
                            item.Value.GetComponent<ChartsManager>().red.gameObject,
                            item.Value.GetComponent<ChartsManager>().blue.gameObject,
                            item.Value.GetComponent<ChartsManager>().yellow.gameObject,
                            item.Value.GetComponent<ChartsManager>().green.gameObject
                        };

            foreach (var line in linesList)
            {
                LineRenderer lr = line.GetComponent<LineRenderer>();
                if (lr != null)
                {
                    Vector3[] positions = new Vector3[lr.positionCount];
                    lr.GetPositions(positions);
                    foreach (Vector3 item2 in positions)
                    {
                        // Line positions are treated as local and converted through the line's
                        // transform before measuring.
                        Vector3 worldPos = lr.transform.TransformPoint(item2);
                        var curDist = Vector3.Distance(point, worldPos);
                        if (curDist < closestDist)
                        {
                            closest = lr.gameObject;
                            closestDist = curDist;
                            closestUID = item.Key;
                        }
                    }
                }
            }

            nChartCluster++;

        }

        if (closestDist < 2f && closest != null)
        {
            Debug.Log("closestDist = " + closestDist + " and closestLine = " + closest.name);
            ClusterSelectorTool.self.SelectElementByUID(closestUID);
        }
    }

    internal void FinalizeElement(GadgetElement item, float max)
    {
        // Elements that Show skipped have no chart, so there is nothing to finalize.
        if (!uidToChart.ContainsKey(item.uid))
        {
            return;
        }
        var graph = uidToChart[item.uid];
        graph.GetComponent<ChartsManager>().red.FinalizeData(max);
        graph.GetComponent<ChartsManager>().blue.FinalizeData(max);
        graph.GetComponent<ChartsManager>().green.FinalizeData(max);
        graph.GetComponent<ChartsManager>().yellow.FinalizeData(max);

        if (multiMax != null)
        {
            // The label shows the max from the most recent call.
            multiMax.text = max.ToString();
        }
    }
}
