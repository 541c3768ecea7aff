// Stand-in for NGUI: EventDelegate (a callback in an event list such as UIToggle.onChange or UITweener.onFinished).
using System.Collections.Generic;

public class EventDelegate
{
    public delegate void Callback();

    private readonly Callback mCallback;

    public EventDelegate(Callback call)
    {
        mCallback = call;
    }

    public void Execute()
    {
        mCallback?.Invoke();
    }

    // A copy is run, so that a callback may change the list.
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        foreach (EventDelegate del in list.ToArray())
        {
            del?.Execute();
        }
    }
}
