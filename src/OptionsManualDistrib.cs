/*
 * Drives the manual device-distribution screen. Top columns are filled from the saved assignment
 * list. Each device reported through UpdateElement is either matched to its saved slot or parked
 * in a bottom column keyed by its master serial. currentGadgets maps each live device uid to the
 * GadgetElement showing it, and Init recreates it empty. Moving a bottom column up (ClickedAuto or
 * a drag ending in CompletedDrag) and reordering inside a column both rewrite
 * MainDataStorage.self.progress.assignedGadgets and save it. Init must run before the update
 * methods, since it sets self and creates currentGadgets.
 */
using TelvoMex;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class OptionsManualDistrib : MonoBehaviour
{
    /// <summary>
    /// Set by Init; FlagAllDisconnected, UpdateElement and DataCollectedManagingDevices return at
    /// once while it is null.
    /// </summary>
    public static OptionsManualDistrib self;

    /// <summary>
    /// Top-grid columns. Saved records index this array by clusterPosition, and Init names the
    /// columns A to L by index, so it holds at most twelve.
    /// </summary>
    public ClusterColumn[] clusters_assigned;
    /// <summary>
    /// Bottom-grid columns, each holding the devices of one master serial that are not in the saved
    /// assignment; an empty myParentSerial marks a free column.
    /// </summary>
    public ClusterColumn[] clusters_unassigned;
    /// <summary>
    /// The one gadget currently highlighted through ClickedGadget, or null.
    /// </summary>
    GadgetElement selectedGadget;
    /// <summary>
    /// Live devices by uid, added by UpdateElement, repointed by ClickedAuto and pruned when
    /// devices go offline or their column is released.
    /// </summary>
    Dictionary<string, GadgetElement> currentGadgets;

    public UIGrid topGrid;
    public UIGrid bottomGrid;

    public GameObject noDevicesLabel;



    /// <summary>
    /// Master serials whose saved records get dropped; UpdateElement and CompletedDrag each start
    /// it anew.
    /// </summary>
    List<string> uidsToRemove = new List<string>();

    /// <summary>
    /// Resets every column and gadget to an empty offline state, then replays the saved assignment
    /// list onto the top columns. Live state is lost here, so callers that rewrite the saved list
    /// call Init and rely on later UpdateElement calls to fill currentGadgets again.
    /// </summary>
    internal void Init()
    {
        self = this;

        currentGadgets = new Dictionary<string, GadgetElement>();

        if (selectedGadget != null)
        {
            selectedGadget.Deselect();
        }
        selectedGadget = null;

        foreach (ClusterColumn c in clusters_unassigned)
        {
            // Repositioning under Alphabetic puts the children back in name order, undoing any
            // drag reordering. Vertical is restored afterwards so later repositions keep the
            // current on-screen order.
            c.grid.sorting = UIGrid.Sorting.Alphabetic;
            c.grid.Reposition();
            c.grid.sorting = UIGrid.Sorting.Vertical;

            // Bottom columns and their gadgets stay hidden until UpdateElement places a device in
            // one; until then the no-devices label shows.
            c.gameObject.SetActive(false);
        }
        noDevicesLabel.SetActive(true);



        // Names and headers come from this array by column index.
        string[] letters = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };

        topGrid.sorting = UIGrid.Sorting.Alphabetic;
        bottomGrid.sorting = UIGrid.Sorting.Alphabetic;

        for (int n = 0; n < clusters_assigned.Length; ++n)
        {
            ClusterColumn c = clusters_assigned[n];

            c.grid.sorting = UIGrid.Sorting.Alphabetic;
            c.grid.Reposition();
            c.grid.sorting = UIGrid.Sorting.Vertical;

            c.drop_sensor.SetActive(false);
            // Naming the transform by letter is what lets the alphabetic sort of the top grid
            // order the columns A, B, C and so on.
            c.transform.name = letters[n];
            c.myParentSerial = "";
            c.DisableButton();
            c.columnHeader.text = letters[n];

            foreach (GadgetElement gad in c.gadgets)
            {
                gad.SetOffline();
                gad.SetUnassigned();
                gad.DisableDrag();
                gad.isOptionsGadget = true;

                // An empty uid marks a slot as free; UpdateElement, ClickedAuto and CompletedDrag
                // test for it.
                gad.uid = "";
                gad.master_uid = "";
                gad.nAddress = 0;
            }
        }
        
        for(int n = 0; n < clusters_unassigned.Length; ++n)
        {
            ClusterColumn c = clusters_unassigned[n];
            c.myParentSerial = "";
            foreach (GadgetElement gad in c.gadgets)
            {
                gad.isOptionsGadget = true;
                gad.isAssigned = false;
                
                gad.SetOffline();
                gad.uid = "";
                gad.master_uid = "";
                gad.nAddress = 0;

                gad.DisableDrag();
            }
        }

        // Each record picks its column by clusterPosition and its slot by positionInCluster. For
        // example, clusterPosition 2 with positionInCluster 0 marks the first gadget of column C.
        // The column also takes the record's master_uid as its parent serial. Indices outside the
        // arrays throw.
        foreach (GadgetData gd in MainDataStorage.self.progress.assignedGadgets)
        {
            ClusterColumn c = clusters_assigned[gd.clusterPosition];
            c.myParentSerial = gd.master_uid;
            c.gadgets[gd.positionInCluster].SetAssigned();
            c.gadgets[gd.positionInCluster].isAssigned = true;

            c.gadgets[gd.positionInCluster].uid = gd.uid;
            c.gadgets[gd.positionInCluster].master_uid = gd.master_uid;
            c.gadgets[gd.positionInCluster].positionInCluster = gd.positionInCluster;
            c.gadgets[gd.positionInCluster].clusterPosition = gd.clusterPosition;

            c.EnableButton();
        }

        // The bottom grid lays out left to right by position. The top grid uses the alphabetic
        // order just once, and DelayedSorting then switches it to Horizontal so later repositions
        // keep dragged positions.
        bottomGrid.sorting = UIGrid.Sorting.Horizontal;
        topGrid.Reposition();
        bottomGrid.Reposition();

        DelayedSorting();
    }

    /// <summary>
    /// Detaches a top column from its master. Every tracked gadget with that master serial is reset
    /// and dropped from currentGadgets, the column's own slots are reset, and the column is freed.
    /// ReadAndSaveData then saves a list without them, because isAssigned is now false.
    /// ManualUpdate then asks for a new device report.
    /// </summary>
    internal void RemoveColumn(ClusterColumn clusterColumn)
    {
        // Keys are gathered first because the dictionary cannot be changed while it is being
        // enumerated.
        List<string> keysToRemove = new List<string>();

        foreach (KeyValuePair<string, GadgetElement> kvp in currentGadgets)
        {
            if(kvp.Value.master_uid == clusterColumn.myParentSerial)
            {
                keysToRemove.Add(kvp.Key);

                kvp.Value.isAssigned = false;
                kvp.Value.SetOffline();
                kvp.Value.SetUnassigned();
                kvp.Value.DisableDrag();
                kvp.Value.uid = "";
                kvp.Value.master_uid = "";
                kvp.Value.nAddress = 0;
            }
        }

        Debug.Log("keysToRemove = "+keysToRemove.Count);

        foreach (string key in keysToRemove)
        {
            currentGadgets.Remove(key);
        }

        // The column's own slots are reset as well, which covers gadgets that were assigned but
        // not online and so absent from currentGadgets.
        foreach (GadgetElement g in clusterColumn.gadgets)
        {
            g.isAssigned = false;
            g.SetOffline();
            g.SetUnassigned();
            g.DisableDrag();
            g.uid = "";
            g.master_uid = "";
            g.nAddress = 0;
        }

        clusterColumn.myParentSerial = "";
        clusterColumn.DisableButton();

        ReadAndSaveData();
        ManualUpdate();
    }

    /// <summary>
    /// Only removes the highlight; selectedGadget keeps its value until Init deselects and nulls
    /// it.
    /// </summary>
    public void DisableObject()
    {
        Debug.Log("Clicked close. selectedGadget = "+selectedGadget);
        if (selectedGadget != null)
        {
            selectedGadget.Deselect();
        }
    }

    /// <summary>
    /// Calls UpdateDevice on the CoreDesktop component of the same GameObject.
    /// </summary>
    private void ManualUpdate()
    {
        GetComponent<CoreDesktop>().UpdateDevice();
    }

    /// <summary>
    /// Forwards to RoutedElement on each top column.
    /// </summary>
    internal void RoveredElement()
    {
        for (int n = 0; n < clusters_assigned.Length; ++n)
        {
            clusters_assigned[n].RoutedElement();
        }
    }

    /// <summary>
    /// Changes only the sort mode; the next Reposition of the top grid applies it.
    /// </summary>
    public void DelayedSorting()
    {
        topGrid.sorting = UIGrid.Sorting.Horizontal;
    }

    /// <summary>
    /// Flags every tracked gadget offline without changing its display.
    /// DataCollectedManagingDevices later greys out and drops those still flagged offline when it
    /// runs.
    /// </summary>
    public void FlagAllDisconnected()
    {
        if (self == null) return;
        if (currentGadgets.Count == 0) return;

        foreach (KeyValuePair<string, GadgetElement> kvp in currentGadgets)
        {
            kvp.Value.isOnline = false;
        }
    }

    /// <summary>
    /// Places or refreshes one reported device. A uid already tracked is only refreshed and made
    /// draggable. Otherwise the saved assignments decide where it goes. A saved uid goes to its
    /// saved slot, unless its master serial conflicts with the columns. An unsaved uid whose master
    /// owns a top column clears that column. Any other uid goes to the bottom column for its
    /// master, or to a free one.
    /// </summary>
    internal void UpdateElement(string uid, string master_serial, byte addr, SDeviceStatus deviceStatus)
    {
        if (self == null) return;

        if (currentGadgets.ContainsKey(uid))
        {
            currentGadgets[uid].UpdateElement(deviceStatus);
            currentGadgets[uid].EnableDrag();
        }
        else
        {
            bool foundUID = false;

            // A fresh list for each lookup, so serials collected by an earlier call never carry
            // over.
            uidsToRemove = new List<string>();

            GadgetData currentData = null;
            foreach (GadgetData gd in MainDataStorage.self.progress.assignedGadgets)
            {
                if (gd.uid == uid)
                {
                    currentData = gd;
                    foundUID = true;
                    break;
                }
            }

            if (foundUID) //if uid already assigned to grid
            {
                // c is the column the saved record names; c_by_master_id is the first top column
                // that currently claims the reported master serial.
                ClusterColumn c = clusters_assigned[currentData.clusterPosition];

                ClusterColumn c_by_master_id = null;
                foreach (ClusterColumn cl in clusters_assigned)
                {
                    if (cl.myParentSerial == master_serial)
                    {
                        c_by_master_id = cl;
                        break;
                    }
                }

                // Example: the record puts the device in column B, whose parent is serial X, but
                // the device now reports master Y, and column D already holds Y. uidsToRemove then
                // gets Y and X, so every saved record under either master is removed.
                bool columnParentsEqual = true;

                if (c_by_master_id == null)
                {
                    columnParentsEqual = false;
                    if(c.myParentSerial != master_serial)
                    {
                        uidsToRemove.Add(master_serial);
                        uidsToRemove.Add(c.myParentSerial);
                    }
                }
                else if (c_by_master_id.myParentSerial != c.myParentSerial)
                {
                    columnParentsEqual = false;
                    uidsToRemove.Add(c_by_master_id.myParentSerial);
                    uidsToRemove.Add(c.myParentSerial);
                }

                if (!columnParentsEqual)
                {
                    // The surviving records are copied back, saved, and the screen is rebuilt. The
                    // reported device is not placed in this call; it is placed on a later report,
                    // once it no longer has a saved record.
                    if(uidsToRemove.Count > 0)
                    {
                        GadgetData[] tempArray = new GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
                        MainDataStorage.self.progress.assignedGadgets.CopyTo(tempArray);
                        MainDataStorage.self.progress.assignedGadgets.Clear();

                        foreach (GadgetData gd in tempArray)
                        {
                            if (!uidsToRemove.Contains(gd.master_uid))
                            {
                                MainDataStorage.self.progress.assignedGadgets.Add(gd);
                            }
                        }

                        MainDataStorage.self.SaveGameProgress();
                        Init();
                        return;
                    }
                    else
                    {
                        clusters_assigned[currentData.clusterPosition].myParentSerial = master_serial;

                        List<Transform> cs1 = clusters_assigned[currentData.clusterPosition].grid.GetChildList();

                        int pstL1 = 0;
                        foreach (Transform t in cs1)
                        {
                            if (pstL1 == currentData.positionInCluster)
                            {
                                currentGadgets.Add(uid, t.GetComponent<GadgetElement>());
                                t.GetComponent<GadgetElement>().SetElement(uid, master_serial, addr, currentData.positionInCluster, currentData.clusterPosition);
                                t.GetComponent<GadgetElement>().UpdateElement(deviceStatus);
                                break;
                            }
                            pstL1++;
                        }
                    }
                }
                else
                {
                    // The slot is found by walking the grid's children in display order up to
                    // positionInCluster, which matches how Recount numbers them. If the position
                    // is past the last child, nothing is added.
                    List<Transform> cs = c.grid.GetChildList();
                    int pst = 0;
                    foreach (Transform t in cs)
                    {
                        if (pst == currentData.positionInCluster)
                        {
                            currentGadgets.Add(uid, t.GetComponent<GadgetElement>());
                            t.GetComponent<GadgetElement>().SetElement(uid, master_serial, addr, currentData.positionInCluster, currentData.clusterPosition);
                            t.GetComponent<GadgetElement>().UpdateElement(deviceStatus);
                            break;
                        }
                        pst++;
                    }
                }
            }

            if (!foundUID)
            {
                // The uid has no saved record.
                ClusterColumn foundMyColumn = null;
                bool haveSerial = false;
                for (int n = 0; n < clusters_assigned.Length; ++n)
                {
                    ClusterColumn c = clusters_assigned[n];
                    if (c.myParentSerial == master_serial)
                    {
                        foundMyColumn = c;
                        haveSerial = true;
                        break;
                    }
                }

                // An unknown device under a master that already owns a top column releases that
                // whole column, so later reports from that master's devices land in the bottom
                // grid.
                if (haveSerial) //clear grid (have information about cluster)
                {
                    RemoveColumn(foundMyColumn);
                }
                else
                {


                    /////SET PARENTS HERE
                    bool found = false;
                    // First look for the bottom column already opened for this master and take its
                    // first slot that is offline and has no uid; i and n become the slot and
                    // bottom-column positions.
                    for (int n = 0; n < clusters_unassigned.Length; ++n)
                    {
                        ClusterColumn c = clusters_unassigned[n];
                        if (c.myParentSerial == master_serial)
                        {
                            found = true;

                            bool foundAvailable = false;
                            List<Transform> cs = c.grid.GetChildList();
                            for (int i = 0; i < cs.Count; ++i)
                            {
                                GadgetElement t = cs[i].GetComponent<GadgetElement>();
                                if (t.isOnline == false && t.uid == "")
                                {
                                    t.SetElement(uid, master_serial, addr, i, n);
                                    t.UpdateElement(deviceStatus);

                                    c.ResetSensorButton();
                                    currentGadgets.Add(uid, t);

                                    foundAvailable = true;

                                    noDevicesLabel.SetActive(false);

                                    break;
                                }
                            }
                            // Either way the search stops at the first column with this master, so
                            // when that column has no free slot the device is logged and left
                            // unplaced.
                            if (foundAvailable) break;
                            else
                            {
                                Debug.Log(":::ERROR!::: CANT FIND ELEMENT insine a parent cluster");
                                break;
                            }
                        }
                    }

                    // With no column for this master, claim the first bottom column whose parent
                    // serial is empty and use its first slot. If none is free, the device is
                    // neither shown nor tracked.
                    if (!found)
                    {
                        for (int n = 0; n < clusters_unassigned.Length; ++n)
                        {
                            ClusterColumn c = clusters_unassigned[n];
                            if (c.myParentSerial == "")
                            {
                                c.myParentSerial = master_serial;
                                c.EnableButton();
                                c.gadgets[0].SetElement(uid, master_serial, addr, 0, n);
                                c.gadgets[0].UpdateElement(deviceStatus);

                                currentGadgets.Add(uid, c.gadgets[0]);
                                c.gameObject.SetActive(true);
                                c.ResetSensorButton();
                                bottomGrid.Reposition();
                                noDevicesLabel.SetActive(false);
                                break;
                            }
                        }
                    }
                }
            }

        }

    }





    /// <summary>
    /// Ends a report cycle. Every tracked gadget still flagged offline is greyed out and dropped.
    /// Each bottom column with no online gadget is released, and the no-devices label shows when no
    /// bottom column has an online gadget.
    /// </summary>
    public void DataCollectedManagingDevices()
    {
        if (self == null) return;
        List<string> toRemove = new List<string>();
        foreach (KeyValuePair<string, GadgetElement> kvp in currentGadgets)
        {
            if(!kvp.Value.isOnline)
            {
                // Collected first and removed afterwards, since the dictionary cannot change while
                // it is enumerated.
                toRemove.Add(kvp.Value.uid);
                kvp.Value.SetOffline();
                kvp.Value.DisableDrag();
            }
        }
        foreach(string str in toRemove)
        {
            currentGadgets.Remove(str);
        }
        toRemove.Clear();

        bool ModifiedColumns = false;

        int foundColumns = 0;
        // foundColumns counts bottom columns holding at least one online gadget. A column with
        // none has its serial and slots cleared, its children put back in name order, and is
        // hidden for reuse.
        for(int n = 0; n < clusters_unassigned.Length; ++n)
        {
            ClusterColumn c = clusters_unassigned[n];

            bool foundOnline = false;
            foreach(GadgetElement g in c.gadgets)
            {
                if(g.isOnline)
                {
                    foundColumns++;
                    foundOnline = true;
                    break;
                }
            }

            if(!foundOnline)
            {
                clusters_unassigned[n].myParentSerial = "";
                clusters_unassigned[n].DisableButton();
                foreach (GadgetElement g in c.gadgets)
                {
                    g.uid = "";
                    g.master_uid = "";
                    g.nAddress = 0;
                }

                clusters_unassigned[n].grid.sorting = UIGrid.Sorting.Alphabetic;
                clusters_unassigned[n].grid.Reposition();
                clusters_unassigned[n].grid.sorting = UIGrid.Sorting.Vertical;

                clusters_unassigned[n].gameObject.SetActive(false);
                ModifiedColumns = true;
            }
        }
        if(ModifiedColumns)
        {
            bottomGrid.Reposition();
        }
        if(foundColumns == 0)
        {
            noDevicesLabel.SetActive(true);
        }
    }

 

    /// <summary>
    /// Toggles the highlight: the first click selects, clicking the selected gadget again clears
    /// it, and clicking another moves the highlight there.
    /// </summary>
    internal void ClickedGadget(GadgetElement gadgetElement)
    {
        Debug.Log("isAss "+gadgetElement.isAssigned+" uid="+gadgetElement.uid+" position = "+gadgetElement.positionInCluster);
        if (selectedGadget == null)
        {
            selectedGadget = gadgetElement;
            selectedGadget.Select();
            return;
        }

        if (selectedGadget == gadgetElement)
        {
            selectedGadget.Deselect();
            selectedGadget = null;
            return;
        }

        selectedGadget.Deselect();
        selectedGadget = gadgetElement;
        selectedGadget.Select();

    }

    /// <summary>
    /// Moves each visible bottom column into the first top column whose parent serial is empty,
    /// copying slot by slot. Filling a top column gives it a serial, so the next bottom column
    /// takes a later one. If no top column is free, the bottom column stays as it is. The result is
    /// saved once at the end through ReadAndSaveData.
    /// </summary>
    public void ClickedAuto()
    {
        Debug.Log("Clicked autodistrib");

        foreach(ClusterColumn c in clusters_unassigned)
        {
            if(c.isActiveAndEnabled)//found selected cluster
            {
                Debug.Log("found unassigned cluster "+ c.myParentSerial);
                bool foundAssignedCol = false;
                for(int n = 0; n < clusters_assigned.Length; ++n)
                {
                    ClusterColumn c_to = clusters_assigned[n];

                    if(!foundAssignedCol)
                    {
                        if(c_to.myParentSerial == "")//found empty cluster
                        {
                            c_to.myParentSerial = c.myParentSerial;
                            c_to.EnableButton();

                            List<Transform> cs = c_to.grid.GetChildList();
                            List<Transform> cs_from = c.grid.GetChildList();

                            var foundTopColumn = topGrid.GetChildList();

                            // clusterPosition is stored as the column's index in the top grid's
                            // child list, while Init reads it back as an index into
                            // clusters_assigned; the A to L naming and alphabetic sort in Init
                            // keep those two orders the same.
                            int posInTop = -1;
                            for (int l = 0; l < foundTopColumn.Count; ++l)
                            { 
                                if(foundTopColumn[l].GetComponent<ClusterColumn>() == c_to)
                                {
                                    posInTop = l;
                                }
                            }

                            // Slot m of the bottom column is copied into slot m of the top column,
                            // so display order becomes positionInCluster. The loop runs over the
                            // top column's count, so both columns must hold at least as many
                            // slots.
                            for (int m = 0; m < cs.Count; ++m)
                            {
                                var gad = cs[m].GetComponent<GadgetElement>();
                                var gad_f = cs_from[m].GetComponent<GadgetElement>();

                                // The entry for a live uid is repointed at its new top-column
                                // gadget so later reports refresh the visible slot.
                                if (gad_f.uid != "") currentGadgets[gad_f.uid] = gad;

                                gad.uid = gad_f.uid;
                                gad.master_uid = gad_f.master_uid;
                                gad.nAddress = gad_f.nAddress;
                                gad.isOnline = gad_f.isOnline;

                                if(gad.uid!="")
                                {
                                    gad.isAssigned = true;
                                }
                                else
                                {
                                    gad.isAssigned = false;
                                }

                                if (gad.isOnline)
                                {
                                    // Online copies are shown at full opacity; offline or empty
                                    // ones get the offline, undraggable, unassigned look, although
                                    // a copied uid still counts as assigned.
                                    gad.GetComponent<UISprite>().alpha = 1f;
                                }
                                else
                                {
                                    gad.SetOffline();
                                    gad.DisableDrag();
                                    gad.SetUnassigned();
                                }


                                gad.positionInCluster = m;
                                gad.clusterPosition = posInTop;
                            }

                            

                            // The emptied bottom column is hidden and fully reset so that
                            // UpdateElement can claim it again for another master.
                            c.gameObject.SetActive(false);

                            c.myParentSerial = "";
                            c.grid.sorting = UIGrid.Sorting.Alphabetic;
                            c.grid.Reposition();
                            c.grid.sorting = UIGrid.Sorting.Vertical;

                            

                            foreach (GadgetElement g in c.gadgets)
                            {
                                g.SetOffline();
                                g.DisableDrag();
                                g.SetUnassigned();
                                g.isAssigned = false;
                                g.isOptionsGadget = true;
                                g.uid = "";
                                g.master_uid = "";
                                g.nAddress = 0;
                            } 


                            foundAssignedCol = true;

                            Debug.Log("Found selected element");
                        }
                    } 

                    // Runs for every top column on each visible bottom column, so all drop sensors
                    // end up hidden.
                    c_to.drop_sensor.SetActive(false);
                }
            }
        }

        // Saves the new layout from the top columns' gadget fields.
        ReadAndSaveData();
    }

    /// <summary>
    /// Forgets every saved assignment, clears ClusterDesktop's tracked gadgets and this screen,
    /// then asks for a new device report so live devices fill the bottom grid again.
    /// </summary>
    public void ClickClear()
    {
        Debug.Log("ClickedClear");
        MainDataStorage.self.progress.assignedGadgets = new List<GadgetData>();
        MainDataStorage.self.SaveGameProgress();
        GetComponent<ClusterDesktop>().ClearCurrentGadgets();
        currentGadgets = new Dictionary<string, GadgetElement>();
        Init();
        ManualUpdate();
    }

    /// <summary>
    /// Shows each top column's drop sensor and resets its element state. CompletedDrag or Init
    /// hides the sensors again.
    /// </summary>
    internal void ShowSensors()
    {
        for(int n = 0; n < clusters_assigned.Length; ++n)
        {
            var c = clusters_assigned[n];
            c.drop_sensor.SetActive(true);
            c.ResetElement();
        }
    }

    private void DelayedReset()
    {
        for (int n = 0; n < clusters_assigned.Length; ++n)
        {
            clusters_assigned[n].ResetElement();
        }
    }

    /// <summary>
    /// Finishes dragging a bottom column onto a top column. If no top column is flagged isRovered,
    /// the sensors are hidden and nothing else changes. When several are flagged, the last one in
    /// the array is the target. Otherwise the target's previous master loses its saved records, and
    /// each non-empty slot of the dragged column becomes a new record. After saving, Init rebuilds
    /// the screen from the list.
    /// </summary>
    internal void CompletedDrag(ClusterColumn bottom_column)
    {
        uidsToRemove = new List<string>();

        ClusterColumn rovedColumn = null;
        for (int n = 0; n < clusters_assigned.Length; ++n)
        {
            var c = clusters_assigned[n];
            if (c.isRovered)
            {
                rovedColumn = c;
            }
        }

        if(rovedColumn == null)
        {
           for (int n = 0; n < clusters_assigned.Length; ++n)
            {
                var c = clusters_assigned[n];
                c.drop_sensor.SetActive(false);
                c.ResetElement();
            }
            return;
        }

        // Dropping onto an occupied column replaces its master, so every saved record of the old
        // master is removed.
        if (rovedColumn.myParentSerial != "") uidsToRemove.Add(rovedColumn.myParentSerial);

        if(uidsToRemove.Count > 0)
        {
            GadgetData[] tempArray = new GadgetData[MainDataStorage.self.progress.assignedGadgets.Count];
            MainDataStorage.self.progress.assignedGadgets.CopyTo(tempArray);
            MainDataStorage.self.progress.assignedGadgets.Clear();

            foreach (GadgetData gd in tempArray)
            {
                if (!uidsToRemove.Contains(gd.master_uid))
                {
                    MainDataStorage.self.progress.assignedGadgets.Add(gd);
                }
            }
        }

        var topList = topGrid.GetChildList();

        int posInTopList = -1;
        for(int n =0; n < topList.Count; ++n)
        {
            if(topList[n].GetComponent<ClusterColumn>() == rovedColumn)
            {
                posInTopList = n;
            }
        }

        List<Transform> cs = bottom_column.grid.GetChildList();

        // Slot n in the dragged column's display order becomes positionInCluster n. For example,
        // dropping onto the third top column with devices in slots 0 and 2 saves clusterPosition 2
        // with positions 0 and 2.
        for(int n = 0; n < cs.Count; ++n)
        {
            var gad = cs[n].GetComponent<GadgetElement>();
            if(gad.uid!="")
            {
                MainDataStorage.self.progress.assignedGadgets.Add(new GadgetData{ uid = gad.uid, master_uid = gad.master_uid,
                    clusterPosition = posInTopList, positionInCluster = n
                });           
            }
        }
        bottom_column.gameObject.SetActive(false);

        MainDataStorage.self.SaveGameProgress();

        // ClusterDesktop forgets its tracked gadgets and Init empties currentGadgets, so every
        // device is placed afresh from the new list on its next report.
        GetComponent<ClusterDesktop>().ClearCurrentGadgets();


        Init();
    }

    /// <summary>
    /// Called after a gadget moves within its column; numbering is redone for the columns owned by
    /// that gadget's master.
    /// </summary>
    internal void PositionChangedInCluster(GadgetElement gadgetElement)
    {
        recountGadget = gadgetElement.master_uid;
        Recount();
    }

    /// <summary>
    /// Master serial handed from PositionChangedInCluster to Recount.
    /// </summary>
    string recountGadget;
    private void Recount()
    {
        foreach (ClusterColumn c in clusters_assigned)
        {
            if(c.myParentSerial == recountGadget)
            {
                List<Transform> cs = c.grid.GetChildList();

                int n = 0;

                foreach (Transform t in cs)
                {
                    var p = t.GetComponent<GadgetElement>();

                    p.positionInCluster = n;

                    n++;
                }
            }
        }
        ReadAndSaveData();
    }


    /// <summary>
    /// Rebuilds the saved list from scratch out of every top-column gadget flagged isAssigned, then
    /// saves it and clears ClusterDesktop's tracked gadgets. Each record uses the clusterPosition
    /// and positionInCluster last written to the gadget, so positions must be current before this
    /// runs.
    /// </summary>
    internal void ReadAndSaveData()
    {
        MainDataStorage.self.progress.assignedGadgets = new List<GadgetData>();
        foreach (ClusterColumn c in clusters_assigned)
        {
            foreach (GadgetElement g in c.gadgets)
            {
                if (g.isAssigned)
                {
                    Debug.Log("***Saving... "+g.uid+" cl pos = "+g.clusterPosition+" g.positionInCluster = "+g.positionInCluster);
                    MainDataStorage.self.progress.assignedGadgets.Add(new GadgetData
                    {
                        uid = g.uid,
                        master_uid = g.master_uid,
                        clusterPosition = g.clusterPosition,
                        positionInCluster = g.positionInCluster,
                    });
                }
            }
        }

        MainDataStorage.self.SaveGameProgress();
        GetComponent<ClusterDesktop>().ClearCurrentGadgets();
    }
}
