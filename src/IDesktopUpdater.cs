/*
 * Declares an updater bound to a CoreDesktop by Init, with one-off and automatic device updates.
 */
using UnityEngine;

public interface IDesktopUpdater
{
    void Init(CoreDesktop _coreDesktop);
    void UpdateDevice();
    void StartAutoUpdate();
}
