/*
 * Holds the application's samples as one shared instance and sends loading and saving to a
 * serializer picked by file extension. Both serializers receive the same Instances list, so
 * whatever they read lands directly in Instances and saving writes from it. Smooth runs one of
 * three smoothers on the first sample and stores the arrays it returns back into that sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TelvoMex
{
    public class Samples
    {
        public static Samples Instance { get => _instance; }
        private static Samples _instance = new Samples();
        public List<Sample> Instances { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// Order matters: Smooth's iAlgorythm selects 0 Quest, 1 Matan, 2 Average.
        /// </summary>
        public List<IChartSmooth> _smoothers = new List<IChartSmooth>();
        public Dictionary<string, ISampleSerializer> _serializers = new Dictionary<string, ISampleSerializer>();
        protected Samples()
        {
            Instances = new List<Sample>();

            _smoothers.Add(new ChartSmoothQuest());
            _smoothers.Add(new ChartSmoothMatan());
            _smoothers.Add(new ChartSmoothAverage());
            
            // Keys include the dot, as Path.GetExtension returns them, and match case-sensitively,
            // so ".CSV" finds no serializer.
            _serializers.Add(
                ".lpd",
                new SampleSerializerLPD()
                {
                    Samples = Instances
                }
                );
            _serializers.Add(
                ".csv",
                new SampleSerializerCSV()
                {
                    Samples = Instances
                }
                );
        }

        public bool Smooth(int iAlgorythm)
        {
            // Only Instances[0] is smoothed; other samples are left unchanged.
            if (Instances.Count == 0) return false;
            Point[,] points = Instances[0].Points;
            SampleState[] states = Instances[0].States;
            DateTimeOffset?[] tt = Instances[0].ThresholdTimes;
            int nThres = Instances[0].Threshold.Value;
            ChannelType[] channels = Instances[0].Channels;
            if (points == null || states == null || tt == null)
                return false;
            // The smoother may replace the arrays through ref, so the results are copied back into
            // the sample.
            bool b = _smoothers[iAlgorythm].Smooth(ref points, ref states, ref tt, nThres, channels);
            Instances[0].Points = points;
            Instances[0].States = states;
            Instances[0].ThresholdTimes = tt;
            return b;
        }
        public bool Deserialize()
        {
            if (!File.Exists(FilePath))
                return false;

            // The list is cleared before the extension is checked, so an unknown extension also
            // leaves no samples.
            Instances.Clear();

            string ext = Path.GetExtension(FilePath);
            _serializers.TryGetValue(ext, out var serializer);
            if (serializer == null)
                return false;

            return serializer.Deserialize(FilePath);
        }

        public bool Serialize()
        {
            string ext = Path.GetExtension(FilePath);
            _serializers.TryGetValue(ext, out var serializer);
            if (serializer == null)
                return false;

            return serializer.Serialize(FilePath);
        }

        public void Clear()
        {
            Instances.Clear();
        }
        public bool Add(Sample sample)
        {
            Instances.Add(sample);
            return true;
        }

    }
}
