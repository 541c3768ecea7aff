// Kept by CoreDesktop on the phone; the polling itself runs in CoreDesktop.UpdateDeviceBTCoroutine.
public class CoreMobileUpdater
{
}
