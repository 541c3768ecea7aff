/*
 * Declares mobile deselect and scroll-left and scroll-right handlers, bound to a ClusterDesktop by
 * Init.
 */
using UnityEngine;

public interface IMobileScrollHelper
{
    void Init(ClusterDesktop _cd);
    void MobileClickedDeselect();
    void MobileClickedScrollLeft();
    void MobileClickedScrollRight();
}
