/*
 * Passes trigger enter and exit events from colliders tagged "drag" to the nearest ClusterColumn
 * in the parent chain.
 */
using UnityEngine;

public class CollidingElement : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
            if (other.tag == "drag")
            {
                GetComponentInParent<ClusterColumn>().RoveredElement();
            }
    }

    private void OnTriggerExit(Collider other)
    {
            if (other.tag == "drag")
            {
                GetComponentInParent<ClusterColumn>().RoutedElement();                
            }
    }
}
