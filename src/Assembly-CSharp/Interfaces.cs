/// <summary>
/// Device-side contracts; only the sender declares members, Init and Add.
/// </summary>
public interface IPrioritizedSender
{
    void Init();
    void Add(SendingQueueData data);
}

public interface IPointsCollector
{
}

public interface INvmCollector
{
}

public interface IWarningReasonCollector
{
}
