/*
 * On start, puts "V " plus the application version into the attached UILabel.
 */
using UnityEngine;

public class DisplayVersion : MonoBehaviour
{
    void Start()
    {
        GetComponent<UILabel>().text = "V " + Application.version;
    }
}
