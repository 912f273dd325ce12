/*
 * Decodes an uncompressed 8- or 16-bit WAV file held in memory into a Unity AudioClip. It checks
 * the RIFF/WAVE header and the "fmt " chunk, then skips any other chunks until it reaches "data".
 * Each sample becomes a float in -1..1, and the interleaved samples go to AudioClip.Create and
 * SetData. Any failure is logged and yields null.
 */
using System;
using System.IO;
using UnityEngine;                // For AudioClip and SetData

public static class WavUtility
{
    public static AudioClip ToAudioClip(byte[] wavFile, string clipName)
    {
        try
        {
            using (MemoryStream memStream = new MemoryStream(wavFile))
            using (BinaryReader reader = new BinaryReader(memStream))
            {
                // Check RIFF header.
                string chunkID = new string(reader.ReadChars(4));
                if (chunkID != "RIFF")
                {
                    MelonLoader.MelonLogger.Error("WavUtility: Invalid file format, missing RIFF header.");
                    return null;
                }

                reader.ReadInt32(); // file size (unused)
                string format = new string(reader.ReadChars(4));
                if (format != "WAVE")
                {
                    MelonLoader.MelonLogger.Error("WavUtility: Invalid file format, missing WAVE header.");
                    return null;
                }

                // Find the "fmt " subchunk.
                string subchunk1ID = new string(reader.ReadChars(4));
                // The "fmt " chunk must directly follow the WAVE header; chunks are skipped only
                // between fmt and data.
                if (subchunk1ID != "fmt ")
                {
                    MelonLoader.MelonLogger.Error("WavUtility: Invalid file format, missing fmt header.");
                    return null;
                }

                int fmtSize = reader.ReadInt32();
                ushort audioFormat = reader.ReadUInt16();  // Expecting 1 (PCM)
                ushort numChannels = reader.ReadUInt16();
                int sampleRate = reader.ReadInt32();
                reader.ReadInt32();  // byte rate (unused)
                reader.ReadUInt16(); // block align (unused)
                ushort bitsPerSample = reader.ReadUInt16();

                // fmtSize counts the bytes after its own size field, and the basic layout just
                // read is 16 bytes. Anything beyond that is skipped; a size of 18 skips 2 bytes.
                if (fmtSize > 16)
                {
                    // Skip any extra fmt data.
                    reader.ReadBytes(fmtSize - 16);
                }

                // Find the "data" subchunk.
                string subchunk2ID = new string(reader.ReadChars(4));
                // Each skipped chunk is a 4-byte ID, a 4-byte size and that many bytes. Reaching
                // the end of the buffer before "data" fails.
                while (subchunk2ID != "data")
                {
                    int subchunk2Size = reader.ReadInt32();
                    reader.ReadBytes(subchunk2Size);
                    if (reader.BaseStream.Position >= reader.BaseStream.Length)
                    {
                        MelonLoader.MelonLogger.Error("WavUtility: Could not find data chunk.");
                        return null;
                    }
                    subchunk2ID = new string(reader.ReadChars(4));
                }

                // Now read the data chunk.
                int dataSize = reader.ReadInt32();
                // Samples of all channels, interleaved: a 44100-byte 16-bit data chunk gives
                // 44100 * 8 / 16 = 22050 samples, 11025 per channel in stereo.
                int sampleCount = (dataSize * 8) / bitsPerSample;
                float[] audioData = new float[sampleCount];

                // Convert PCM data to floats.
                if (bitsPerSample == 16)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        short sample = reader.ReadInt16();
                        // 16-bit samples are signed: -32768 maps to -1, and 32767 to just under 1.
                        audioData[i] = sample / 32768.0f;
                    }
                }
                else if (bitsPerSample == 8)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        byte sample = reader.ReadByte();
                        // 8-bit samples are unsigned with 128 as silence: 0 gives -1, 128 gives 0,
                        // and 255 gives about 0.99.
                        audioData[i] = (sample - 128) / 128.0f;
                    }
                }
                else
                {
                    MelonLoader.MelonLogger.Error("WavUtility: Only 8 or 16-bit WAVs are supported. Bits per sample: " + bitsPerSample);
                    return null;
                }

                // Create an AudioClip.
                AudioClip audioClip = AudioClip.Create(clipName, sampleCount / numChannels, numChannels, sampleRate, false);
                audioClip.SetData(audioData, 0);
                return audioClip;
            }
        }
        catch (System.Exception ex)
        {
            MelonLoader.MelonLogger.Error("WavUtility: Exception while reading WAV file: " + ex.ToString());
            return null;
        }
    }
}
