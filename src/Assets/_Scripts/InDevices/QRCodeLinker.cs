/*
 * Exposes a scanner and its container; closing stops the scan before hiding the container.
 */
using UnityEngine;

public class QRCodeLinker : MonoBehaviour
{
    [SerializeField]
    GameObject container;
    public GameObject Container { get { return container; } }

    [SerializeField]
    QRScanner scanner;
    public QRScanner Scanner { get { return scanner; } }

    public void ClickedClose()
    {
        scanner.StopScan();
        container.SetActive(false);
    }
}
