/*
 * Declares selection over a ClusterDesktop given to Init: select all, select by device type,
 * column, row or UID, read the single current selection, and clear the selection.
 */
using UnityEngine;

public interface IClusterSelectorTool
{
    void Init(ClusterDesktop _cd);
    void SelectAll();
    void SelectAllCubes();
    void SelectAllTelvomexs();
    void SelectColumn(ClusterColumn col);
    void SelectDevicesByType(bool showCubes);
    void SelectElementByUID(string closestUID);
    void SelectRow(int rowNum);
    GadgetElement GetCurrentSingleSelected();
    void DeselectAll();
}
