/*
 * Shows the connection status once a second. Init cancels any earlier repeat before
 * InvokeRepeating, so calling it twice does not double the polling, and StopCheckingConnection
 * ends it. Over Bluetooth the device count comes from CoreDesktop; otherwise it counts online
 * gadgets of the ClusterDesktop on this object.
 */
using UnityEngine;

// The connection screen: shows once a second how many clusters and devices are connected.
public class DeviceConnectionDesktop : MonoBehaviour
{
    public UILabel statusLabel;

    public void Init()
    {
        CancelInvoke("CheckConnection");
        InvokeRepeating("CheckConnection", 0f, 1f);
    }

    public void StopCheckingConnection()
    {
        CancelInvoke("CheckConnection");
    }

    void CheckConnection()
    {
        CoreDesktop cd = CoreDesktop.Self;
        int devices = 0;
        if (cd.isBluetooth)
            devices = cd.cntDevices;
        else
            foreach (var item in GetComponent<ClusterDesktop>().currentGadgets)
                if (item.Value.isOnline)
                    devices++;
        // With 1 cluster and 2 online gadgets, the label reads the localized "connected" followed
        // by ": 1 / 2".
        statusLabel.text = cd.isConnected
            ? Localization.Get("connected") + ": " + cd.curConnectedClusters + " / " + devices
            : Localization.Get("not connected");
    }
}
