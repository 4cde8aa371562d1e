// Stand-in for UnityEngine.UI's RawImage (written from the plug-in's callers; not Unity's code). Nothing is drawn.
namespace UnityEngine.UI;

public class RawImage : MonoBehaviour
{
    public Texture texture { get; set; }
    public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}
