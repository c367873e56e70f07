/*
 * Captures a hero for the statue and uploads it. CaptureAvatar frames the enabled sprites under a
 * root with a temporary orthographic camera that sees only that root's layer, renders a 256x384
 * image and finishes it in gold with StatueFinish. Begin uploads a PNG to the statue API on a
 * worker thread with InfinityWebClient, then reports the stored id or the failure through
 * StatueGenerator.OnResult on the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

internal sealed class InfinityStatueCapture : MonoBehaviour
{
    private const int Width = 256, Height = 384, CaptureLayer = 31;

    internal static Texture2D CaptureAvatar(GameObject root)
    {
        Bounds? framed = null;
        foreach (SpriteRenderer sr in root.GetComponentsInChildren<SpriteRenderer>())
        {
            if (!sr.enabled || sr.sprite == null) continue;
            if (framed == null) framed = sr.bounds;
            else { Bounds b = framed.Value; b.Encapsulate(sr.bounds); framed = b; }
        }
        if (framed == null) throw new InvalidOperationException("Nothing to capture");
        Bounds bounds = framed.Value;

        // The root's objects move to a layer of their own, so the camera draws nothing else.
        Dictionary<GameObject, int> layers = new Dictionary<GameObject, int>();
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) { layers[t.gameObject] = t.gameObject.layer; t.gameObject.layer = CaptureLayer; }
        GameObject holder = new GameObject("InfinityStatueCamera");
        RenderTexture target = new RenderTexture(Width, Height, 24);
        RenderTexture previous = RenderTexture.active;
        try
        {
            Camera camera = holder.AddComponent<Camera>();
            camera.enabled = false;
            camera.orthographic = true;
            camera.aspect = Width / (float)Height;
            // A 5% margin around the larger of the two fitted extents.
            camera.orthographicSize = Mathf.Max(bounds.size.y, bounds.size.x / camera.aspect) * .5f * 1.05f;
            camera.transform.position = new Vector3(bounds.center.x, bounds.center.y, bounds.center.z - 10f);
            camera.cullingMask = 1 << CaptureLayer;
            camera.backgroundColor = Color.clear;
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            Texture2D image = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            image.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
            Color32[] pixels = image.GetPixels32();
            StatueFinish.Apply(pixels, false);
            image.SetPixels32(pixels);
            image.Apply();
            return image;
        }
        finally
        {
            RenderTexture.active = previous;
            foreach (KeyValuePair<GameObject, int> item in layers) if (item.Key != null) item.Key.layer = item.Value;
            Destroy(holder);
            Destroy(target);
        }
    }

    internal static void Begin(string api, byte[] png)
    {
        GameObject go = new GameObject("InfinityStatueUpload");
        DontDestroyOnLoad(go);
        go.AddComponent<InfinityStatueCapture>().StartCoroutine(Upload(go, api.TrimEnd('/') + "/statue", png));
    }

    private static IEnumerator Upload(GameObject runner, string address, byte[] png)
    {
        Task<string> upload = Task.Run(() =>
        {
            using (InfinityWebClient client = new InfinityWebClient())
            {
                client.Headers["Content-Type"] = "image/png";
                return Encoding.UTF8.GetString(client.UploadData(address, "POST", png));
            }
        });
        while (!upload.IsCompleted) yield return null;
        Destroy(runner);
        int id = 0;
        if (upload.Status == TaskStatus.RanToCompletion && int.TryParse(upload.Result.Trim(), out id) && id > 0)
        {
            InfinityLoaderMod.SafeLog("[statue] uploaded as " + id);
            StatueGenerator.OnResult(true, "Your statue is ready.", id);
        }
        else
        {
            InfinityLoaderMod.SafeLog("[statue] upload failed " + (upload.Exception == null ? "bad id" : upload.Exception.GetBaseException().Message));
            StatueGenerator.OnResult(false, "Could not upload your statue.", 0);
        }
    }
}
