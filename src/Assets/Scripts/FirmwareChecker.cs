/*
 * Decides whether a device's firmware warning is shown and copies the result into its
 * currentFirmware flag. A device with no stored firmware version is flagged. One with a version is
 * flagged only when its generation string matches a known one and the version is below that
 * generation's threshold. currentTermo hides the warning regardless.
 */
using UnityEngine;

public class FirmwareChecker : IChecker
{
    public void Check(SelectedDeviceDesktop sd, GadgetElement el)
    {
        if (sd.firmware_warning != null)
        {
            if (CoreDesktop.Self.dictOfFirmware.ContainsKey(el.uid))
            {
                sd.firmware_warning.SetActive(false);
                // With a version but no generation entry, the warning stays hidden.
                if (MainDataStorage.self.uidToFirmwareGeneration.ContainsKey(el.uid))
                {
                    if (MainDataStorage.self.uidToFirmwareGeneration[el.uid] == "132")
                        if (CoreDesktop.Self.dictOfFirmware[el.uid] < MainDataStorage.self.ACTUAL_FIRMWARE)
                            sd.firmware_warning.SetActive(true);
                    if (MainDataStorage.self.uidToFirmwareGeneration[el.uid] == "305")
                        if (CoreDesktop.Self.dictOfFirmware[el.uid] < MainDataStorage.self.ACTUAL_FIRMWARE_NEW)
                            sd.firmware_warning.SetActive(true);

                    if (MainDataStorage.self.uidToFirmwareGeneration[el.uid] == "1002")
                        if (CoreDesktop.Self.dictOfFirmware[el.uid] < MainDataStorage.self.ACTUAL_FIRMWARE_CUBES)
                            sd.firmware_warning.SetActive(true);
                }

            }
            else
                sd.firmware_warning.SetActive(true);

            if (sd.currentTermo)
            {
                sd.firmware_warning.SetActive(false);
            }


            // activeInHierarchy is also false when any parent is inactive, even right after
            // SetActive(true).
            sd.currentFirmware = sd.firmware_warning.activeInHierarchy;
        }
    }
}
