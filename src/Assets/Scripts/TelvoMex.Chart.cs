/*
 * Provides the chart smoothing strategies. Chart holds the IChartSmooth in use, and both
 * implementations work on a four-column Point grid where each row is a sample and each column a
 * channel. ChartSmoothAverage averages neighbouring raw values. ChartSmoothMatan runs filtering
 * per channel to set the smoothed curve, a sample state and a threshold time.
 */
using System;
using UnityEngine;
using static TelvoMex.GraphProcessing;


namespace TelvoMex
{
    public static class Chart
    {
        public static IChartSmooth ChartSmooth { get; set; }
    }


    public class ChartSmoothAverage : IChartSmooth
    {
        public bool Smooth(ref Point[,] points, ref SampleState[] state, ref DateTimeOffset?[] thresholdTimess, int iThreshold, ChannelType[] channels)
        {
            // points.Length counts all cells, so with 10 rows of 4 the bound is 39 / 4 = 9: rows 0
            // to 8 are paired with their successors and the last row's Y is left as it was.
            for (int j = 0; j < (points.Length - 1) / 4; j++)
                for (int i = 0; i < 4; i++)
                    points[j, i].Y = (points[j, i].RawY + points[j + 1, i].RawY) / 2d;

            return(true);
        }
        
    }
    


    public class ChartSmoothMatan : IChartSmooth
    {
        public bool Smooth(ref Point[,] points, ref SampleState[] states, ref DateTimeOffset?[] thresholdTimes, int iThreshold, ChannelType[] channels)
        {
            var y = new float[points.Length / 4];
            for (int c = 0; c < 4; c++)
            {
                //get y from Point[,] points
                for (int i = 0; i < points.Length / 4; i++)
                {
                    y[i] = (float)points[i, c].RawY;
                }

                // Runs the filter on one channel's raw values; its state picks the sample result
                // below and meanQ becomes the drawn curve.
                filtering(y, out var meanI, out var meanQ, out var stateTime, out var state, 1.5f, 100, 9, SecondsPerPoint);

                switch(state) { 
                    case 0:
                        states[c] = SampleState.Negative;
                        break;
                    case 1:
                        states[c] = SampleState.Positive;
                        break;
                    default:
                        states[c] = SampleState.Invalid;
                        break;
                }
                // stateTime is stored as seconds added to the default DateTimeOffset, giving an
                // offset from year 1 rather than a clock time.
                thresholdTimes[c] = new DateTimeOffset().AddSeconds(stateTime);

                for (int i = 0; i < points.Length / 4; i++)
                {
                    points[i, c].Y = meanQ[i];
                }
            }

            return(true);
        }

    }
}
