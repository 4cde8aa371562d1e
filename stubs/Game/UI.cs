// Stand-in for the game's UI pieces: SemiUI, TumbleWingsUI, SemiWorldText, RenderTextureMain, SemiIconMaker and
// SemiLaser (written from the plug-in's callers; not the game's code). Nothing is drawn: each keeps what it shows.
using UnityEngine;
using UnityEngine.UI;

public class SemiUI : MonoBehaviour
{
    public bool animateTheEntireObject;
    public Vector2 showPosition, hidePosition;
    public RectTransform textRectTransform;
    public bool shown;
    public float springScaleAmount, springScaleTimer, springShakeYAmount, springShakeYTimer;

    public void Show() => shown = true;

    public void Hide() => shown = false;

    public void SemiUISpringScale(float amount, float frequency, float time)
    {
        springScaleAmount = amount;
        springScaleTimer = time;
    }

    public void SemiUISpringShakeY(float amount, float frequency, float time)
    {
        springShakeYAmount = amount;
        springShakeYTimer = time;
    }

    public virtual void Update()
    {
        if (springScaleTimer > 0f) springScaleTimer -= Time.deltaTime;
        if (springShakeYTimer > 0f) springShakeYTimer -= Time.deltaTime;
    }

    public virtual void OnDestroy()
    {
    }
}

public class TumbleWingsUI : SemiUI
{
    public static TumbleWingsUI instance;

    public RawImage imageBar;
    public RectTransform rectTransformLeftWing, rectTransformRightWing;

    private void Awake() => instance = this;
}

// A world-space speech bubble; text is the last line shown.
public class SemiWorldText : MonoBehaviour
{
    public enum RowGrowth { Up, Down }

    public class TextVisual : MonoBehaviour
    {
        public Vector3 offsetPosition;
    }

    public RowGrowth rowGrowth;
    public float widthMultiplier = 1f;
    public TextVisual textVisual;
    public string text;
    public float showTimer;

    public void ShowText(string text, float seconds)
    {
        this.text = text;
        showTimer = seconds;
    }

    private void Update()
    {
        if (showTimer > 0f) showTimer -= Time.deltaTime;
    }
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    public RenderTexture renderTexture;
    public RawImage overlayRawImage;

    private void Awake() => instance = this;
}

public class SemiIconMaker : MonoBehaviour
{
    public Camera iconCamera;
    public RenderTexture renderTexture;
}

public class SemiLaser : MonoBehaviour
{
    public float beamThickness = 1f;
    public Sound soundLaserLoop;
}
