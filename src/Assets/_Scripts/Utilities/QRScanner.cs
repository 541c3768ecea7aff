/*
 * Reads QR codes from a device camera shown on a UITexture. Init logs the cameras and asks for
 * camera permission. ClickedStartScan creates the WebCamTexture once and starts GetQRCode.
 * GetQRCode waits a second for the camera, then decodes one frame per update. It stops when a
 * non-empty text is found, which it passes to the static ScanCompleted, or when StopScan clears
 * isScanning. The camera is stopped afterwards.
 */
using BarcodeScanner;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ZXing;

public class QRScanner : MonoBehaviour
{
    WebCamTexture webcamTexture;

    bool isScanning;

    public static System.Action<string> ScanCompleted;

    [SerializeField]
    private Material iosMaterial;

    
    /// <summary>
    /// Cleared on each start; the scan loop runs only while it is empty.
    /// </summary>
    string qrCode = string.Empty;

    private void FindWebCams()
    {
        foreach (var device in WebCamTexture.devices)
        {
            Debug.Log("Webcam Name: " + device.name);
        }
    }
    
    public void Init()
    {
        FindWebCams();
        if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
        {
            Application.RequestUserAuthorization(UserAuthorization.WebCam);
        }
    }

    internal void StopScan()
    {
        isScanning = false;
    }

    public void ClickedStartScan()
    {
        qrCode = "";
        isScanning = true;
        if (webcamTexture == null)
        {
            var uiTexture = GetComponent<UITexture>();
            // 512x512 is only a requested size; later code reads the texture's actual width and
            // height.
            webcamTexture = new WebCamTexture(512, 512);
            uiTexture.mainTexture = webcamTexture;
        }
        StartCoroutine(GetQRCode());
    }
    private IEnumerator GetQRCode()
    {
        if (Application.HasUserAuthorization(UserAuthorization.WebCam))
        {
            Debug.Log("webcam found");
            IBarcodeReader barCodeReader = new BarcodeReader();
            try
            {
                webcamTexture.Play();
            }
            catch (System.Exception)
            {
                Debug.Log("Error: webcam. Cant start playing");
                // Rethrowing ends the coroutine before the scan loop, leaving isScanning set.
                throw;
            }
            
            // Gives the camera a second to start before isPlaying and its size are read.
            yield return new WaitForSeconds(1f);
            if (webcamTexture.isPlaying)
            {
                // Allocated once and reused for every frame, then destroyed after the loop.
                Texture2D snap = new Texture2D(webcamTexture.width, webcamTexture.height, TextureFormat.ARGB32, false);
                while (string.IsNullOrEmpty(qrCode) && isScanning)
                {
                    try
                    {
                        snap.SetPixels32(webcamTexture.GetPixels32());
                        var result = barCodeReader.Decode(snap.GetRawTextureData(), webcamTexture.width, webcamTexture.height, RGBLuminanceSource.BitmapFormat.ARGB32);
                        if (result != null)
                        {
                            qrCode = result.Text;
                            

                            if (!string.IsNullOrEmpty(qrCode))
                            {
                                Debug.Log("DECODED TEXT FROM QR: " + qrCode);
                                ScanCompleted?.Invoke(qrCode);
                                break;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogWarning(ex.Message);
                    }
                    yield return null;
                }
                Destroy(snap);
            }
            else
            {
                Debug.Log("Error! Webcam is not playing");
            }
            isScanning = false;
            webcamTexture.Stop();
        }
        else
        {
            Debug.Log("Webcam not found");
            // Without permission it asks again; the user must start the scan once more after
            // granting it.
            Application.RequestUserAuthorization(UserAuthorization.WebCam);
        }
        
    }
}
