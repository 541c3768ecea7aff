/*
 * Shows as many cluster columns as the configured cluster count and hides the rest, in both the
 * clusters and clusters_assigned arrays. The check runs once from Init and again whenever the
 * options screen is left or manual distribution is visited. In Bluetooth mode it changes nothing.
 */
using UnityEngine;

public class ClusterVisibility : MonoBehaviour
{
    #region private vars

    [SerializeField]
    ClusterColumn[] clusters_assigned;
    [SerializeField]
    ClusterColumn[] clusters;

    #endregion

    #region core methods

    [SerializeField]
    UIGrid topGrid;
    ClusterColumn[] clusters_distrib;

    /// <summary>
    /// Handlers are added here and removed in OnDisable, so they fire only while the component is
    /// enabled and are not added twice on re-enable.
    /// </summary>
    void OnEnable()
    {
        MainEventManager.onLeavingOptions += ManageClustersVisibility;
        MainEventManager.onVisitingManualDistribution += ManageClustersVisibility;
    }

    void OnDisable()
    {
        MainEventManager.onLeavingOptions -= ManageClustersVisibility;
        MainEventManager.onVisitingManualDistribution -= ManageClustersVisibility;
    }

    public void Init()
    {
        ManageClustersVisibility();
    }

    internal void InitDistrib(ClusterColumn[] _clusters_distrib)
    {
        clusters_distrib = _clusters_distrib;
    }

    void ManageClustersVisibility()
    {
        // In Bluetooth mode the columns keep whatever visibility they already had.
        if (!CoreDesktop.Self.isBluetooth)
        {
            for (int i = 0; i < clusters.Length; i++)
            {
                ClusterColumn element = clusters[i];

                // This keeps index i when i < numClusters. For example, with numClusters of 3,
                // indices 0 to 2 are shown and every later column is hidden; with 0, all are
                // hidden.
                if (i <= MainDataStorage.self.basicParamsData.numClusters - 1)
                {
                    element.gameObject.SetActive(true);
                }
                else
                {
                    element.gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < clusters_assigned.Length; i++)
            {
                ClusterColumn element = clusters_assigned[i];

                if (i <= MainDataStorage.self.basicParamsData.numClusters - 1)
                {
                    element.gameObject.SetActive(true);
                }
                else
                {
                    element.gameObject.SetActive(false);
                }
            }
        }
    }
    #endregion

    float
        maxClustersDist = 167.8f,
        minClustersDist = 300f
        ;
}
