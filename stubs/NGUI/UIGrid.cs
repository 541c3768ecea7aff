// Stand-in for NGUI: UIGrid (sorts its active children and places them in cells, rows or columns).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Places the active children in cells from the grid's local origin, rightward and downward, and
/// wraps after maxPerLine when that is above zero. NGUI's UIGrid also has a pivot, Custom sorting
/// and animated placement, and none of these exist here.
/// </summary>
public class UIGrid : MonoBehaviour
{
    public enum Arrangement { Horizontal, Vertical }
    public enum Sorting { None, Alphabetic, Horizontal, Vertical }

    public Arrangement arrangement = Arrangement.Horizontal;
    public Sorting sorting = Sorting.None;
    public int maxPerLine = 0;
    public float cellWidth = 200f;
    public float cellHeight = 200f;

    // As in NGUI, an enabled grid repositions once at its next update and disables itself.
    private void Start()
    {
        Reposition();
        enabled = false;
    }

    private void Update()
    {
        Reposition();
        enabled = false;
    }

    public List<Transform> GetChildList()
    {
        var list = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            if (t.gameObject.activeSelf) list.Add(t);
        }
        switch (sorting)
        {
            case Sorting.Alphabetic: return list.OrderBy(t => t.name, System.StringComparer.Ordinal).ToList();
            case Sorting.Horizontal: return list.OrderBy(t => t.localPosition.x).ToList();
            case Sorting.Vertical: return list.OrderBy(t => -t.localPosition.y).ToList();
        }
        return list;
    }

    public bool RemoveChild(Transform t)
    {
        List<Transform> list = GetChildList();
        if (!list.Remove(t)) return false;
        Place(list);
        return true;
    }

    public void Reposition()
    {
        Place(GetChildList());
    }

    private void Place(List<Transform> list)
    {
        int x = 0, y = 0;
        foreach (Transform t in list)
        {
            float z = t.localPosition.z;
            t.localPosition = arrangement == Arrangement.Horizontal
                ? new Vector3(cellWidth * x, -cellHeight * y, z)
                : new Vector3(cellWidth * y, -cellHeight * x, z);
            if (++x >= maxPerLine && maxPerLine > 0)
            {
                x = 0;
                y++;
            }
        }
    }
}
