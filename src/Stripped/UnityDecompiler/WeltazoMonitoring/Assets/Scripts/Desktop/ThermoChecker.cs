/*
 * Shows a temperature readout in place of the battery border when the gadget's uid maps to type 1
 * in the shared type dictionary, and the battery border otherwise; nothing happens without
 * termoSign.
 */
using UnityEngine;

public class ThermoChecker : IChecker
{
	public void Check(SelectedDeviceDesktop sd, GadgetElement el)
	{
		if (sd.termoSign != null)
		{
			if (CoreDesktop.Self.dictOfType.ContainsKey(el.uid))
			{
				if (CoreDesktop.Self.dictOfType[el.uid] == 1)
				{
					sd.termoSign.SetActive(true);
					// Tenths are floored to whole units, e.g. 237 gives 23 and -5 gives -1.
					sd.termoLabel.text = Mathf.FloorToInt(el.deviceStatus.uTemp / 10f).ToString();
					sd.batteryBorder.gameObject.SetActive(false);
				}
				else
				{
					sd.termoSign.SetActive(false);
					sd.batteryBorder.gameObject.SetActive(true);
				}
			}
			else
			{
				sd.termoSign.SetActive(false);
				sd.batteryBorder.gameObject.SetActive(true);
			}
			// activeInHierarchy also reads false when a parent object is inactive.
			sd.currentTermo = sd.termoSign.activeInHierarchy;
		}
	}
}
