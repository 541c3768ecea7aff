using System;

// Application events; fields (not events) because other classes invoke them.
public static class MainEventManager
{
    public static Action onClickedOptionsName;
    public static Action onEnableDisableDebug;
    public static Action onLeavingOptions;
    public static Action onVisitingManualDistribution;
    public static Action onVisitingOptions;
}
