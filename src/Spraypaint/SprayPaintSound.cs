/*
 * Synthesizes three short mono clips in code, a spray hiss plus rising and falling toggle chirps,
 * and plays them through one persistent non-spatial AudioSource. Init builds the source and clips
 * once and is called lazily by both play methods, so callers need no setup step first. Each play
 * method checks its own config switch first and does nothing when that switch is unset or off, and
 * every exception is swallowed.
 */
using System;
using UnityEngine;

namespace SprayPaint;

internal static class SprayPaintSound
{
    private static AudioSource? s_source;
    private static AudioClip? s_clip;
    private static AudioClip? s_toggleOnClip;
    private static AudioClip? s_toggleOffClip;

    internal static void Init()
    {
        // A non-null source marks Init as done, so later calls return here even if building a clip
        // threw.
        if (s_source != null) return;
        try
        {
            GameObject go = new("SprayPaintSound");
            // The object is kept across scene loads, so the source outlives the scene that first
            // plays a sound.
            GameObject.DontDestroyOnLoad(go);
            s_source = go.AddComponent<AudioSource>();
            s_source.playOnAwake = false;
            s_source.spatialBlend = 0f;
            s_source.volume = 0.5f;

            const int rate = 44100;
            const float durationSec = 0.14f;
            int n = (int)(rate * durationSec);
            float[] samples = new float[n];
            // The fixed seed makes the noise identical on every run.
            var rng = new System.Random(1337);
            float last = 0f;
            for (int i = 0; i < n; i++)
            {
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass: each sample keeps 65% of the previous output and adds 35%
                // fresh noise, which softens the hiss.
                last = last * 0.65f + white * 0.35f;
                // Linear fade from 1 at the first sample toward 0 at the last; 0.14 s at 44,100 Hz
                // gives 6,174 samples.
                float env = 1f - (i / (float)n);
                samples[i] = last * env * 0.35f;
            }
            s_clip = AudioClip.Create("SprayPaintSpray", n, 1, rate, false);
            s_clip.SetData(samples, 0);

            s_toggleOnClip = MakeToggleClip("SprayPaintOn", rate, true);
            s_toggleOffClip = MakeToggleClip("SprayPaintOff", rate, false);
        }
        catch { }
    }

    private static AudioClip? MakeToggleClip(string name, int rate, bool on)
    {
        try
        {
            int n = (int)(rate * 0.12f);
            float[] samples = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // The on chirp sweeps upward from 660 to 1320 Hz, and the off chirp sweeps
                // downward from 520 to 260 Hz across the clip.
                float freq = on ? Mathf.Lerp(660f, 1320f, i / (float)n)
                                : Mathf.Lerp(520f, 260f, i / (float)n);
                // Half-sine envelope rises from zero to 1 at the midpoint and falls back, so the
                // clip starts and ends silent.
                float env = Mathf.Sin(Mathf.PI * i / n);
                samples[i] = Mathf.Sin(2f * Mathf.PI * freq * t) * env * 0.25f;
            }
            var clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
        catch { return null; }
    }

    internal static void PlayToggle(bool enabled)
    {
        try
        {
            // Toggle chirps follow the multiplayer sound setting, not the spray sound setting.
            if (SprayPaintPlugin.CfgMultiplayerSound == null || !SprayPaintPlugin.CfgMultiplayerSound.Value) return;
            Init();
            var c = enabled ? s_toggleOnClip : s_toggleOffClip;
            if (s_source != null && c != null) s_source.PlayOneShot(c, 0.5f);
        }
        catch { }
    }

    internal static void Play()
    {
        try
        {
            if (SprayPaintPlugin.CfgSpraySound == null || !SprayPaintPlugin.CfgSpraySound.Value) return;
            Init();
            if (s_source != null && s_clip != null)
                s_source.PlayOneShot(s_clip, 0.55f);
        }
        catch { }
    }
}
