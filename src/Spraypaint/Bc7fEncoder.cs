/*
 * Loads the native bc7f library once and uses it to compress a Color32 atlas in 4x4 pixel blocks,
 * 16 output bytes per block. Ensure runs the one-time setup under s_initLock and caches whether it
 * worked. Prewarm, Available and TryCompress all go through Ensure. TryCompress repacks the pixels
 * block by block, reads flags from config, and calls the native compressor under a separate lock
 * so calls never overlap.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SprayPaint
{
    internal static class Bc7fEncoder
    {
        private static readonly object s_initLock = new object();
        private static bool s_tried;
        private static bool s_available;
        private static readonly object s_compressLock = new object();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);

        [DllImport("bc7f.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ctt_bc7f_init();

        [DllImport("bc7f.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ctt_bc7f_compress_blocks(
            byte[] output, byte[] pixels, UIntPtr count, uint flags);

        internal static void Prewarm() { Ensure(); }
        internal static bool Available { get { return Ensure(); } }

        private static bool Ensure()
        {
            lock (s_initLock)
            {
                // Once a load has been tried, its result is cached, even a failure. A missing
                // library is therefore logged only once and never retried.
                if (s_tried)
                    return s_available;
                s_tried = true;
                try
                {
                    // Points the DLL search at the assembly's own folder before the first native
                    // call, so bc7f.dll can be found next to the plugin.
                    string dir = Path.GetDirectoryName(typeof(Bc7fEncoder).Assembly.Location);
                    if (!string.IsNullOrEmpty(dir))
                        SetDllDirectory(dir);
                    ctt_bc7f_init();
                    s_available = true;
                }
                catch (Exception e)
                {
                    SprayPaintPlugin.LogSource.LogWarning(
                        "[SprayPaint] bc7f unavailable: " + e.Message);
                    s_available = false;
                }
                return s_available;
            }
        }

        internal static bool TryCompress(
            UnityEngine.Color32[] atlas, int width, int height, out byte[] raw)
        {
            raw = null;
            if (!Ensure())
                return false;
            try
            {
                // Partial edge blocks are dropped. For example, a 10x6 atlas gives (10/4)*(6/4) =
                // 2*1 = 2 blocks, and columns 8–9 and row 4–5 are never read.
                int nBlocks = (width / 4) * (height / 4);
                byte[] pixels = new byte[nBlocks * 64];
                int p = 0;
                // Each 4x4 block becomes 64 contiguous RGBA bytes, row by row. The atlas is
                // indexed row-major as y*width+x.
                for (int by = 0; by + 4 <= height; by += 4)
                    for (int bx = 0; bx + 4 <= width; bx += 4)
                        for (int ry = 0; ry < 4; ry++)
                        {
                            int row = (by + ry) * width + bx;
                            for (int cx = 0; cx < 4; cx++)
                            {
                                var c = atlas[row + cx];
                                pixels[p++] = c.r;
                                pixels[p++] = c.g;
                                pixels[p++] = c.b;
                                pixels[p++] = c.a;
                            }
                        }

                byte[] output = new byte[nBlocks * 16];
                // Defaults to 255 when no config entry exists or reading it throws. A configured
                // value is clamped to 0..8191.
                uint flags = 255;
                try
                {
                    if (SprayPaintPlugin.CfgAtlasBC7Flags != null)
                        flags = (uint)UnityEngine.Mathf.Clamp(
                            SprayPaintPlugin.CfgAtlasBC7Flags.Value, 0, 8191);
                }
                catch { /* keep default flags */ }
                lock (s_compressLock)
                    ctt_bc7f_compress_blocks(
                        output, pixels, (UIntPtr)(ulong)nBlocks, flags);
                raw = output;
                return true;
            }
            catch (Exception e)
            {
                SprayPaintPlugin.LogSource.LogWarning(
                    "[SprayPaint] bc7f compress failed: " + e.Message);
                return false;
            }
        }
    }
}
