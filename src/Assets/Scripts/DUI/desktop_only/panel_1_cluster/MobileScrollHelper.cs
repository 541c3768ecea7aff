/*
 * Steps the single selected gadget left or right through the first cluster in CoreDesktop,
 * wrapping at both ends, and clears the selection on request. Init must run before any click
 * handler, because it stores the desktop and sets the static instance. Each step hides the debug
 * graphs, clicks the matching gadget and passes it to SelectedDeviceDesktop.
 */
using UnityEngine;
using TelvoMex;

public class MobileScrollHelper : MonoBehaviour, IMobileScrollHelper
{
    public static MobileScrollHelper self;
    ClusterDesktop cd;

    public void Init(ClusterDesktop _cd)
    {
        Debug.Log("Initing MobileScrollHelper class");
        cd = _cd;
        self = this;
    }

    public void MobileClickedDeselect()
    {
        cd.GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();

        ClusterSelectorTool.self.DeselectAll();
    }

    public void MobileClickedScrollLeft()
    {
        ScrollList();
    }

    public void MobileClickedScrollRight()
    {
        ScrollList(false);
    }

    private void ScrollList(bool isLeft = true)
    {
        cd.GetComponent<SelectedDeviceDesktop>().HideDebugGraphs();

        string curUID = ClusterSelectorTool.self.GetCurrentSingleSelected().uid;

        //Get list of cluster to lookup
        int i = 0;
        var myList = CoreDesktop.Self.cluster[0];
        bool IsInFlag = false;
        foreach (var item in myList) {
            // Serials are matched as uppercase hex, so 255 must equal the uid "FF"; i is left at
            // the matching index.
            if (item.nSerial.ToString("X") == curUID) {
                IsInFlag = true;
                break;
            }
            i++;
        }
        // If the current uid is not in the list, nothing is selected.
        if (IsInFlag) {
            if (isLeft) {//left
                i--;
                if (i < 0)
                {
                    // Wraps left: with 5 entries, index 0 becomes -1 and then 4.
                    i = myList.Length - 1;
                }
            }
            else { //right
                i++;
                if (i > myList.Length - 1)
                {
                    // Wraps right: with 5 entries, index 4 becomes 5 and then 0.
                    i = 0;
                }
            }

            var nextData = myList[i];

            curUID = nextData.nSerial.ToString("X");

            var cur2 = cd.clusters[0];
            // The gadget is found by uid in the desktop's own cluster, not by index, so both lists
            // may differ in order.
            for (int lkp = 0; lkp < cur2.gadgets.Length; lkp++) {
                if (cur2.gadgets[lkp].uid == curUID) {
                    cur2.gadgets[lkp].Clicked();
                    cd.GetComponent<SelectedDeviceDesktop>().SetData(cur2.gadgets[lkp],false);
                    break;
                }
            }
        }
    }

}
