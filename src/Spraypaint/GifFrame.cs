/*
 * Holds one decoded frame: its texture, delay, hash, raw RGBA, size, and UV rect, which defaults
 * to the whole texture.
 */
using StbImageSharp;
using UnityEngine;
using UnityEngine.Rendering;

namespace SprayPaint
{
    internal sealed class GifFrame
    {
        internal Texture2D Texture;
        internal float Delay;
        internal ulong Hash;
        internal byte[] Rgba;
        internal int Width;
        internal int Height;
        internal Rect Uv = new Rect(0, 0, 1, 1);
    }
}
