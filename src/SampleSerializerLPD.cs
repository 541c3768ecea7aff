/*
 * Saves and loads the Samples list as indented JSON in .lpd files through Newtonsoft.Json. Samples
 * must be assigned before either call, because both pass its runtime type to the serializer.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TelvoMex
{
    public class SampleSerializerLPD : ISampleSerializer
    {
        public string Extension { get => ".lpd"; }

        public List<Sample> Samples { get; set; }

        public bool Deserialize(string filePath)
        {
            string json = File.ReadAllText(filePath);
            if (json == "") return false;

            List<Sample> data = JsonConvert.DeserializeObject(json, Samples.GetType()) as List<Sample>;
            // Loaded samples are appended to the existing list rather than replacing it, so
            // loading the same file twice duplicates every entry.
            Samples.AddRange(data);
            return true;
        }

        public bool Serialize(string filePath)
        {
            string json = JsonConvert.SerializeObject(Samples, Samples.GetType(), Formatting.Indented, null);
            File.WriteAllText(filePath, json);
            return true;
        }
    }
}
