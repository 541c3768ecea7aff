using System;

namespace TelvoMex
{
    // Evaluation of a fluorescence curve (one channel, one point every SecondsPerPoint seconds):
    // the curve is smoothed with a centred moving average, the baseline (mean of the first raw points)
    // is subtracted, and the channel is positive once the result reaches the threshold.
    public static class GraphProcessing
    {
        public const int SecondsPerPoint = 30;

        // baselineMinutes: the baseline is the mean of the raw points in the first baselineMinutes (at least one);
        // threshold: the rise above the baseline in raw counts; window: moving-average window in points.
        // meanI: the smoothed raw curve; meanQ: meanI minus the baseline (the evaluated curve);
        // stateTime: seconds until meanQ first reaches threshold (0 if never); state: 0 negative, 1 positive, -1 invalid.
        public static void filtering(float[] y, out float[] meanI, out float[] meanQ, out float stateTime, out int state, float baselineMinutes, int threshold, int window, int secondsPerPoint)
        {
            // For 2 minutes at 30 s per point the baseline is 4 points; 0.2 minutes rounds down to
            // 0 and is raised to 1.
            int basePoints = Math.Max(1, (int)(baselineMinutes * 60 / Math.Max(1, secondsPerPoint)));
            meanQ = Evaluate(y, basePoints, window, threshold, out meanI, out state, out double cross);
            // A crossing at point 10.5 with 30 s per point gives 315 s.
            stateTime = cross < 0 ? 0f : (float)(cross * secondsPerPoint);
        }

        // Returns the baseline-subtracted smoothed curve; cross is the interpolated point index where it
        // first reaches threshold, -1 if never. Too few points (not more than the baseline) or a threshold
        // of 0 or less cannot be judged: state -1.
        public static float[] Evaluate(float[] y, int basePoints, int window, double threshold, out float[] smooth, out int state, out double cross)
        {
            int n = y.Length;
            // A window of 5 averages 2 points on each side, and an even window of 4 averages only
            // 1. A window of 1 or less leaves the curve unsmoothed.
            int half = Math.Max(0, (window - 1) / 2);
            smooth = new float[n];
            var curve = new float[n];
            cross = -1;

            double baseline = 0;
            int cntBase = Math.Min(basePoints, n);
            for (int i = 0; i < cntBase; i++)
                baseline += y[i];
            if (cntBase > 0)
                baseline /= cntBase;

            for (int i = 0; i < n; i++)
            {
                // Near both ends the window is cut short, so fewer points are averaged there.
                int from = Math.Max(0, i - half), to = Math.Min(n - 1, i + half);
                double sum = 0;
                for (int j = from; j <= to; j++)
                    sum += y[j];
                smooth[i] = (float)(sum / (to - from + 1));
                // The baseline comes from the raw points, not from the smoothed ones.
                curve[i] = (float)(smooth[i] - baseline);
            }

            if (n <= basePoints || threshold <= 0)
            {
                state = -1;
                return curve;
            }

            for (int i = 0; i < n && cross < 0; i++)
            {
                if (curve[i] < threshold)
                    continue;
                // Linear interpolation: curve[4] = 100, curve[5] = 140 and threshold 120 give 4.5.
                // The divisor is positive because the previous point was below threshold.
                cross = i == 0 ? 0 : i - 1 + (threshold - curve[i - 1]) / (curve[i] - curve[i - 1]);
            }
            state = cross < 0 ? 0 : 1;
            return curve;
        }
    }
}
