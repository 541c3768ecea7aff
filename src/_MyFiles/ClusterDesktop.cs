/*
 * Lays out device gadgets in a fixed set of cluster columns, each grouped under a parent serial,
 * and keeps the selection and chart views in step with them. Init resets every slot, registers
 * itself as Self, and in manual mode reapplies the saved assignments from MainDataStorage, pruning
 * any parents it cannot place and rerunning itself. UpdateElement maps each reported uid to a slot
 * in currentGadgets, either by finding a free slot (auto position) or from the saved layout.
 * FlagAllDisconnected clears isOnline, and DataCollectedManagingDevices then drops entries still
 * offline and refreshes the start/stop buttons and the selection view. ClickedGadget edits
 * selectedGadgets, and ShowAllCharts draws the selected gadgets on one shared scale.
 */
using UnityEngine;
using System.Collections.Generic;

public class ClusterDesktop : MonoBehaviour
{
	/// <summary>
	/// Set in Init, so Self is null until the first Init runs.
	/// </summary>
	private static ClusterDesktop self;
	public ClusterColumn[] clusters;

	/// <summary>
	/// Keyed by device uid; filled by UpdateElement, pruned by DataCollectedManagingDevices and
	/// replaced with an empty map on each Init.
	/// </summary>
	internal Dictionary<string, GadgetElement> currentGadgets;
    /// <summary>
    /// Its Count decides the view: one gadget gets the single detail panel, more than one gets the
    /// multi-chart view.
    /// </summary>
    internal List<GadgetElement> selectedGadgets;
	public GameObject unassigDetected;
	public GameObject bStartAll;
	public GameObject bStopAll;
	public GameObject bConfirmStopAll;
	public GraphDataLowLevel treshholdGraph;

	public static ClusterDesktop Self
	{
		get
		{
			return self;
		}
	}

	/// <summary>
	/// Counts DataCollectedManagingDevices calls that run with a multi-selection; the charts are
	/// redrawn on the sixth call and the count restarts.
	/// </summary>
	private int multiCounter;

    /// <summary>
    /// Recomputed by ShowAllCharts as the largest uCntPoints in the selection.
    /// </summary>
    private int maxPoints;

    public int MaxPoints
    {
        get
        {
            return maxPoints;
        }
    }

    public UIGrid gridToUpdate;
    public GameObject one;
    public GameObject two;

    [SerializeField]
    private ClusterVisibility cvis;

