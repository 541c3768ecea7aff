using System;

namespace TelvoMex
{
    // The evaluation that runs (Samples' smoother 0): per channel, Y = raw counts smoothed over
    // SmoothPoints and minus the baseline (mean of the first BaselinePoints), on the scale of the
    // threshold line; Positive once Y >= iThreshold, with the threshold time of the (interpolated)
    // crossing, Negative with no time otherwise. Unused channels (none) stay Invalid with no time.
    public class ChartSmoothQuest : IChartSmooth
    {
        const int BaselinePoints = 4;
        const int SmoothPoints = 5;

        public bool Smooth(ref Point[,] points, ref SampleState[] states, ref DateTimeOffset?[] thresholdTimes, int iThreshold, ChannelType[] channels)
        {
            int n = points.GetLength(0);
            var y = new float[n];
            for (int c = 0; c < points.GetLength(1); c++)
            {
                for (int i = 0; i < n; i++)
                    y[i] = (float)points[i, c].RawY;

                float[] curve = GraphProcessing.Evaluate(y, BaselinePoints, SmoothPoints, iThreshold, out _, out int state, out double cross);
                for (int i = 0; i < n; i++)
                    points[i, c].Y = curve[i];

                if (c >= states.Length || c >= thresholdTimes.Length)
                    continue;
                if (channels != null && c < channels.Length && channels[c] == ChannelType.none)
                {
                    states[c] = SampleState.Invalid;
                    thresholdTimes[c] = null;
                    continue;
                }

                states[c] = state == 1 ? SampleState.Positive : state == 0 ? SampleState.Negative : SampleState.Invalid;
                thresholdTimes[c] = cross < 0 ? (DateTimeOffset?)null : new DateTimeOffset().AddSeconds(cross * GraphProcessing.SecondsPerPoint);
            }

            return true;
        }
    }
}
