/*
 * Represents a column of gadget elements that reports drag start, drag end and removal to
 * OptionsManualDistrib.self. It uses the Y scale of the drop_sensor child as a drop highlight.
 * RoveredElement tweens it up to 1.1, RoutedElement tweens it back to 1, and ResetElement snaps it
 * to 1 with no animation. isRovered records whether the highlight is up.
 */
using UnityEngine;

public class ClusterColumn : MonoBehaviour
{
	public UILabel columnHeader;
	public GadgetElement[] gadgets;
	public GameObject drop_sensor;

        internal string myParentSerial = "";
	public bool isRovered = false;
    public UIGrid grid;

    [Header("only for bottom!")]
	public TweenAlpha sensorButton;

	public void PressedDrag()
	{
		Debug.Log ("PressedDrag");
		OptionsManualDistrib.self.ShowSensors ();
	}

	public void ReleasedDrag()
	{
		Debug.Log ("ReleasedDrag");
		OptionsManualDistrib.self.CompletedDrag (this);
	}

	public void RoutedElement()
	{
		isRovered = false;
		var ta = drop_sensor.GetComponentInChildren<TweenScale> ();
		// The tween starts from the current Y scale, so an interrupted animation carries on
		// without a jump.
		ta.from = new Vector3 (1f, ta.transform.localScale.y, 1f);
		ta.to = new Vector3 (1f, 1f, 1f);
		ta.PlayForward ();
		ta.ResetToBeginning ();
	}

	public void RoveredElement () 
	{
        OptionsManualDistrib.self.RoveredElement();
		isRovered = true;
		var ta = drop_sensor.GetComponentInChildren<TweenScale> ();
		ta.from = new Vector3 (1f, ta.transform.localScale.y, 1f);
		ta.to = new Vector3 (1f, 1.1f, 1f);
		ta.PlayForward ();
		ta.ResetToBeginning ();
	}

	internal void ResetElement()
	{
		isRovered = false;
		var ta = drop_sensor.GetComponentInChildren<TweenScale> ();
		ta.Finish ();
		ta.transform.localScale = new Vector3 (1f, 1f, 1f);
	}

	public void ResetSensorButton()
	{
		sensorButton.Finish ();
		// Finishes any running fade first, so the tween cannot overwrite the fixed 0.4 alpha.
		sensorButton.GetComponent<UISprite>().alpha = 0.4f;
	}

	public void ClickRemoveColumn()
	{
		// Columns with an empty myParentSerial ignore the remove click.
		if (myParentSerial != "")
		{
			OptionsManualDistrib.self.RemoveColumn (this);
		}
	}

	internal void EnableButton()
	{
		sensorButton.gameObject.SetActive (true);
	}

	internal void DisableButton()
	{
		sensorButton.gameObject.SetActive (false);
	}
}
