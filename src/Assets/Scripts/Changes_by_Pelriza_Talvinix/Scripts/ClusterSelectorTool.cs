/*
 * Keeps the desktop's selection of gadget elements in step with user clicks. Every method edits
 * cd.selectedGadgets directly and calls Select or Deselect on each element it adds or drops, so
 * the list and the elements' own flags change together. Holding LeftControl turns most commands
 * from replace into add or toggle. After each change, GadgetsSelectedShowOnScreen picks the
 * single, multi or hidden detail panel from the list's count. Init must run first, because it sets
 * cd and the static self that the column and row click handlers use.
 */
using System.Collections.Generic;
using UnityEngine;

// Класс управляет выделением плексов
public class ClusterSelectorTool : MonoBehaviour, IClusterSelectorTool
{
    /// <summary>
    /// Set only by Init and null until then; HandleColumnClick checks for null before using it.
    /// </summary>
    public static ClusterSelectorTool self;      // Self

    // ссылка на десктоп
    private ClusterDesktop cd;

    public void Init(ClusterDesktop _cd)
    {
        Debug.Log("Initing ClusterSelectorTool class");
        cd = _cd;
        self = this;
    }

    #region select of plexes
    // Select all elements
    public void SelectAll()
    {
        // With no gadgets on the desktop, nothing is touched, not even the detail panel.
        if (cd.currentGadgets.Count == 0)
            return;

        // With LeftControl held, the selection is replaced by the gadgets that have points rather
        // than extended.
        if (Input.GetKey(KeyCode.LeftControl))          // Выделять только где есть поинты
        {
            DeselectAll();

            Debug.Log("Control clicked. Selecting elements with points");

            foreach (KeyValuePair<string, GadgetElement> gadget in cd.currentGadgets)
            {
                // A gadget is picked if it is Finished, or if it is in Error or InProgress with
                // more than two points. For example, uCntPoints of 3 qualifies and 2 does not.
                bool wasPicked = false;

                if (gadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.Finished)
                    wasPicked = true;
                    
                if(gadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.Error || gadget.Value.deviceStatus.status == TelvoMex.DeviceStatus.InProgress)
                {
                    if (gadget.Value.deviceStatus.uCntPoints > 2)
                        wasPicked = true;
                }

                if (wasPicked)
                {
                    cd.selectedGadgets.Add(gadget.Value);
                    gadget.Value.Select();
                }
            }

            GadgetsSelectedShowOnScreen();
        }
        else
        {
            // Without LeftControl, this toggles: if any gadget is unselected, the missing ones are
            // added. If the counts are equal, meaning all are selected, everything is cleared.
            if ( cd.currentGadgets.Count > cd.selectedGadgets.Count )
            {
                foreach (KeyValuePair<string, GadgetElement> gadget in cd.currentGadgets)
                {
                    if (!cd.selectedGadgets.Contains(gadget.Value))
                    {
                        cd.selectedGadgets.Add(gadget.Value);
                        gadget.Value.Select();
                    }
                }

                GadgetsSelectedShowOnScreen();
            }
            else
                DeselectAll();
        }
    }

    // Select all telvomexs
    public void SelectAllTelvomexs()
    {
        SelectDevicesByType(false);
        // Invoke finds GridUpdater by its name string, so renaming that method silently stops the
        // grid from repositioning. The 0.3 s delay lets the selection change settle first.
        Invoke("GridUpdater", 0.3f);
    }

    // Select all cubes
    public void SelectAllCubes()
    {
        SelectDevicesByType(true);
        Invoke("GridUpdater", 0.3f);
    }

    // Перевыделить только холодилки или только лайфпады
    public void SelectDevicesByType(bool showCubes)
    {
        // Removals are collected first, because removing from selectedGadgets while the foreach
        // walks it would throw.
        List<GadgetElement> removableElements = new List<GadgetElement>();

        foreach (GadgetElement gadget in cd.selectedGadgets)
        {
            bool isCube = false;
            // A uid missing from dictOfType counts as not a cube.
            if (CoreDesktop.Self.dictOfType.ContainsKey(gadget.uid) && CoreDesktop.Self.dictOfType[gadget.uid] == 1)
                isCube = true;
            
            if (showCubes)
            {
                if (!isCube)
                    removableElements.Add(gadget);
            }
            else
            {
                if (isCube)
                    removableElements.Add(gadget);
            }
        }

        foreach (GadgetElement gadget in removableElements)
        {
            gadget.Deselect();

            foreach (GadgetElement selected in cd.selectedGadgets)
            {
                // The break is required, because the list was just changed inside its own foreach.
                if (selected.uid == gadget.uid)
                {
                    cd.selectedGadgets.Remove(selected);
                    break;
                }
            }
        }

        // If every element was removed, this ends in DeselectAll and the panel is hidden.
        GadgetsSelectedShowOnScreen();
    }

