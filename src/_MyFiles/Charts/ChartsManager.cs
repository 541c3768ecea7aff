/*
 * Drives four line charts (red, yellow, blue, green) from one gadget's current test sample.
 * SetData first matches each chart's visibility to the legend status and applies the shared point
 * limit. It then feeds each chart one column (0 to 3) of the point array and returns the largest Y
 * among the charts that are active. FinalizeData hands a single maximum, such as the one SetData
 * returns, to all four charts so they can share one vertical scale.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChartsManager : MonoBehaviour
{
    public GraphDataLowLevel red;
    public GraphDataLowLevel yellow;
    public GraphDataLowLevel blue;
    public GraphDataLowLevel green;

    public float SetData(GadgetElement el)
    {
        float maxY = 0f;
        float maxYellowY = 0f;
        float maxBlueY = 0f;
        float maxGreenY = 0f;

        // Visibility must be set before the SetData calls, because the activeInHierarchy checks
        // below read it.
        SetChartsVisible(MultiChartsDesktop.legStatus);

        int maxPoints = CoreDesktop.Self.GetComponent<ClusterDesktop>().MaxPoints;
        red.SetMaxPoints(maxPoints);
        yellow.SetMaxPoints(maxPoints);
        blue.SetMaxPoints(maxPoints);
        green.SetMaxPoints(maxPoints);

        // прорисовка графиков
        TelvoMex.Point[,] points = el.CurTest.sample.Points;
        int cntPoints = el.CurTest.cntPoints;
        bool isRaw = DetailsDesktop.isRaw;
        // Every chart gets its data even when hidden; only its maximum is left out. Example: red
        // hidden with max 50 and yellow shown with max 30 gives 30.
        float max = red.SetData(points, 0, cntPoints, isRaw, false);
        if (red.gameObject.activeInHierarchy)
        {
            maxY = max;
        }
        max = yellow.SetData(points, 1, cntPoints, isRaw, false);
        if (yellow.gameObject.activeInHierarchy)
        {
            maxYellowY = max;
        }
        maxY = Mathf.Max(maxY, maxYellowY);

        max = blue.SetData(points, 2, cntPoints, isRaw, false);
        if (blue.gameObject.activeInHierarchy)
        {
            maxBlueY = max;
        }
        maxY = Mathf.Max(maxY, maxBlueY);

        max = green.SetData(points, 3, cntPoints, isRaw, false);
        if (green.gameObject.activeInHierarchy)
        {
            maxGreenY = max;
        }
        maxY = Mathf.Max(maxY, maxGreenY);

        return maxY;
    }

    /// <summary>
    /// Each of the four keys must be in the dictionary, or the indexer throws KeyNotFoundException.
    /// </summary>
    internal void SetChartsVisible(Dictionary<string, bool> legStatus)
    {
        red.gameObject.SetActive(legStatus["red"]);
        yellow.gameObject.SetActive(legStatus["yellow"]);
        blue.gameObject.SetActive(legStatus["blue"]);
        green.gameObject.SetActive(legStatus["green"]);
    }

    /// <summary>
    /// Simplifies the line with tolerance 2 and bakes it into a mesh as seen by the interface
    /// camera. It then gives that mesh to a convex MeshCollider, and a new collider is added on
    /// every call.
    /// </summary>
    private void CreateMeshAndCollider(GraphDataLowLevel elem)
    {
        var lr = elem.GetComponent<LineRenderer>();
        lr.Simplify(2f);
        var colis = elem.gameObject.AddComponent<MeshCollider>();
        var mesh = new Mesh();
        mesh.name = "LineMesh(Clone)";
        lr.BakeMesh(mesh, CoreDesktop.Self.interface_camera, false);
        colis.sharedMesh = mesh;
        colis.convex = true;
    }

    public void FinalizeData(float max)
    {
        red.FinalizeData(max);
        yellow.FinalizeData(max);
        blue.FinalizeData(max);
        green.FinalizeData(max);
    }
}
