/*
 * Fills a confirmation window from a selected preset: four channel names, threshold and
 * amplification time. When a grid is assigned, it also shows only the rows whose channel is not
 * none. It then repositions the grid so the layout matches the shown rows. Labels are filled even
 * when a channel is none.
 */
using TelvoMex;

using UnityEngine;

public class ConfirmTestParams : MonoBehaviour
{
    
    [SerializeField]
    UILabel channel1, channel2, channel3, channel4;
    [SerializeField]
    GameObject el1, el2, el3, el4;

    [SerializeField]
    UIGrid grid;

    [SerializeField]
    UILabel treshhold;

    [SerializeField]
    UILabel timer;

    public void SetData(WizardSelectedPreset preset)
    {
        channel1.text = TelvomexUtils.GetName(preset.channel1);
        channel2.text = TelvomexUtils.GetName(preset.channel2);
        channel3.text = TelvomexUtils.GetName(preset.channel3);
        channel4.text = TelvomexUtils.GetName(preset.channel4);

        // Without a grid, row visibility is left unchanged, but the labels above and below are
        // still set.
        if (grid != null)
        {
            if (preset.channel1 == CompletedTests.AnalizType.none)
            {
                el1.SetActive(false);
            }
            else
            {
                el1.SetActive(true);
            }

            if (preset.channel2 == CompletedTests.AnalizType.none)
            {
                el2.SetActive(false);
            }
            else
            {
                el2.SetActive(true);
            }

            if (preset.channel3 == CompletedTests.AnalizType.none)
            {
                el3.SetActive(false);
            }
            else
            {
                el3.SetActive(true);
            }

            if (preset.channel4 == CompletedTests.AnalizType.none)
            {
                el4.SetActive(false);
            }
            else
            {
                el4.SetActive(true);
            }

            bool isBle = CoreDesktop.Self.isBluetooth;
            // Runs after all four visibility changes, so the layout reflects the final set of
            // shown rows.
            grid.Reposition();
        }

        treshhold.text = preset.threshold.ToString();
        timer.text = preset.ampTime.ToString();
        
    }

}
