// Stand-in for UnityEngine (UI module): Canvas. Nothing is rendered; a canvas only makes its
// GameObject's RectTransform the whole screen and is what HostLoop.DescribeScreen reads.
namespace UnityEngine;

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace,
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public int sortingOrder { get; set; }
    public float scaleFactor { get; set; } = 1f;
}
