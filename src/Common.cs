/*
 * Builds a centred UI Image under a given parent, and turns resources embedded in the executing
 * assembly into Unity sprites, textures and audio clips. Each loader reads the whole manifest
 * resource stream into a byte array and decodes it, image bytes through ImageConversion.LoadImage
 * and WAV bytes through WavUtility.ToAudioClip. Whenever a resource is missing, undecodable or
 * throws, the loader logs through MelonLogger and returns null instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

internal class Common
{
    /// <summary>
    /// Returns null without creating anything when parent is null. Otherwise the new object is
    /// placed as the parent's last child, so it draws on top of its siblings. It is anchored and
    /// pivoted at the parent's centre, so offset is measured from that centre, and it is scaled
    /// uniformly on all three axes by scale.
    /// </summary>
    public static GameObject CreateUIImage(Transform parent, Sprite sprite, string name, float scale, Vector2 offset)
    {
        if (parent == null)
        {
            MelonLoader.MelonLogger.Error("Parent transform is null. Cannot create UI element.");
            return null;
        }

        var uiElement = new GameObject(name);
        var rectTransform = uiElement.AddComponent<RectTransform>();
        uiElement.AddComponent<CanvasRenderer>();
        var imageComponent = uiElement.AddComponent<Image>();
        // With a null sprite the Image component is still added and draws as a plain rectangle in
        // its colour.
        if (sprite != null)
        {
            imageComponent.sprite = sprite;
        }

        // Passing false keeps the local scale and anchored position set below, relative to the
        // parent, instead of adjusting them to preserve a world placement.
        uiElement.transform.SetParent(parent, false);
        uiElement.transform.SetAsLastSibling();
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.localScale = new Vector3(scale, scale, scale);
        rectTransform.anchoredPosition = offset;

        MelonLoader.MelonLogger.Msg("UI element injected: " + uiElement.name);
        return uiElement;
    }

    /// <summary>
    /// resourceName is the full manifest name, for example "Spraypaint.eraser.png" as SprayApp uses
    /// it. The returned sprite covers the whole decoded texture, with its pivot at the centre.
    /// </summary>
    public static Sprite LoadEmbeddedSprite(string resourceName)
    {
        try
        {
            // Open the stream containing the resource.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    MelonLoader.MelonLogger.Error("Embedded resource not found: " + resourceName);
                    return null;
                }
                byte[] imageData = new byte[stream.Length];
                stream.Read(imageData, 0, imageData.Length);

                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image's dimensions.
                Texture2D texture = new Texture2D(2, 2);
                bool isLoaded = ImageConversion.LoadImage(texture, imageData);
                if (!isLoaded)
                {
                    MelonLoader.MelonLogger.Error("Failed to load image data from embedded resource: " + resourceName);
                    return null;
                }

                // Create a sprite from the texture
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Error("Exception loading embedded sprite: " + ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Decodes the same way as LoadEmbeddedSprite but returns the bare texture, so the caller
    /// chooses the sprite rect and pivot.
    /// </summary>
    public static Texture2D LoadTexture(string resourceName)
    {
        try
        {
            // Open the stream containing the resource.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    MelonLoader.MelonLogger.Error("Resource not found: " + resourceName);
                    return null;
                }
                byte[] imageData = new byte[stream.Length];
                stream.Read(imageData, 0, imageData.Length);

                Texture2D texture = new Texture2D(2, 2);
                bool isLoaded = ImageConversion.LoadImage(texture, imageData);
                if (isLoaded)
                {
                    return texture;
                }
                else
                {
                    MelonLoader.MelonLogger.Error("Failed to load image data from resource: " + resourceName);
                    return null;
                }
            }
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Error("Exception loading embedded texture: " + ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// clipName becomes the AudioClip's name. When WavUtility returns null, that is logged here and
    /// the null is still returned, so callers get null on every failure path.
    /// </summary>
    public static AudioClip LoadAudioClip(string resourceName, string clipName)
    {
        try
        {
            // Open the stream containing the WAV file.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    MelonLoader.MelonLogger.Error("Resource not found: " + resourceName);
                    return null;
                }

                // Read the entire stream into a byte array.
                byte[] wavData = new byte[stream.Length];
                stream.Read(wavData, 0, wavData.Length);

                // Pass the byte array to your WavUtility.
                AudioClip clip = WavUtility.ToAudioClip(wavData, clipName);
                if (clip != null)
                {
                    MelonLoader.MelonLogger.Msg("AudioClip loaded successfully from resource: " + resourceName);
                }
                else
                {
                    MelonLoader.MelonLogger.Error("WavUtility failed to decode the WAV file.");
                }
                return clip;
            }
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Error("Exception loading embedded audio: " + ex.ToString());
            return null;
        }
    }
}
