// Stand-in for UnityEngine (core): textures and sprites. They only carry their sizes; there are
// no pixels.
namespace UnityEngine;

public class Texture : Object
{
    protected Texture()
    {
    }

    public int width { get; set; }
    public int height { get; set; }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height)
    {
        this.width = width;
        this.height = height;
    }
}

public class Sprite : Object
{
    private Sprite()
    {
    }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }

    // The pivot is accepted and not kept; nothing here draws.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
        new Sprite { texture = texture, rect = rect };
}
