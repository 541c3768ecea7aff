using UnityEngine;

// A number carried by a UI element: the row of a row header, the channel of a legend button.
public class DifferentData : MonoBehaviour
{
    public int var1;
}
