using UnityEngine;

/// <summary>
/// On the holder of each line
/// </summary>
public class HandleColumnClick : MonoBehaviour
{
    /// <summary>
    /// Select the entire column
    /// </summary>
    public void SelectColumn()
    {
        if (ClusterSelectorTool.self == null)
        {
            Debug.Log("ClusterSelectorTool.self == null");
            return;
        }

        ClusterColumn clusterColumn = GetComponentInParent<ClusterColumn>();

        if (clusterColumn == null)
        {
            Debug.Log("GetComponentInParent<ClusterColumn>() == null at SelectColumn");
            return;
        }

        ClusterSelectorTool.self.SelectColumn(clusterColumn);
    }

    /// <summary>
    /// Select a line in the column
    /// </summary>
    public void SelectRow()
    {
        if (ClusterSelectorTool.self == null)
        {
            Debug.Log("ClusterSelectorTool.self == null at SelectRow");
            return;
        }

        ClusterSelectorTool.self.SelectRow(GetComponent<DifferentData>().var1);
    }
}