    public void Init()
    {
		Debug.Log ("Init clusterDesktop");
		// Assigned before the child tools are initialised, so they can already reach
		// ClusterDesktop.Self.
		self = this;
		DeselectAll ();
		var tool = GetComponentInChildren<IClusterStartStop> ();
		if (tool != null)
		{
			tool.Init (this);
		}
		var tool2 = GetComponentInChildren<IClusterSelectorTool> ();
		if (tool2 != null) 
		{
			tool2.Init (this);
		}
		if(CoreDesktop.Self.isBluetooth)
		{
		var tool3 = GetComponentInChildren<IMobileScrollHelper> ();
		if (tool3 != null)
		{
			tool3.Init (this);
		}
		} else {
			CoreDesktop.Self.NvmCollectorManager.Init ();
		}

		bStopAll.SetActive (false);
		bStartAll.SetActive (false);
		bConfirmStopAll.SetActive (false);
		bConfirmStopAll.GetComponent<UISprite> ().width = 274;
		bStopAll.GetComponent<UISprite> ().width = 274;

		unassigDetected.SetActive (false);
        selectedGadgets = new List<GadgetElement>();
		currentGadgets = new Dictionary<string, GadgetElement>();

		// Column headers come from this array by index, so there can be at most 12 columns.
		string[] names = new string[] {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L"};
        for (int i = 0; i < clusters.Length; i++)
        {
			var element = clusters [i];
			element.myParentSerial = "";
			element.columnHeader.text = names [i];
			// An empty uid together with offline status is what UpdateElement treats as a free
			// slot.
			foreach (var elem in element.gadgets)
			{
				elem.SetOffline ();
                if (!CoreDesktop.Self.isBluetooth)
                {
                    elem.DisableDrag();
                }
                elem.uid = "";
				elem.master_uid = "";
				elem.nAddress = 0;
				elem.isAssigned = false;
                if(!MainDataStorage.self.basicParamsData.autoPosition)
                    elem.SetUnassigned ();
			}
		}

        // Collects parent serials whose saved assignments cannot be applied, so every entry under
        // those parents is dropped.
        var resetClusters = new List<string>();
        if(!MainDataStorage.self.basicParamsData.autoPosition)
        {
		foreach (var item in MainDataStorage.self.progress.assignedGadgets) {
			if (item.positionInCluster == -1)
			{
				Debug.Log ("::ERROR! Got -1 cur gadget! Resetting cluster");
                    if(!resetClusters.Contains(item.master_uid))
                        resetClusters.Add(item.master_uid);
			} else
			{
				// Only the slot lookup is inside the try, so a positionInCluster beyond the
				// column's slots is caught; the column takes the parent serial of the last entry
				// placed in it.
				var col = clusters [item.clusterPosition];
				try
				{
					col.gadgets [item.positionInCluster].SetAssigned ();
					col.gadgets [item.positionInCluster].isAssigned = true;
					col.gadgets [item.positionInCluster].uid = item.uid;
					col.gadgets [item.positionInCluster].master_uid = item.master_uid;
					col.myParentSerial = item.master_uid;
				} catch
				{
                        if (!resetClusters.Contains(item.master_uid))
                            resetClusters.Add(item.master_uid);
					Debug.LogError ("*****Error! col.gadgets[item.positionInCluster].SetAssigned();" + item.clusterPosition + "_" + item.positionInCluster);
				}
			}
		}
            // The list is rebuilt without the rejected parents, saved, and Init runs again. The
            // entries that remain all passed the first time, so the rerun has nothing left to
            // reject. The return keeps the rest of this outer call from running after the rerun.
            if(resetClusters.Count > 0)
            {
                GadgetData[] ar = new GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                MainDataStorage.self.progress.assignedGadgets.CopyTo(ar);
                MainDataStorage.self.progress.assignedGadgets.Clear();
                foreach (var item in ar)
                {
                    if (!resetClusters.Contains(item.master_uid))
                        MainDataStorage.self.progress.assignedGadgets.Add(item);
                }
                MainDataStorage.self.SaveGameProgress();
                Init();
                return;
            }
        }
        if (cvis != null)
        {
            cvis.Init();
        }
	}

	public void DeselectAll()
	{
			Debug.Log ("ERROR! ClusterDesktop Deselect call! Check code!");
        if(ClusterSelectorTool.self != null)
        {
            ClusterSelectorTool.self.DeselectAll();
        }
	}

	internal GadgetElement GetZeroPlask()
	{
		// The same slot that single-mobile Bluetooth mode always fills.
		return clusters [0].gadgets [0];
	}

	/// <summary>
	/// Init replaces currentGadgets and selectedGadgets and resets every slot, so all tracked
	/// devices are forgotten until they report again.
	/// </summary>
	public void ClearCurrentGadgets()
	{
		DeselectAll ();
		Init ();
		GetComponent<SelectedDeviceDesktop> ().ClearGraphs ();
	}

	public void ClickedGadget(GadgetElement el)
	{

        Debug.Log(":::CALLED CLICKED GADGET");
        // With Ctrl held, the click toggles el in or out of the selection, and the resulting count
        // picks the single, multi or hidden view.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
           
            if (!el.isSelected)
            {
                el.Select();
                selectedGadgets.Add(el);
            }
            else
            {
                el.Deselect();
                selectedGadgets.Remove(el);
            }

            if (selectedGadgets.Count == 1)
            {
                GetComponent<SelectedDeviceDesktop>().Show();
                GetComponent<SelectedDeviceDesktop>().ShowSingle();
                GetComponent<SelectedDeviceDesktop>().SetData(el, false);
            }
            else if (selectedGadgets.Count > 1)
            {
                GetComponent<SelectedDeviceDesktop>().ShowMulti();
                ShowAllCharts();
            }
            else
            {
                GetComponent<SelectedDeviceDesktop>().Hide();
            }
        }
        else
        {
            // A plain click replaces the selection with el, unless el was the only gadget
            // selected, in which case the selection is cleared. With selection {A}, clicking A
            // hides the panel; with {A,B}, clicking A leaves {A}.
            bool lastExist = true;
            foreach (var item in selectedGadgets)
            {
                if (item == el && selectedGadgets.Count == 1)
                {
                    lastExist = false;
                }

                item.Deselect();
            }
            selectedGadgets = new List<GadgetElement>();
            if (lastExist)
            {
                selectedGadgets.Add(el);
                el.Select();
                GetComponent<SelectedDeviceDesktop>().Show();
                GetComponent<SelectedDeviceDesktop>().ShowSingle();
                GetComponent<SelectedDeviceDesktop>().SetData(el, false);
            }
            else
            {
                GetComponent<SelectedDeviceDesktop>().Hide();
            }
            GetComponent<SelectedDeviceDesktop>().toplevel_grid.Reposition();
            GetComponent<SelectedDeviceDesktop>().MinigridReposition();
        }
    }


