/*
 * Drives Bluetooth LE in a fixed order: FirstInit checks location access, Initialize starts the
 * plugin, and OnScanClick scans for the service and connects to the first matching peripheral. A
 * scan requested before initialization finishes is remembered in isScanPending and started from
 * the init callback. The connected device lives in FoundDeviceListScript.selectedDevice; the
 * connect and disconnect callbacks set and clear it, and List reads it.
 */
using System.Collections.Generic;
using UnityEngine;

// The phone's link to one cluster over Bluetooth LE: scans, connects to the first "Telvomex" peripheral
// and reports it as the connected cluster; CoreMobile then subscribes and transacts with it.
public class TransacterBluetooth : MonoBehaviour
{
    private const string serviceUUID = "9ad00001-ff26-11eb-9a03-0242ac130003";

    private bool isInitialized;
    private bool isScanPending;
    private bool isConnecting;

    public void FirstInit()
    {
        if (!Input.location.isEnabledByUser)
        {
            CoreDesktop.Self.GetComponent<MainMenuDesktop>().NoGPS.SetActive(true);
            // Without location access nothing is initialized, and CheckIfGeoChanged is polled
            // every second instead.
            CoreDesktop.Self.InvokeRepeating("CheckIfGeoChanged", 1f, 1f);
            return;
        }
        Initialize();
        OnScanClick();
    }

    public void Initialize()
    {
        BluetoothLEHardwareInterface.Initialize(true, false, () =>
        {
            isInitialized = true;
            if (isScanPending)
                OnScanClick();
        }, (error) => { Debug.Log("BLE Error: " + error); });
    }

    public void ResetAfterGPS()
    {
        isConnecting = false;
        FoundDeviceListScript.selectedDevice = null;
    }

    public void OnScanClick()
    {
        if (!isInitialized)
        {
            isScanPending = true;
            return;
        }
        // A new scan clears the pending request, the connecting guard and the previous
        // found-device list.
        isScanPending = false;
        isConnecting = false;
        FoundDeviceListScript.DeviceAddressList = new List<DeviceObject>();
        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(new string[] { serviceUUID }, (address, name) =>
        {
            if (isConnecting || name == null || !name.StartsWith("Telvomex"))
                return;
            // Set before StopScan so that results still arriving for the stopped scan return early
            // instead of starting a second connection.
            isConnecting = true;
            BluetoothLEHardwareInterface.StopScan();
            var device = new DeviceObject(address, name);
            FoundDeviceListScript.DeviceAddressList.Add(device);
            Connect(device);
        }, null, false, true, 255);
    }

    private void Connect(DeviceObject device)
    {
        BluetoothLEHardwareInterface.ConnectToPeripheral(device.Address, null, null, (address, service, characteristic) =>
        {
            // This callback can fire once per characteristic found, so only the first call selects
            // the device.
            if (FoundDeviceListScript.selectedDevice == null)
            {
                Debug.Log("Connected to " + device.Name);
                FoundDeviceListScript.selectedDevice = device;
            }
        }, (disconnectedAddress) =>
        {
            Debug.Log("Disconnected from " + disconnectedAddress);
            // Clears the selection only when it still points at this device, so a newer connection
            // survives.
            if (FoundDeviceListScript.selectedDevice == device)
                FoundDeviceListScript.selectedDevice = null;
        });
    }

    // The connected peripheral is the one cluster; {""} when none is connected.
    public int List(ushort vid, ushort pid, out string[] serials)
    {
        DeviceObject device = FoundDeviceListScript.selectedDevice;
        serials = new string[] { device != null ? device.Name : "" };
        // Returns 1 with the peripheral name as the serial, or 0 with an empty string.
        return device != null ? 1 : 0;
    }

    public void ClickedDisconnect()
    {
        DeviceObject device = FoundDeviceListScript.selectedDevice;
        // Cleared before the disconnect request, so List reports no cluster immediately.
        FoundDeviceListScript.selectedDevice = null;
        isConnecting = false;
        if (device != null)
            BluetoothLEHardwareInterface.DisconnectPeripheral(device.Address, (address) => { Debug.Log("Disconnected " + address); });
    }
}
