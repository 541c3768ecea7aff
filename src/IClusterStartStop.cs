/// <summary>
/// Declares start-all, stop-all and stop-confirmation handlers, bound to a ClusterDesktop through
/// Init.
/// </summary>
public interface IClusterStartStop
{
    void ClickedConfirmStop();
    void ClickedStartAll();
    void ClickedStopAll();
    void Init(ClusterDesktop _cd);
}