    public void ResetDeselectedEnlight()
    {
        // Calls Deselect on every tracked gadget that is not currently selected.
        foreach (var item in currentGadgets)
        {
            if (selectedGadgets.Contains(item.Value))
            {
                continue;
            }
            else
            {
                item.Value.Deselect();
            }
        }
    }

    public void MobileClickedDeselect()
	{
		MobileScrollHelper.self.MobileClickedDeselect ();
	}

    /// <summary>
    /// Works in three passes: the first finds the longest point count, the first preset and the
    /// highest threshold, and whether presets differ; the second draws each chart and takes its
    /// peak; the third finalizes every chart against the shared maxY so all use one scale.
    /// </summary>
    internal void ShowAllCharts()
    {
        GetComponent<SelectedDeviceDesktop>().mcharts.ResetElement();
        float maxY = 0f;
        int maxTreshholdY = 0;
        maxPoints = 0;
        WizardSelectedPreset upperPreset = null;
        bool multiTest = false;
        foreach (var item in selectedGadgets)
        {
            if (item.deviceStatus.uCntPoints > maxPoints)
                maxPoints = item.deviceStatus.uCntPoints;

            // The first gadget with a non-null preset becomes the reference, and later ones only
            // raise the threshold or mark the selection as mixed. Example: thresholds 40 and 55
            // with chart peaks of 50 give an axis maximum of 55.
            if (upperPreset != null)
            {
                if (item.CurTest != null && item.CurTest.preset != null)
                {
                    if (item.CurTest.preset.threshold > maxTreshholdY)
                        maxTreshholdY = item.CurTest.preset.threshold;

                    if (upperPreset.code != item.CurTest.preset.code)
                        multiTest = true;
                }
            }
            else if (item.CurTest != null)
            {
                upperPreset = item.CurTest.preset;
                if (upperPreset != null)
                    maxTreshholdY = upperPreset.threshold;
            }
        }
        GetComponent<MultiChartsDesktop>().tcontrol.SetTime(maxPoints);

        var selectedDevice = GetComponent<SelectedDeviceDesktop>();
        foreach (var item in selectedGadgets)
        {
            float maxS = 0;
            if (item != null)
                maxS = selectedDevice.Mcharts.Show(item);
            if (maxS > maxY)
            {
                maxY = maxS;
            }
        }


        if (maxTreshholdY > maxY)
            maxY = maxTreshholdY;

        foreach (var item in selectedGadgets)
        {
            GetComponent<SelectedDeviceDesktop>().mcharts.FinalizeElement(item, maxY);
        }


        if (treshholdGraph != null)
        {
            treshholdGraph.gameObject.SetActive(true);
            // The threshold line is a single series with only its first point carrying the value;
            // it is hidden when the selected tests differ.
            TelvoMex.Point[,] points = new TelvoMex.Point[1,4];
            points[0, 0] = new TelvoMex.Point() { X = 0, Y = maxTreshholdY, RawY = 0 };
            points[0, 1] = new TelvoMex.Point() { X = 0, Y = 0, RawY = 0 };
            points[0, 2] = new TelvoMex.Point() { X = 0, Y = 0, RawY = 0 };
            points[0, 3] = new TelvoMex.Point() { X = 0, Y = 0, RawY = 0 };
            treshholdGraph.SetData(points, 0, 20, DetailsDesktop.isRaw,true);
            treshholdGraph.FinalizeData(maxY);
        }
        if (treshholdGraph != null)
            treshholdGraph.gameObject.SetActive(!multiTest);
            

        // Mixed tests get no shared preset in the legend.
        if (multiTest)
            upperPreset = null;

        GetComponent<SelectedDeviceDesktop>().mcharts.DisplayLegendsAndData(upperPreset);
    }

	/// <summary>
	/// In Bluetooth mode gadgets with address 0 keep isOnline; all others are marked offline and
	/// must be reported again before DataCollectedManagingDevices runs, or they are removed.
	/// </summary>
	public void FlagAllDisconnected()
	{
            if (currentGadgets.Count == 0)
                return;
		foreach (var item in currentGadgets)
		{
            if(CoreDesktop.Self.isBluetooth)
            {
                if (item.Value.nAddress != (byte)0)
                {
                    item.Value.isOnline = false;
                }
            } else
            {
                item.Value.isOnline = false;
            }
		}
		unassigDetected.SetActive (false);
	}

