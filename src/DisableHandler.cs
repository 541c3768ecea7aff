/*
 * Whenever this object is disabled, re-runs Init on the ClusterDesktop component of
 * CoreDesktop.Self.
 */
using UnityEngine;

public class DisableHandler : MonoBehaviour
{
    void OnDisable()
    {
        CoreDesktop.Self.GetComponent<ClusterDesktop>().Init();

    }

  
}
