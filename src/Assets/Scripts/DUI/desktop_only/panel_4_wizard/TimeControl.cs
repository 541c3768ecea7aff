using UnityEngine;

// The time axis under a chart: evenly spaced labels from 0 to the time of the last point (mm:ss).
public class TimeControl : MonoBehaviour
{
    public UILabel[] labels;

    public void SetTime(int maxPoints)
    {
        int total = System.Math.Max(0, maxPoints - 1) * TelvoMex.GraphProcessing.SecondsPerPoint;
        for (int i = 0; i < labels.Length; i++)
        {
            int seconds = labels.Length > 1 ? total * i / (labels.Length - 1) : total;
            labels[i].text = BasicTools.SecondsToTimecode(seconds);
        }
    }
}