	public void DataCollectedManagingDevices()
	{
		bool foundStartable = false;
		bool foundStopable = false;
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // modified while it is being enumerated.
            var removes = new List<string>();
		foreach (var item in currentGadgets)
		{
			if (item.Value.isOnline == false)
			{
                    removes.Add(item.Value.uid);
					if (item.Value.isSelected)
					{
						if (selectedGadgets.Contains (item.Value))
                        {
							selectedGadgets.Remove (item.Value);
                        }
					}
					item.Value.SetOffline ();
			} else
			{
                    if (item.Value.CurTest != null)
                    {
                            // A gadget counts as startable only when it is Ready, has a cartridge
                            // ID that is not empty, null or the localized "Not set", and has
                            // isReadyToStart set.
                            if (item.Value.deviceStatus.status == TelvoMex.DeviceStatus.Ready &&
                                item.Value.CurTest.cartridgeID != "" &&
                                item.Value.CurTest.cartridgeID != null &&
                                item.Value.CurTest.cartridgeID != Localization.Get("Not set", true) &&
                                item.Value.isReadyToStart)
                            {
                                foundStartable = true;
                            }  
                        if (item.Value.deviceStatus.status == TelvoMex.DeviceStatus.InProgress)
                            foundStopable = true;
                    }
			}
		}
            foreach (var item in removes)
            {
                currentGadgets.Remove(item);
            }
            removes.Clear();

            // remove empty clusters
            for (int i = 0; i < clusters.Length; i++)
            {
                // In auto-position mode a column with no online slot loses its parent serial, so
                // UpdateElement can give it to the next new parent.
                var cur = clusters[i];
                bool found = false;
                foreach (var item in cur.gadgets)
                {
                    if (item.isOnline)
                    {
                        found = true;
                    }
                }
                if(!found && MainDataStorage.self.basicParamsData.autoPosition)
                {
                    clusters[i].myParentSerial = "";
                }
            }

		bStartAll.SetActive (foundStartable);
		bStopAll.SetActive (foundStopable);

		if (selectedGadgets.Count > 0)
		{
            if (selectedGadgets.Count == 1)
            {
                GetComponent<SelectedDeviceDesktop>().ShowSingle();
                GetComponent<SelectedDeviceDesktop>().SetData(selectedGadgets[0], false);
            }
		} else
		{
			GetComponent<SelectedDeviceDesktop>().Hide ();
		}
		if (selectedGadgets.Count > 1)
		{
			multiCounter++;
			// Throttles the multi-chart redraw to one in six calls.
			if (multiCounter > 5)
			{
				multiCounter = 0;
				GetComponent<SelectedDeviceDesktop>().ShowMulti ();
				ShowAllCharts ();
			}
		}
	}
        /// <summary>
        /// Holds parent serials, not gadget uids, for the manual-mode cleanup below; replaced on
        /// each such call.
        /// </summary>
        List<string> uidsToRemove = new List<string>();
	public void UpdateElement(string uid, string master_serial, byte addr, TelvoMex.SDeviceStatus deviceStatus, bool isCube = false)
	{
			// A known uid only gets its address and status refreshed; placement happens only the
			// first time a uid is seen.
			if (currentGadgets.ContainsKey (uid))
			{
				currentGadgets [uid].nAddress = addr;
				currentGadgets [uid].UpdateElement (deviceStatus);
				return;
			}
			if (MainDataStorage.self.basicParamsData.autoPosition)
			{
				if (CoreDesktop.Self.isBluetooth)
				{
					if (CoreDesktop.Self.isSingleMobile)
					{
						// Single-mobile mode always reuses slot 0 of column 0, whichever device
						// reports.
						var column = clusters [0];
						column.myParentSerial = master_serial;
						column.gadgets [0].SetElement (uid, master_serial, addr, 0, 0);
						column.gadgets [0].UpdateElement (deviceStatus);
						currentGadgets.Add (uid, column.gadgets [0]);
					} else
					{
						// Multi-device Bluetooth places each new uid in the first free slot of
						// column 0, with slot index i and cluster 0.
						bool found = false;
						var column = clusters [0];
						for (int i = 0; i < column.gadgets.Length; i++)
						{
							if (column.gadgets [i].isOnline == false && column.gadgets [i].uid == "")
							{
								column.gadgets [i].SetElement (uid, master_serial, addr, i, 0);
								column.gadgets [i].UpdateElement (deviceStatus);
								currentGadgets.Add (uid, column.gadgets [i]);
								found = true;
								break;
							}
						}
						if (!found)
						{
							Debug.Log (":::ERROR!::: CANT FIND ELEMENT insine a parent cluster");
						}
					}	
		
				} else
				{
					// A cube skips the parent search and always goes to a free column. Otherwise
					// the column already owned by master_serial gets the device in its first free
					// slot. If that column is full, foundParent stays true, so no new column is
					// claimed and the device is not placed.
					bool foundParent = false;
					if (!isCube)
					{
						for (int i = 0; i < clusters.Length; i++)
						{
							var column = clusters [i];
							if (column.myParentSerial == master_serial)
							{
								foundParent = true;
								bool found = false;
								for (int j = 0; j < column.gadgets.Length; j++)
								{
									if (column.gadgets [j].isOnline == false && column.gadgets [j].uid == "")
									{
										column.gadgets [j].SetElement (uid, master_serial, addr, j, i);
										column.gadgets [j].UpdateElement (deviceStatus);
										currentGadgets.Add (uid, column.gadgets [j]);
										found = true;
										break;
									}

								}
								if (found)
								{
									break;
								} else
								{
									Debug.Log (":::ERROR!::: CANT FIND ELEMENT inside a parent cluster");
									break;
								}

							}
						}
					}


					if (!foundParent)
					{
						// A parent with no column claims the first column with an empty serial and
						// takes slot 0. Parents X then Y go to columns 0 and 1.
						bool foundFree = false;
						for (int i = 0; i < clusters.Length; i++)
						{
							var column = clusters [i];
							if (column.myParentSerial == "")
							{
								foundFree = true;
								column.myParentSerial = master_serial;

								column.gadgets [0].SetElement (uid, master_serial, addr, 0, i);
								column.gadgets [0].UpdateElement (deviceStatus);
								currentGadgets.Add (uid, column.gadgets [0]);
								break;
							}
						}
						if (!foundFree)
						{
							Debug.Log ("Cant find free cluster!");
							return;
						}
					}
				}

			} else
			{
				// Manual mode only places uids that appear in the saved assignments; any other uid
				// raises the unassigned indicator and is ignored.
				bool found = false;
                uidsToRemove = new List<string>(); 
				GadgetData foundGadget = null;
				foreach (var item in MainDataStorage.self.progress.assignedGadgets)
				{
					if (item.uid == uid)
					{
						foundGadget = item;
						found = true;
						break;
					}
				}
				if (!found)
				{
					unassigDetected.SetActive (true);
					return;
				}

				{
					// The saved column for this uid must be the column that currently carries
					// master_serial. If no column carries it, or a different one does, the saved
					// entries for both parent serials are dropped, saved, and Init rebuilds the
					// layout. Example: the saved column belongs to P1 but the device reports
					// parent P2, so entries under P1 and P2 are removed.
					bool isParentFound = true;
					var col = clusters [foundGadget.clusterPosition];
					ClusterColumn targetCluster = null;
					foreach (var anotherCol in clusters)
					{
						if (anotherCol.myParentSerial == master_serial)
						{
							targetCluster = anotherCol;
							break;
						}
					}

					if (targetCluster == null)
					{
						isParentFound = false;
						uidsToRemove.Add (master_serial);
						uidsToRemove.Add (col.myParentSerial);
					}else if (targetCluster.myParentSerial != col.myParentSerial)
					{
						isParentFound = false;
						uidsToRemove.Add (targetCluster.myParentSerial);
						uidsToRemove.Add (col.myParentSerial);
					}
					if (!isParentFound)
					{
						Debug.Log (":::found 2");
						unassigDetected.SetActive (true);
						//Clear securelly
                        if (uidsToRemove.Count > 0)
                        {
                            GadgetData[] ar = new GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                            MainDataStorage.self.progress.assignedGadgets.CopyTo(ar);
                            MainDataStorage.self.progress.assignedGadgets.Clear();
                            foreach (var item in ar)
                            {
                                if (!uidsToRemove.Contains(item.master_uid))
                                    MainDataStorage.self.progress.assignedGadgets.Add(item);
                            }
                            MainDataStorage.self.SaveGameProgress();
                            Init();
                           
							
                                return;
                        }

                    }
					else
					{
						//gadgets
						col.gadgets [foundGadget.positionInCluster].SetElement (uid, master_serial, addr, foundGadget.positionInCluster, foundGadget.clusterPosition);
						col.gadgets [foundGadget.positionInCluster].nAddress = addr;
						col.gadgets [foundGadget.positionInCluster].UpdateElement (deviceStatus);

						currentGadgets.Add (uid, col.gadgets [foundGadget.positionInCluster]);
					}
				}
			}

	}
}