    /// <summary>
    /// Only online gadgets are considered; offline ones keep their current state. A gadget belongs
    /// to the column when its master_uid equals the column's myParentSerial.
    /// </summary>
    public void SelectColumn(ClusterColumn col)
    {
        bool select = false;

        foreach (KeyValuePair<string, GadgetElement> g in cd.currentGadgets)
        {
            if (g.Value.isOnline)
            {
                if (g.Value.master_uid == col.myParentSerial)
                {
                    if (!g.Value.isSelected)
                    {
                        // select records that at least one new gadget was added. If it stays
                        // false, the column was already fully selected and the click turns it off.
                        select = true;
                        if (!cd.selectedGadgets.Contains(g.Value))
                        {
                            cd.selectedGadgets.Add(g.Value);
                            g.Value.Select();
                        }
                    }
                }
                else if (g.Value.isSelected && cd.selectedGadgets.Contains(g.Value) && !Input.GetKey(KeyCode.LeftControl))
                {
                    cd.selectedGadgets.Remove(g.Value);
                    g.Value.Deselect();
                }
            }
        }

        if (!select)
        {
            // When the column was already fully selected, a plain click clears everything, while
            // LeftControl removes only this column's gadgets.
            if (!Input.GetKey(KeyCode.LeftControl))
                DeselectAll();
            else
            {
                foreach (KeyValuePair<string, GadgetElement> gadget in cd.currentGadgets)
                {
                    if (gadget.Value.isOnline && gadget.Value.master_uid == col.myParentSerial
                        && gadget.Value.isSelected && cd.selectedGadgets.Contains(gadget.Value))
                    {
                        cd.selectedGadgets.Remove(gadget.Value);
                        gadget.Value.Deselect();
                    }
                }
            }
        }

        GadgetsSelectedShowOnScreen();
    }

    // Select row
    public void SelectRow(int rowNum)
    {
        bool select = false;

        foreach( KeyValuePair<string, GadgetElement> g in cd.currentGadgets )
        {
            if (g.Value.isOnline)
            {
                if (g.Value.positionInCluster == rowNum)
                {
                    if (!g.Value.isSelected)
                    {
                        select = true;
                        if(!cd.selectedGadgets.Contains(g.Value))
                        {
                            cd.selectedGadgets.Add(g.Value);
                            g.Value.Select();
                        }
                    }
                }
                else if(g.Value.isSelected && cd.selectedGadgets.Contains(g.Value) && !Input.GetKey(KeyCode.LeftControl))
                {
                    cd.selectedGadgets.Remove(g.Value);
                    g.Value.Deselect();
                }
            }
        }

        if (!select)
        {
            if (!Input.GetKey(KeyCode.LeftControl))
                DeselectAll();
            else
            {
                foreach (KeyValuePair<string, GadgetElement> gadget in cd.currentGadgets)
                {
                    if (gadget.Value.isOnline && gadget.Value.positionInCluster == rowNum
                        && gadget.Value.isSelected && cd.selectedGadgets.Contains(gadget.Value))
                    {
                        cd.selectedGadgets.Remove(gadget.Value);
                        gadget.Value.Deselect();
                    }
                }    
            }
        }

        GadgetsSelectedShowOnScreen();
    }

    // Перевыделить устройства после перехода в режим вебки
    public void SelectElementByUID(string closestUID)
    {
        GadgetElement selectedDevice = null;
        
        foreach (GadgetElement element in cd.selectedGadgets)
        {
            if (element.uid == closestUID)
            {
                selectedDevice = element;
                break;
            }
        }

        if (selectedDevice != null)
        {
            cd.ClickedGadget(selectedDevice);
            return;
        }

        Debug.Log(":: ERR cant find gadget by name");
    }

    #endregion

    /// <summary>
    /// Returns the earliest added element still in the list, or null when nothing is selected.
    /// </summary>
    public GadgetElement GetCurrentSingleSelected()
    {
        if (cd.selectedGadgets.Count == 0)
            return null;

        return cd.selectedGadgets[0];
    }

    public void DeselectAll()
    {
        foreach (GadgetElement g in cd.selectedGadgets)
        {
            g.Deselect();
        }

        // A new list is assigned rather than the old one cleared. Code that kept the old list
        // reference must read cd.selectedGadgets again.
        cd.selectedGadgets = new List<GadgetElement>();

        // Хайдим информацию о выбранном плексе
        cd.GetComponent<SelectedDeviceDesktop>().Hide();
    }

    /// <summary>
    /// A count of 1 shows the single view filled with that gadget's data, a count above 1 shows the
    /// multi view and all charts, and a count of 0 falls back to DeselectAll, which hides the
    /// panel.
    /// </summary>
    private void GadgetsSelectedShowOnScreen()
    {
        if (cd.selectedGadgets.Count == 1)
        {
            cd.GetComponent<SelectedDeviceDesktop>().Show();
            cd.GetComponent<SelectedDeviceDesktop>().ShowSingle();
            cd.GetComponent<SelectedDeviceDesktop>().SetData(cd.selectedGadgets[0], false);
        }
        else if (cd.selectedGadgets.Count > 1)
        {
            cd.GetComponent<SelectedDeviceDesktop>().Show();
            cd.GetComponent<SelectedDeviceDesktop>().ShowMulti();
            cd.ShowAllCharts();
        }
        else
            DeselectAll();
    }

    private void GridUpdater()
    {
        cd.gridToUpdate.Reposition();
    }
}
