// Stand-in for UnityEngine.UI (uGUI): Graphic, Image and CanvasScaler as plain property holders.
// Nothing is drawn, and the scaler does not scale: Canvas.scaleFactor stays what it is set to.
namespace UnityEngine.UI;

public abstract class Graphic : Behaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
}

public class Image : Graphic
{
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
}

public class CanvasScaler : Behaviour
{
    public enum ScaleMode
    {
        ConstantPixelSize,
        ScaleWithScreenSize,
        ConstantPhysicalSize,
    }

    public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    public float matchWidthOrHeight { get; set; }
}
