using System;

namespace TelvoMex
{
    // Marks a TelvoMex protocol implementation (TelvoMexMobile); nothing is called through it.
    public interface ITelvoMex
    {
    }

    // One transport to a cluster: 65-byte reports (report ID at [0]) written, 64-byte replies read.
    public interface ITransacter
    {
        int Init();
        void Exit();
        int List(ushort vid, ushort pid, out string[] serials);
        int Open(ushort vid, ushort pid, string serial = "");
        void Close();
        int Write(byte[] bytes);
        int Read(out byte[] bytes, uint nTimeout);
    }

    public interface IChartSmooth
    {
        bool Smooth(ref Point[,] points, ref SampleState[] states, ref DateTimeOffset?[] thresholdTimes, int iThreshold, ChannelType[] channels);
    }

    public interface ISampleSerializer
    {
        bool Deserialize(string filePath);
        bool Serialize(string filePath);
    }

    public interface IUsers
    {
        UserResult Authentication(string login, string password);
        UserResult Add(string login, string password);
        UserResult Edit(string login, string password);
        UserResult Remove(string login);
    }
}
