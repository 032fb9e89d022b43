using UnityEngine;

namespace BoneMenuOrganizer;

/// <summary>
/// White nine-slice sprites drawn in code and tinted by each Image: a gently rounded fill, and a thin
/// frame with rounded or square corners. Made on first use, destroyed by Dispose.
/// </summary>
internal sealed class BoxSprites : IDisposable
{
    private const int Size = 32;
    private const float Radius = 9f;
    private const float Line = 2f;
    private Sprite _fill, _roundFrame, _squareFrame;

    internal Sprite Fill => _fill ??= Draw(Radius, filled: true);

    internal Sprite Frame(bool rounded) => rounded ? _roundFrame ??= Draw(Radius, filled: false) : _squareFrame ??= Draw(0, filled: false);

    /// <summary>
    /// Coverage of each pixel by a box of the given corner radius, or by its outline of width Line;
    /// edges are softened over one pixel.
    /// </summary>
    private static Sprite Draw(float radius, bool filled)
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float inside = Coverage(x + .5f, y + .5f, radius);
                float alpha = filled ? inside : inside * (1 - Coverage(x + .5f, y + .5f, Math.Max(0, radius - Line), Line));
                texture.SetPixel(x, y, new Color(1, 1, 1, alpha));
            }
        texture.Apply();
        float border = Math.Max(radius, Line) + 1;
        return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect,
            new Vector4(border, border, border, border));
    }

    /// <summary>1 inside the box inset by inset pixels, 0 outside, a ramp across its edge.</summary>
    private static float Coverage(float x, float y, float radius, float inset = 0)
    {
        float half = Size / 2f - inset;
        float dx = Math.Max(Math.Abs(x - Size / 2f) - (half - radius), 0);
        float dy = Math.Max(Math.Abs(y - Size / 2f) - (half - radius), 0);
        float outside = radius > 0 ? MathF.Sqrt(dx * dx + dy * dy) - radius
            : Math.Max(Math.Abs(x - Size / 2f), Math.Abs(y - Size / 2f)) - half;
        return Math.Clamp(.5f - outside, 0, 1);
    }

    public void Dispose()
    {
        foreach (var sprite in new[] { _fill, _roundFrame, _squareFrame })
            if (sprite is not null) { UnityEngine.Object.Destroy(sprite.texture); UnityEngine.Object.Destroy(sprite); }
        _fill = _roundFrame = _squareFrame = null;
    }
}
