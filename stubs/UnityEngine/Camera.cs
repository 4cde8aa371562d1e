// Stand-in for UnityEngine's Camera (written from the plug-in's callers; not Unity's code). Projection is real; nothing is rendered.
namespace UnityEngine;

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public int cullingMask { get; set; } = -1;
    public RenderTexture targetTexture { get; set; }

    public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
    public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

    // The first enabled camera tagged MainCamera.
    public static Camera main
    {
        get
        {
            foreach (var c in FindObjectsOfType<Camera>())
                if (c && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
            return null;
        }
    }

    // x and y run 0..1 across the view, z is the distance in front of the camera.
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
        if (Mathf.Approximately(h, 0f)) return new Vector3(0.5f, 0.5f, p.z);
        return new Vector3(0.5f + 0.5f * p.x / (h * aspect), 0.5f + 0.5f * p.y / h, p.z);
    }

    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 v = WorldToViewportPoint(position);
        return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
    }
}
