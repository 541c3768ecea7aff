/*
 * Runs a two-page panel. indx 0 shows panel1 and indx 1 shows panel2. Show resets to the first
 * page. Stepping past either end with Next or Back closes the panel, as Hide and ClickedClose do,
 * and clears isWhatsNext on CoreDesktop.Self's SelectedDeviceDesktop.
 */
using TelvoMex;
using UnityEngine;

public class WhatNextDesktop : MonoBehaviour
{
    public GameObject myPanel;

    public GameObject panel1, panel2;

    int indx = 0;

    public void Show()
    {
        indx = 0;
        myPanel.SetActive(true);
        panel1.SetActive(true);
        panel2.SetActive(false);
    }

    public void Hide()
    {
        CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().isWhatsNext = false;
        myPanel.SetActive(false);
    }

    public void ClickedBack()
    {
        // From page 1 this returns to page 0; from page 0 it reaches -1 and closes.
        indx--;
        if (indx == 0)
        {
            panel1.SetActive(true);
            panel2.SetActive(false);
        }
        if (indx == -1)
        {
            CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().isWhatsNext = false;
            myPanel.SetActive(false);
        }
    }

    public void ClickedNext()
    {
        Debug.Log("ClickedNext at WhatNextDesltop");
        // From page 0 this shows page 1; from page 1 it reaches 2 and closes.
        indx++;
        if (indx == 1)
        {
            panel1.SetActive(false);
            panel2.SetActive(true);
        }
        if (indx == 2)
        {
            CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().isWhatsNext = false;
            myPanel.SetActive(false);
        }
    }

    public void ClickedClose()
    {
        CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().isWhatsNext = false;
        myPanel.SetActive(false);
    }
}
