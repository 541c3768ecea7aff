/*
 * Declares handlers for a details panel: hiding it, charts, legend, email, PDF, raw data and
 * sharing, deleting an element and swipes. The Bluetooth save takes an alternate path and returns
 * a string.
 */
using UnityEngine;

public interface IDetailsDesktop
{
    void CallHidePanel();
    void ChartsButtonClicked();
    void ClickedEmail();
    void ClickedLegend(DifferentData info);
    void ClickedPDF();
    void ClickedRawData();
    string ClickedSaveResultsBluetooth(string altPath);
    void ClickedShareMobile();
    void ClickedSharPointsMobile();
    void DeleteElement();
    void Hide();
    void SwipeDetector_OnSwipe(SwipeData data);
}
