/*
 * Empties the attached UILabel's text when the object starts.
 */
using UnityEngine;

public class ClearText : MonoBehaviour
{
	void Start ()
    {
        GetComponent<UILabel>().text = "";
	}
}
