/*
 * Button handlers that drive a Bluetooth LE test flow through BluetoothLEHardwareInterface:
 * initialize, scan, pick a device, connect, then subscribe, write a status request or disconnect.
 * Scan results go into the shared static FoundDeviceListScript.DeviceAddressList, and curIndex
 * chooses which entry the label shows and ClickedConnect uses. ClickedConnect stores that entry in
 * FoundDeviceListScript.selectedDevice, which the subscribe, status and disconnect handlers read.
 * So the calls must come in order: init before scan, scan before connect, connect before
 * subscribe, status or disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BtTestControl : MonoBehaviour
{
    /// <summary>
    /// Index into the shared device list for the label and for ClickedConnect; each scan resets it
    /// to 0 and ClickedChangeSelectedDevice wraps it back to 0.
    /// </summary>
    private int curIndex;
    public UILabel deviceNameLabel;
    public void ClickedInit()
    {
        // The success callback only logs, so scanning starts only when ClickedScan runs.
        BluetoothLEHardwareInterface.Initialize(true, false, () => {
            Debug.Log("::::COMPLETED INIT! STARTING SCAN");
        }, (error) => {
            Debug.Log("Cant init! BLE Error: " + error);
        });
    }

    public void ClickedScan()
    {
        Debug.Log("::::STARTING SCAN!");
        // A new list drops devices from earlier scans, and curIndex goes back to 0 so it stays
        // valid against the list while it refills.
        FoundDeviceListScript.DeviceAddressList = new List<DeviceObject>();
        curIndex = 0;
        // Only advertisers of this service UUID are reported, and the callback can fire repeatedly
        // for the same device.
        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(new string[] { "9ad00001-ff26-11eb-9a03-0242ac130003" }, (address, name) => 
        {
            if (name.Contains("Telvomex"))
            {
                // Entries are matched by name, so a repeated advertisement refreshes the address
                // instead of adding a duplicate: two reports under one name leave Count at 1.
                bool found = false;
                foreach (DeviceObject device in FoundDeviceListScript.DeviceAddressList)
                {
                    if (device.Name == name)
                    {
                        found = true;
                        device.Name = name;
                        device.Address = address;
                        break;
                    }
                }
                if (!found)
                {
                    FoundDeviceListScript.DeviceAddressList.Add(new DeviceObject(address, name));
                }
                Debug.Log("::TELVOMEX FOUND! numDevices=" + FoundDeviceListScript.DeviceAddressList.Count);
                // The label shows the entry at curIndex, not the one just reported; at least one
                // entry exists by this point, so index 0 is valid after a fresh scan.
                if (deviceNameLabel != null)
                    deviceNameLabel.text = FoundDeviceListScript.DeviceAddressList[curIndex].Name;
            }
        }, null, false, true, 255);
     }

    public void ClickedStopScan()
    {
        Debug.Log("Clicked stop scan");
        BluetoothLEHardwareInterface.StopScan();
    }

    public void ClickedConnect()
    {
        Debug.Log("Clicked connect");
        if (FoundDeviceListScript.DeviceAddressList != null && FoundDeviceListScript.DeviceAddressList.Count > 0)
        {
            // The choice is stored before the connection completes, so the subscribe, status and
            // disconnect handlers target this device from here on.
            FoundDeviceListScript.selectedDevice = FoundDeviceListScript.DeviceAddressList[curIndex];
            BluetoothLEHardwareInterface.ConnectToPeripheral(FoundDeviceListScript.selectedDevice.Address, null, null, (address, service, characteristic) => {
                Debug.Log("CONNECTED!");
            }, (disconnectedAddress) => {
                Debug.Log("!!!Disconnected!");
            });
        } 
        else
        {
            Debug.Log("No telvomex found! Scan more!");
        }

    }

    public void ClickedSubscribe()
    {
        DeviceObject device = FoundDeviceListScript.selectedDevice;
        if (device == null)
        {
            Debug.Log("::: ERROR! CANT SUB! THE DEVICE IS NULL");
            return;
        }
        // The service UUID is the same one used as the scan filter; incoming notifications are
        // only logged by length.
        BluetoothLEHardwareInterface.SubscribeCharacteristic(device.Address, "9ad00001-ff26-11eb-9a03-0242ac130003", "9ad00003-ff26-11eb-9a03-0242ac130003", (characteristic) => {
            Debug.Log("::Subscribed char");
        }, (characteristic, bytes) => {
            Debug.Log("Received callback from char!  bytes.length = " + bytes.Length);
        });

    }

    public void ClickedDisconnect()
    {
        Debug.Log("Clicked Disconnect");
        if (FoundDeviceListScript.selectedDevice != null)
        {
            // selectedDevice is cleared only when the disconnect callback fires, so until then the
            // other handlers still target it.
            BluetoothLEHardwareInterface.DisconnectPeripheral(FoundDeviceListScript.selectedDevice.Address, (disconnectAddress) => {
                Debug.Log("Disconnected");
                FoundDeviceListScript.selectedDevice = null;
            });
        } 
        else
        {
            Debug.Log("cant disconnect!");
        }
    }
    public void ClickedGetStatus()
    {
        DeviceObject device = FoundDeviceListScript.selectedDevice;
        if (device == null)
        {
            Debug.Log("::: ERROR! CANT GET STATUS! THE DEVICE IS NULL");
            return;
        }

        // Bytes 8 to 19 keep their default zero, and all 20 bytes are written because the length
        // argument is 20.
        byte[] dataBytes = new byte[20];
        dataBytes[0] = 0;       //byte 0   Mobile app ready?
        dataBytes[1] = 0;       //byte 1   nAddress (0da 255)
        dataBytes[2] = 1;       //byte 2 
        dataBytes[3] = 0;       //byte 3 
        dataBytes[4] = 1;       //byte 4   curPack (counted from 0)
        dataBytes[5] = 1;       //byte 5   total cnt pack
        dataBytes[6] = 0;       //byte 6   
        dataBytes[7] = 3;       //byte 7   data flags bitwised!
        BluetoothLEHardwareInterface.WriteCharacteristic(device.Address, "9ad00001-ff26-11eb-9a03-0242ac130003", "9ad00002-ff26-11eb-9a03-0242ac130003", dataBytes, 20, true, (characteristic2) => {
            Debug.Log("device " + device.Address + " data sent!");
        });
    }

    public void ClickedChangeSelectedDevice()
    {
        if (FoundDeviceListScript.DeviceAddressList == null || FoundDeviceListScript.DeviceAddressList.Count == 0)
        {
            Debug.Log("No telvomex found! Scan more!");
            return;
        }
        // Advance and wrap: with 3 devices, index 2 becomes 3 and then resets to 0.
        curIndex++;
        Debug.Log("::Clicked ClickedChangeSelectedDevice. curIndex:" + curIndex);
        if (curIndex >= FoundDeviceListScript.DeviceAddressList.Count)
        {
            curIndex = 0;
        }
        if (deviceNameLabel != null)
            deviceNameLabel.text = FoundDeviceListScript.DeviceAddressList[curIndex].Name;
    }
}
