using UnityEngine;

// One channel curve of a chart, drawn by the LineRenderer on the same object inside a fixed box.
public class GraphDataLowLevel : MonoBehaviour
{
    public float width = 600f;
    public float height = 300f;

    private int maxPoints;
    private float[] values = new float[0];
    private int slots;

    public void SetMaxPoints(int max)
    {
        maxPoints = max;
    }

    // Takes count points of one channel (a threshold line is one value across the box); FinalizeData draws them.
    public float SetData(TelvoMex.Point[,] points, int channel, int count, bool isRaw, bool isThreshold)
    {
        int n = points == null ? 0 : System.Math.Min(count, points.GetLength(0));
        if (isThreshold)
        {
            float y = n > 0 && points[0, channel] != null ? (float)points[0, channel].Y : 0f;
            values = new[] { y, y };
            slots = 2;
        }
        else
        {
            values = new float[n];
            for (int i = 0; i < n; i++)
            {
                TelvoMex.Point p = points[i, channel];
                values[i] = p == null ? 0f : (float)(isRaw ? p.RawY : p.Y);
            }
            slots = System.Math.Max(n, maxPoints);
        }

        float max = 0f;
        foreach (float v in values)
            max = Mathf.Max(max, v);
        return max;
    }

    public void FinalizeData(float max)
    {
        float step = slots > 1 ? width / (slots - 1) : 0f;
        float scale = max > 0f ? height / max : 0f;
        Vector3[] positions = new Vector3[values.Length];
        for (int i = 0; i < values.Length; i++)
            positions[i] = new Vector3(i * step, values[i] * scale, 0f);

        LineRenderer line = GetComponent<LineRenderer>();
        line.positionCount = positions.Length;
        line.SetPositions(positions);
    }
}
