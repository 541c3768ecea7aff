/*
 * A plain class that Init binds to a NewtestDesktop. Init finds the linker beneath it, hides the
 * container, subscribes once to the static scan event and initializes the scanner. ClickedScan
 * shows the container and starts scanning; any completed scan hides it again.
 */
using TelvoMex;
using UnityEngine;

public class QRCodeScannerController
{
    NewtestDesktop ntd;

    QRCodeLinker linker;

    bool isAddedEvent;
    internal void Init(NewtestDesktop _ntd)
    {
        ntd = _ntd;
        linker = ntd.GetComponentInChildren<QRCodeLinker>();
        // On this early return there is no subscription and linker stays null, so ClickedScan
        // needs a successful Init.
        if (linker == null)
        {
            Debug.Log("Critical ERROR! Cant find qr code linker in hierarchy");
            return;
        }
        linker.Container.SetActive(false);

        // The flag keeps repeated Init calls from adding duplicate handlers to the static event.
        if (!isAddedEvent)
        {
            isAddedEvent = true;
            QRScanner.ScanCompleted += onScanCompleted;
        }

        linker.Scanner.Init();
    }

    void onScanCompleted(string s)
    {
        linker.Container.SetActive(false);
    }

    public void ClickedScan()
    {
        linker.Container.SetActive(true);
        linker.Scanner.ClickedStartScan();
    }
}
