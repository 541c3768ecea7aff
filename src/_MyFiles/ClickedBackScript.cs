/*
 * After a back click while connected, shows the sensor object with an alpha tween and hides it
 * five seconds later; clicking the sensor hides it at once.
 */
using UnityEngine;

public class ClickedBackScript : MonoBehaviour {
	public GameObject sensor;
	public TweenAlpha ta;
	public void ClickedBack()
	{
		// Cancelling first restarts the five-second timer on repeated clicks.
		CancelInvoke ("HideSensor");
		if (CoreDesktop.Self.isConnected)
		{
			sensor.SetActive (true);
			ta.PlayForward ();
			ta.ResetToBeginning ();
			Invoke ("HideSensor", 5f);
		}
	}

	private void HideSensor()
	{
		sensor.SetActive (false);
	}

	public void ClickedSensor()
	{
		CancelInvoke ("HideSensor");
		sensor.SetActive (false);
	}
}
