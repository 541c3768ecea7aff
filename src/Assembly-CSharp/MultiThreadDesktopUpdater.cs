/// <summary>
/// Keeps the CoreDesktop given to Init and, on application quit, clears its LpMultiThread if one
/// exists; UpdateDevice and StartAutoUpdate do nothing, and Init must run before quitting.
/// </summary>
public class MultiThreadDesktopUpdater : UnityEngine.MonoBehaviour, IDesktopUpdater
{
    private CoreDesktop cd;

    public void Init(CoreDesktop _coreDesktop)
    {
        cd = _coreDesktop;
    }

    private void OnApplicationQuit()
    {
        if (cd.LpMultiThread != null)
        {
            cd.LpMultiThread.Clear();
        }
    }

    //Обновление
    public void UpdateDevice() {
        
    }
    public void StartAutoUpdate()
    {
        
    }
}
