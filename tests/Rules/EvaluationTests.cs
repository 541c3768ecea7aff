/*
 * Checks how curve evaluation turns raw points into a state and a threshold time for each channel.
 * Measured builds a four-channel sample whose first channel comes from the caller. Smooth
 * evaluates it as the only sample in the shared Samples.Instance with algorithm 0 and returns the
 * same object with its results filled in.
 */
using System;
using TelvoMex;
using Xunit;

// The evaluation of a curve (ChartSmoothQuest through Samples.Smooth, algorithm 0).
public class EvaluationTests
{
    /// <summary>
    /// Channel 1 stays within 1000 to 1002, channel 2 climbs by 500 a point, and channel 3 is flat
    /// at 1000. The channel types are Covid19, IPC, none and none.
    /// </summary>
    static Sample Measured(Func<int, double> channel0, int count, int threshold)
    {
        var s = new Sample { Threshold = threshold, Channels = new[] { ChannelType.Covid19, ChannelType.IPC, ChannelType.none, ChannelType.none } };
        s.Points = new Point[count, 4];
        for (int i = 0; i < count; i++)
        {
            s.Points[i, 0] = new Point { X = i, RawY = channel0(i) };
            s.Points[i, 1] = new Point { X = i, RawY = 1000 + (i % 3) };
            s.Points[i, 2] = new Point { X = i, RawY = 5000 + 500 * i };
            s.Points[i, 3] = new Point { X = i, RawY = 1000 };
        }
        return s;
    }

    static Sample Smooth(Sample s)
    {
        // Samples.Instance is shared between tests, so it is cleared before and after to keep this
        // sample alone and leave nothing behind.
        Samples.Instance.Clear();
        Samples.Instance.Add(s);
        Assert.True(Samples.Instance.Smooth(0));
        Samples.Instance.Clear();
        return s;
    }

    [Fact]
    public void RisingCurveIsPositiveWithThresholdTime()
    {
        // Flat 1000 for 10 points, then +100 a point: baseline-subtracted Y reaches 120 between points 11 and 12.
        var s = Smooth(Measured(i => i < 10 ? 1000 : 1000 + 100 * (i - 9), 40, 120));
        Assert.Equal(SampleState.Positive, s.States[0]);
        // The threshold time is read as minutes from its time of day.
        var minutes = s.ThresholdTimes[0].Value.TimeOfDay.TotalMinutes;
        Assert.InRange(minutes, 5.0, 7.0);
        Assert.InRange(s.Points[39, 0].Y, 2500, 3100);
        Assert.InRange(s.Points[0, 0].Y, -1, 1);
    }

    [Fact]
    public void FlatCurveIsNegativeWithoutTime()
    {
        var s = Smooth(Measured(i => 1000 + (i % 2), 40, 120));
        Assert.Equal(SampleState.Negative, s.States[0]);
        Assert.Null(s.ThresholdTimes[0]);
        Assert.Equal(SampleState.Negative, s.States[1]);
        // Channel 2 rises steeply but has type none, and it must come out Invalid with no
        // threshold time.
        Assert.Equal(SampleState.Invalid, s.States[2]);
        Assert.Null(s.ThresholdTimes[2]);
    }
}
