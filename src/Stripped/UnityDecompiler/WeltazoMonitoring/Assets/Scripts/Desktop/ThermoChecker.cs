using UnityEngine;

public class ThermoChecker : IChecker
{
	public void Check(SelectedDeviceDesktop sd, GadgetElement el)
	{
		if ((Object)sd.termoSign != (Object)null)
		{
			if (CoreDesktop.Self.dictOfType.ContainsKey(el.uid))
			{
				if (CoreDesktop.Self.dictOfType[el.uid] == 1)
				{
					sd.termoSign.SetActive(true);
					int num = Mathf.FloorToInt((float)el.deviceStatus.uTemp / 10f);
					sd.termoLabel.text = num.ToString();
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
			sd.currentTermo = sd.termoSign.activeInHierarchy;
		}
	}
}
