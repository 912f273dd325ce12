/*
 * Packs one spray's placement, color, size, image, image hash, shape and ids into a flat
 * little-endian byte payload and reads it back. ToBytes writes every field in a fixed order, and
 * TryFromBytes reads them in that same order. The reader treats everything after the first eleven
 * floats as optional and fills absent trailing fields with empty strings or zero, so new fields
 * can only be appended at the end of both methods.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace SprayPaint;

internal struct SprayData
{
    internal Vector3 Position;
    internal Vector3 Normal;
    internal Color   Color;
    internal float   Size;
    internal string  Image;
    internal string  ImageHash;
    internal int     Shape;
    internal int     ProtocolVersion;
    internal uint    UniqueId;

    internal byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(Position.x); bw.Write(Position.y); bw.Write(Position.z);
        bw.Write(Normal.x);   bw.Write(Normal.y);   bw.Write(Normal.z);
        bw.Write(Color.r);    bw.Write(Color.g);    bw.Write(Color.b); bw.Write(Color.a);
        bw.Write(Size);
        // Each string is written as a four-byte length followed by its UTF-8 bytes, and a null
        // string is written as length zero.
        byte[] imgBytes = Encoding.UTF8.GetBytes(Image ?? "");
        bw.Write(imgBytes.Length);
        bw.Write(imgBytes);
        byte[] hashBytes = Encoding.UTF8.GetBytes(ImageHash ?? "");
        bw.Write(hashBytes.Length);
        bw.Write(hashBytes);
        // Shape and ProtocolVersion are cut to one byte each, so values outside 0 to 255 do not
        // round-trip; 300, for example, comes back as 44.
        bw.Write((byte)Shape);
        bw.Write((byte)ProtocolVersion);
        bw.Write(UniqueId);
        return ms.ToArray();
    }

    internal static bool TryFromBytes(byte[] data, out SprayData result)
    {
        result = default;
        // 44 bytes is the fixed prefix: eleven four-byte floats for position (3), normal (3),
        // color (4) and size (1).
        if (data == null || data.Length < 44) return false;
        try
        {
            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);
            result.Position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            result.Normal   = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            result.Color    = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            result.Size     = br.ReadSingle();

            result.Image = "";
            result.ImageHash = "";
            if (ms.Position < ms.Length)
            {
                int len = br.ReadInt32();
                // A length of zero or less, or past the end of the data, leaves the field empty.
                if (len > 0 && ms.Position + len <= ms.Length)
                    result.Image = Encoding.UTF8.GetString(br.ReadBytes(len));
            }
            if (ms.Position < ms.Length)
            {
                int hashLen = br.ReadInt32();
                // A hash longer than 128 bytes is not read, and ImageHash stays empty.
                if (hashLen > 0 && hashLen <= 128 && ms.Position + hashLen <= ms.Length)
                    result.ImageHash = Encoding.UTF8.GetString(br.ReadBytes(hashLen));
            }
            if (ms.Position < ms.Length)
                result.Shape = br.ReadByte();
            if (ms.Position < ms.Length)
                result.ProtocolVersion = br.ReadByte();
            // UniqueId needs four full bytes; with fewer left it stays zero.
            if (ms.Position + 4 <= ms.Length)
                result.UniqueId = br.ReadUInt32();
            return true;
        }
        catch { return false; }
    }
}
