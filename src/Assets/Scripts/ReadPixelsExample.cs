/*
 * Each time Space is pressed, renders the given camera into its target texture, copies that
 * texture into a new Texture2D, and writes it as result.png in the temporary cache folder,
 * replacing any earlier file. The camera must have a targetTexture.
 */
using UnityEngine;
using System.IO;

public class ReadPixelsExample : MonoBehaviour
{
    public Camera uiCam;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        {
            var image = RTImage(uiCam);
            var bytes = image.EncodeToPNG();
            Destroy(image);
            File.WriteAllBytes(Path.Combine(Application.temporaryCachePath, "result.png"), bytes);
        }
    }

    Texture2D RTImage(Camera camera)
    {
        // This is the aspect ratio. For example, 1080x1920 gives 0.5625, so a portrait screen gets
        // orthographicSize 0.5625, while square or landscape screens get 1.
        float d = Screen.width / (float)Screen.height;
        Debug.Log(d);
        if (d < 1)
        {
            camera.orthographicSize = d;
        }
        else
        {
            camera.orthographicSize = 1;
        }
        // ReadPixels reads from RenderTexture.active, so the camera's target is made active for
        // the copy and the previous one is restored afterwards.
        RenderTexture currentRT = RenderTexture.active;
        RenderTexture.active = camera.targetTexture;

        camera.Render();

        Texture2D image = new Texture2D(camera.targetTexture.width, camera.targetTexture.height);
        image.ReadPixels(new Rect(0, 0, camera.targetTexture.width, camera.targetTexture.height), 0, 0);
        image.Apply();
        RenderTexture.active = currentRT;
        return image;
    }
}
