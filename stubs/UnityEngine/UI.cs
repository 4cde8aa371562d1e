// Stand-in for UnityEngine's RectTransform and Canvas (written from the plug-in's callers; not Unity's code).
namespace UnityEngine;

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// In this stub the anchored position is kept apart from localPosition, so setting it moves
    /// nothing; in Unity, changing the anchored position also changes the local position.
    /// </summary>
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    // Stretched anchors add the parent's span to sizeDelta; a root rect is sizeDelta alone.
    public Rect rect
    {
        get
        {
            Vector2 size = sizeDelta;
            if (parent is RectTransform p)
            {
                Rect pr = p.rect;
                size += new Vector2(pr.width * (anchorMax.x - anchorMin.x), pr.height * (anchorMax.y - anchorMin.y));
            }
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
        set
        {
            Vector2 d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
        set
        {
            Vector2 d = value - offsetMax;
            sizeDelta += d;
            anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
        }
    }
}

public class Canvas : Behaviour
{
    // The outermost Canvas among this one and its parents.
    public Canvas rootCanvas
    {
        get
        {
            Canvas root = this;
            for (Transform t = transform.parent; t; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c) root = c;
            }
            return root;
        }
    }
}
