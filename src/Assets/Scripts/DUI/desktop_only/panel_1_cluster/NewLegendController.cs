/*
 * Shows one legend entry for each analysis type set on the gadget's current test. type1 maps to
 * red, type2 to yellow, type3 to blue and type4 to green.
 */
using UnityEngine;

public class NewLegendController : MonoBehaviour
{
    public GameObject leg_green;
    public GameObject leg_red;
    public GameObject leg_blue;
    public GameObject leg_yellow;

    public UIGrid grid;

	internal void SetupLegends(GadgetElement el, bool isMinicube = false)
	{
		if (isMinicube) {
			// A minicube, a null element or a missing test all fall back to red and yellow only.
			ShowDefault();
			return;
		}

		if (el != null) {
			if (el.CurTest != null) {
				// A type left at its enum default counts as unused, so its entry is hidden.
				if (el.CurTest.type1 == default(CompletedTests.AnalizType)) {
					leg_red.SetActive(false);
				} else {
					leg_red.SetActive(true);
				}

				if (el.CurTest.type2 == default(CompletedTests.AnalizType)) {
					leg_yellow.SetActive(false);
				} else {
					leg_yellow.SetActive(true);
				}

				if (el.CurTest.type3 == default(CompletedTests.AnalizType)) {
					leg_blue.SetActive(false);
				} else {
					leg_blue.SetActive(true);
				}

				if (el.CurTest.type4 == default(CompletedTests.AnalizType)) {
					leg_green.SetActive(false);
				} else {
					leg_green.SetActive(true);
				}

				// Repositioning closes the gaps left by hidden entries.
				grid.Reposition();
			} else {
				ShowDefault();
			}
		} else {
			ShowDefault();
		}
	}

	private void ShowDefault()
	{
		leg_red.SetActive(true);
		leg_yellow.SetActive(true);
		leg_blue.SetActive(false);
		leg_green.SetActive(false);
		grid.Reposition();
	}
}
