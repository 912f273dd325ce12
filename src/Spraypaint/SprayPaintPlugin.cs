/*
 * Boots the spray-paint plugin. Load binds the BepInEx settings, injects three behaviour types
 * into Il2Cpp and creates a hidden, persistent runner object that carries the spray and menu
 * behaviours. It then prepares the Sprays and Received folders, starts folder watchers and queues
 * GIF atlas bakes. The static members are shared state for the rest of the plugin: config entries,
 * folder paths, a queue of new image names filled from watcher threads and drained through
 * TryTakeWatchedImage, a hidden-player ID set mirrored in a config string, and a cached hash of
 * the selected image. Incoming network events are only checked and queued here.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SprayPaint
{
    /// <summary>
    /// The GUID "SprayPaint" identifies the plugin to BepInEx. The version in this attribute and
    /// the version in the load log inside Load are separate literals.
    /// </summary>
    [BepInPlugin("SprayPaint", "Spray Paint", "0.1.8")]
    public class SprayPaintPlugin : BasePlugin
    {
        /// <summary>
        /// Assigned first in Load. Every later step in this class logs through it, so it is null
        /// until Load has run.
        /// </summary>
        internal static ManualLogSource LogSource;
        internal static bool MenuOpen = false;
        internal const string ModTag = "[SprayPaint]";
        /// <summary>
        /// Both event names are used as GTFO.API network event keys. A peer only delivers a payload
        /// to the handler registered under the same name, so the strings must match on every
        /// client.
        /// </summary>
        internal const string NetworkEvent = "SprayPaint.Place";
        internal const string RemoveImageEvent = "SprayPaint.RemoveImage";

        /// <summary>
        /// Read by OnNetworkSpray, which drops incoming sprays while it is false. It gates
        /// receiving as well as local painting.
        /// </summary>
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<string> CfgKey;
        internal static ConfigEntry<string> CfgColor;
        internal static ConfigEntry<float> CfgSize;
        internal static ConfigEntry<float> CfgDistance;
        internal static ConfigEntry<int> CfgMaxDecals;
        internal static ConfigEntry<bool> CfgNetwork;
        internal static ConfigEntry<bool> CfgMultiplayerEnabled;
        internal static ConfigEntry<float> CfgInterval;
        internal static ConfigEntry<float> CfgOffset;
        internal static ConfigEntry<bool> CfgOrientToView;
        internal static ConfigEntry<bool> CfgCompressTransfer;
        internal static ConfigEntry<int> CfgTransferMaxTextureSize;
        internal static ConfigEntry<int> CfgTransferJpegQuality;
        internal static ConfigEntry<bool> CfgRemoteThrottle;
        internal static ConfigEntry<bool> CfgCompressGifTransfer;
        internal static ConfigEntry<bool> CfgPreloadDuringLoad;
        internal static ConfigEntry<bool> CfgShowReceivedInMainGallery;
        internal static ConfigEntry<int> CfgPreloadAllLobbyCount;
        internal static ConfigEntry<bool> CfgTransferPngAsJpeg;
        internal static ConfigEntry<int> CfgIncomingChunksPerFrame;
        internal static ConfigEntry<int> CfgRemoteSpawnPerFrame;
        internal static ConfigEntry<int> CfgRemotePlaceholderPerFrame;
        internal static ConfigEntry<int> CfgRemoteRespawnPerFrame;
        internal static ConfigEntry<bool> CfgPrewarmDownloaded;
        internal static ConfigEntry<bool> CfgWatchFolderPrewarm;
        internal static ConfigEntry<bool> CfgWarmGifAtlasesOnLoad;
        internal static ConfigEntry<bool> CfgGifAutoFrameCount;
        internal static ConfigEntry<bool> CfgAtlasAutoBake;
        internal static ConfigEntry<int> CfgAtlasMaxSize;
        internal static ConfigEntry<bool> CfgAtlasUseBC7;
        internal static ConfigEntry<int> CfgAtlasBC7Flags;
        internal static ConfigEntry<bool> CfgStaticUseBC7;
        internal static ConfigEntry<int> CfgStaticBC7MaxSize;
        internal static ConfigEntry<bool> CfgAllowTriggers;
        internal static ConfigEntry<bool> CfgIgnoreInvisibleColliders;
        internal static ConfigEntry<bool> CfgRemoveMovingSurface;
        internal static ConfigEntry<int> CfgShape;
        internal static ConfigEntry<string> CfgExtraColors;
        internal static ConfigEntry<string> CfgFavoriteColors;
        internal static ConfigEntry<string> CfgRecentColors;
        internal static ConfigEntry<string> CfgFullPreset1;
        internal static ConfigEntry<string> CfgFullPreset2;
        internal static ConfigEntry<string> CfgFullPreset3;
        internal static ConfigEntry<string> CfgPurePreset1;
        internal static ConfigEntry<string> CfgPurePreset2;
        internal static ConfigEntry<string> CfgPurePreset3;
        internal static ConfigEntry<string> CfgFullPreset4;
        internal static ConfigEntry<string> CfgFullPreset5;
        internal static ConfigEntry<string> CfgFullPreset6;
        internal static ConfigEntry<string> CfgPurePreset4;
        internal static ConfigEntry<string> CfgPurePreset5;
        internal static ConfigEntry<string> CfgPurePreset6;
        internal static ConfigEntry<bool> CfgCullFarDecals;
        internal static ConfigEntry<int> CfgPreviewCacheLimit;
        internal static ConfigEntry<int> CfgMaterialCacheLimit;
        internal static ConfigEntry<int> CfgTextureCacheLimit;
        internal static ConfigEntry<bool> CfgDoubleSided;
        internal static ConfigEntry<bool> CfgGroundSingleSided;
        internal static ConfigEntry<float> CfgPlayerSprayCooldown;
        internal static ConfigEntry<bool> CfgSpraySound;
        internal static ConfigEntry<bool> CfgMultiplayerSound;
        internal static ConfigEntry<int> CfgMaxReceiveImageDimension;
        internal static ConfigEntry<float> CfgRemoteSpraySize;
        internal static ConfigEntry<bool> CfgHostAllowTransfer;
        internal static ConfigEntry<bool> CfgDistanceScale;
        internal static ConfigEntry<float> CfgDistanceScaleStart;
        internal static ConfigEntry<float> CfgDistanceScaleEnd;
        internal static ConfigEntry<float> CfgDistanceScaleMin;
        internal static ConfigEntry<float> CfgCullDistance;
        internal static ConfigEntry<bool> CfgDebugLog;
        internal static ConfigEntry<string> CfgImageFile;
        internal static ConfigEntry<bool> CfgPureColorMode;
        internal static ConfigEntry<bool> CfgAllowTerminal;
        internal static ConfigEntry<bool> CfgRandomRotation;
        internal static ConfigEntry<float> CfgImageBrightness;
        internal static ConfigEntry<float> CfgImageGamma;
        internal static ConfigEntry<float> CfgOpacity;
        internal static ConfigEntry<float> CfgStaticBrightness;
        internal static ConfigEntry<float> CfgStaticGamma;
        internal static ConfigEntry<float> CfgStaticOpacity;
        internal static ConfigEntry<float> CfgGifBrightness;
        internal static ConfigEntry<float> CfgGifGamma;
        internal static ConfigEntry<float> CfgGifOpacity;
        internal static ConfigEntry<float> CfgPureBrightness;
        internal static ConfigEntry<float> CfgPureGamma;
        internal static ConfigEntry<float> CfgPureOpacity;
        internal static ConfigEntry<float> CfgLifetime;
        internal static ConfigEntry<bool> CfgKeepAspect;
        internal static ConfigEntry<bool> CfgAutoDownload;
        internal static ConfigEntry<int> CfgMaxDownloadMB;
        internal static ConfigEntry<bool> CfgDownloadOnlySprayed;
        internal static ConfigEntry<float> CfgDownloadWaitSeconds;
        internal static ConfigEntry<bool> CfgShowMissingPlaceholder;
        internal static ConfigEntry<bool> CfgFlipStaticImages;
        internal static ConfigEntry<bool> CfgServeFiles;
        internal static ConfigEntry<bool> CfgEnableMenu;
        internal static ConfigEntry<string> CfgMenuKey;
        internal static ConfigEntry<float> CfgMenuOpacity;
        internal static ConfigEntry<string> CfgClearKey;
        internal static ConfigEntry<string> CfgClearLocalKey;
        internal static ConfigEntry<string> CfgClearRemoteKey;
        internal static ConfigEntry<string> CfgMultiplayerKey;
        internal static ConfigEntry<string> CfgUndoKey;
        internal static ConfigEntry<string> CfgRequestKey;
        internal static ConfigEntry<float> CfgMenuX;
        internal static ConfigEntry<float> CfgMenuY;
        internal static ConfigEntry<bool> CfgAvoidOverlap;
        internal static ConfigEntry<int> CfgMaxTextureSize;
        internal static ConfigEntry<int> CfgGifMemoryCacheMB;
        internal static ConfigEntry<int> CfgGifMemoryCacheCount;
        internal static ConfigEntry<bool> CfgGifPauseOffscreen;
        internal static ConfigEntry<int> CfgGifMaxFrames;
        internal static ConfigEntry<bool> CfgGifFullDuration;
        internal static ConfigEntry<int> CfgGifMinFrameDelayMs;
        internal static ConfigEntry<int> CfgTransferCacheMaxMB;
        internal static ConfigEntry<int> CfgTransferKBPerSecond;
        internal static ConfigEntry<bool> CfgSteamP2P;
        internal static ConfigEntry<int> CfgRemoteMaxPerPlayer;
        internal static ConfigEntry<float> CfgRemoteLifetime;
        internal static ConfigEntry<int> CfgSenderMaxUniqueImages;
        internal static ConfigEntry<int> CfgAtlasMode;
        internal static ConfigEntry<int> CfgUploadLimitKB;
        internal static ConfigEntry<float> CfgRemoteSizeMeters;
        internal static ConfigEntry<int> CfgMaxVisibleRemoteGifs;
        internal static ConfigEntry<bool> CfgPerPlayerUpload;
        internal static ConfigEntry<string> CfgHiddenRemotePlayers;
        internal static ConfigEntry<bool> CfgStaticTextureCache;
        internal static ConfigEntry<int> CfgStaticTextureCacheMaxMB;
        internal static ConfigEntry<int> CfgGifMaxTextureSize;
        internal static ConfigEntry<int> CfgGifFrameSkip;
        internal static ConfigEntry<float> CfgOverlapDistance;
        internal static ConfigEntry<float> CfgOverlapSizeRatio;
        internal static ConfigEntry<float> CfgOverlapNormalDot;
        internal static ConfigEntry<float> CfgOverlapEdgeRatio;
        internal static ConfigEntry<float> CfgMinSize;
        internal static ConfigEntry<float> CfgMaxSize;
        internal static ConfigEntry<float> CfgSizeStep;
        internal static ConfigEntry<string> CfgLanguage;
        internal static ConfigEntry<string> CfgBrowserRoot;
        /// <summary>
        /// Kept so that static code such as SaveConfig can write settings back without access to
        /// the plugin instance.
        /// </summary>
        internal static ConfigFile ConfigFile;
        /// <summary>
        /// The two watchers are held in static fields so they stay referenced and keep raising
        /// events for the life of the process.
        /// </summary>
        private static FileSystemWatcher s_sprayWatcher;
        private static FileSystemWatcher s_receivedWatcher;
        /// <summary>
        /// Set by TryRegisterNetwork once both spray events are registered. Later calls then return
        /// at once instead of touching NetworkAPI again.
        /// </summary>
        internal static bool NetworkRegistered = false;
        /// <summary>
        /// Filled by InitializeDataFolders. While it is empty, SprayFolder computes the same path
        /// on the fly.
        /// </summary>
        private static string s_sprayFolder;

        /// <summary>
        /// Bindings come first so every ConfigEntry field used below is non-null. The fields from
        /// CfgNetwork onward in the declaration list are mostly bound here too, but some declared
        /// entries are never bound in Load.
        /// </summary>
        public override void Load()
        {
            LogSource = Log;
            ConfigFile = Config;
            // Each Bind call returns the stored value if the key is already in the config file,
            // and otherwise writes the default shown. Changing a default here therefore only
            // affects fresh configs.
            CfgEnabled = Config.Bind("General", "Enabled", true, "Enable spray paint.");
            CfgKey = Config.Bind("General", "Key", "H", "Hold this key to spray.");
            CfgColor = Config.Bind("Paint", "Color", "#FF8A00", "HTML color, e.g. #FF8A00.");
            CfgSize = Config.Bind("Paint", "Size", 1.53f, "Paint quad size in meters.");
            CfgDistance = Config.Bind("Paint", "Distance", 4f, "Maximum spray distance in meters.");
            CfgMaxDecals = Config.Bind("Paint", "MaxDecals", 50, "Maximum paint marks kept locally.");
            CfgInterval = Config.Bind("Paint", "Interval", 0.3f, "Seconds between marks while holding the key.");
            CfgOffset = Config.Bind("Paint", "Offset", 0.02f, "Offset from the hit surface to avoid z-fighting.");
            CfgOrientToView = Config.Bind("Paint", "OrientToView", true, "Orient the image to the player's view on floors/ceilings.");
            CfgPreloadDuringLoad = Config.Bind("Paint", "PreloadDuringLoading", true, "Preload local images during level generation/elevator loading.");
            CfgShowReceivedInMainGallery = Config.Bind("Paint", "ShowReceivedInMainGallery", false, "Also show received images in the main gallery list; false keeps them only under Received.");
            CfgPreloadAllLobbyCount = Config.Bind("Paint", "PreloadAllLobbyCount", 0, "Max images to preload in lobby; 0 = all.");
            CfgWatchFolderPrewarm = Config.Bind("Paint", "WatchFolderPrewarm", true, "Watch Sprays/Received and preload newly added images while the game is running.");
            CfgWarmGifAtlasesOnLoad = Config.Bind("Paint", "WarmGifAtlasesOnLoad", true, "Pre-bake all GIF BC7 atlases while the game loads.");
            CfgGifAutoFrameCount = Config.Bind("Paint", "GifAutoFrameCount", true, "Pick GIF frame count from duration: short GIFs ~30 frames, long GIFs up to 100.");
            CfgAtlasAutoBake = Config.Bind("Paint", "AtlasAutoBake", true, "Automatically bake a BC7F atlas when a new GIF is added.");
            CfgAtlasMaxSize = Config.Bind("Paint", "AtlasMaxSize", 512, "Max frame dimension for baked GIF atlases.");
            CfgAtlasUseBC7 = Config.Bind("Paint", "AtlasUseBC7", true, "Bake GIF atlases as BC7F (requires bc7f.dll).");
            // The flag values are passed through as typed, so the listed numbers are only
            // meaningful to the BC7F encoder that reads them.
            CfgAtlasBC7Flags = Config.Bind("Paint", "AtlasBC7Flags", 255, "BC7F encoder flags: 128 fastest, 255 default, 1023 partially analytical, 3967 non analytical.");
            CfgStaticUseBC7 = Config.Bind("Paint", "StaticUseBC7", true, "Compress static PNG/JPG textures with BC7F (requires bc7f.dll).");
            CfgStaticBC7MaxSize = Config.Bind("Paint", "StaticBC7MaxSize", 512, "Max static texture dimension when BC7F is enabled.");
            CfgAllowTriggers = Config.Bind("Paint", "AllowTriggers", false, "Allow painting trigger colliders.");
            CfgIgnoreInvisibleColliders = Config.Bind("Paint", "IgnoreInvisibleColliders", true, "Skip colliders without a visible MeshRenderer (scan points/invisible blockers).");
            CfgRemoveMovingSurface = Config.Bind("Paint", "RemoveMovingSurface", true, "Remove a spray when its source surface (door/lift) moves or disappears.");
            CfgShape = Config.Bind("Paint", "Shape", 0, "Solid color shape: 0=Rectangle, 1=Circle, 2=Triangle, 3=Diamond, 4=Star, 5=Arrow, 6=Cross.");
            CfgExtraColors = Config.Bind("Paint", "ExtraColors", "", "Extra solid colors for the palette, comma separated hex like #112233,#FF8800.");
            CfgFavoriteColors = Config.Bind("Paint", "FavoriteColors", "#30FF60,#FF8A00", "Favorite solid colors, comma separated hex.");
            CfgRecentColors = Config.Bind("Paint", "RecentColors", "#30FF60,#FF8A00,#FFFFFF,#FF3030,#B060FF,#3070FF,#30FF61", "Recently used solid colors, comma separated hex.");
            // Preset strings are pipe-separated fields, with the image file name first. Full1
            // starts with an empty field, which means a preset with no image.
            CfgFullPreset1 = Config.Bind("Presets", "Full1", "|#30FF60|1|1.05|1|0.35|1|0", "Full spray preset slot 1.");
            CfgFullPreset2 = Config.Bind("Presets", "Full2", "B495485E57D47BA66148A593D301D90E.png|#30FF60|1|1.05|1|0.35|1|30", "Full spray preset slot 2.");
            CfgFullPreset3 = Config.Bind("Presets", "Full3", "", "Full spray preset slot 3.");
            CfgPurePreset1 = Config.Bind("Presets", "Pure1", "", "Solid color preset slot 1.");
            CfgPurePreset2 = Config.Bind("Presets", "Pure2", "", "Solid color preset slot 2.");
            CfgPurePreset3 = Config.Bind("Presets", "Pure3", "", "Solid color preset slot 3.");
            CfgFullPreset4 = Config.Bind("Presets", "Full4", "", "Full spray preset slot 4.");
            CfgFullPreset5 = Config.Bind("Presets", "Full5", "", "Full spray preset slot 5.");
            CfgFullPreset6 = Config.Bind("Presets", "Full6", "", "Full spray preset slot 6.");
            CfgPurePreset4 = Config.Bind("Presets", "Pure4", "", "Solid color preset slot 4.");
            CfgPurePreset5 = Config.Bind("Presets", "Pure5", "", "Solid color preset slot 5.");
            CfgPurePreset6 = Config.Bind("Presets", "Pure6", "", "Solid color preset slot 6.");
            CfgCullFarDecals = Config.Bind("Paint", "CullFarDecals", true, "Disable renderers for spray marks farther than CullDistance.");
            CfgPreviewCacheLimit = Config.Bind("Paint", "PreviewCacheLimit", 64, "Maximum cached preview/thumbnail textures.");
            CfgMaterialCacheLimit = Config.Bind("Paint", "MaterialCacheLimit", 64, "Maximum cached spray materials; unused ones are evicted.");
            CfgTextureCacheLimit = Config.Bind("Paint", "TextureCacheLimit", 64, "Maximum cached full spray textures; unused ones are evicted.");
            CfgDoubleSided = Config.Bind("Paint", "DoubleSided", true, "Render a back face for each spray. Off halves draw calls but the back side becomes invisible.");
            CfgGroundSingleSided = Config.Bind("Paint", "GroundSingleSided", true, "Render floor sprays as one-sided to save fill rate; other surfaces stay double-sided.");
            CfgSpraySound = Config.Bind("UI", "SpraySound", true, "Play a short spray sound when placing a local spray.");
            CfgMultiplayerSound = Config.Bind("UI", "MultiplayerSound", true, "Play a short tone when toggling multiplayer on/off.");
            CfgDistanceScale = Config.Bind("Paint", "DistanceScale", true, "Shrink distant sprays instead of only culling them.");
            CfgDistanceScaleStart = Config.Bind("Paint", "DistanceScaleStart", 8f, "Distance where distance scaling starts.");
            CfgDistanceScaleEnd = Config.Bind("Paint", "DistanceScaleEnd", 30f, "Distance where distance scaling reaches its minimum.");
            CfgDistanceScaleMin = Config.Bind("Paint", "DistanceScaleMin", 0.5f, "Smallest scale multiplier at DistanceScaleEnd.");
            CfgCullDistance = Config.Bind("Paint", "CullDistance", 30f, "Distance in meters for spray culling.");
            CfgDebugLog = Config.Bind("Paint", "DebugLog", false, "Log raycast hits and misses.");
            CfgImageFile = Config.Bind("Paint", "ImageFile", "", "PNG/JPG/GIF in the Sprays folder; empty = no image.");
            CfgPureColorMode = Config.Bind("Paint", "PureColorMode", false, "Explicitly use solid-color spray when no image is selected.");
            CfgAllowTerminal = Config.Bind("Paint", "AllowTerminal", false, "Allow painting computer terminals.");
            CfgRandomRotation = Config.Bind("Paint", "RandomRotation", false, "Randomly rotate each paint mark around the surface normal.");
            CfgImageBrightness = Config.Bind("Paint", "ImageBrightness", 0.35f, "Legacy brightness fallback.");
            CfgImageGamma = Config.Bind("Paint", "ImageGamma", 1f, "Legacy gamma fallback.");
            CfgOpacity = Config.Bind("Paint", "Opacity", 1f, "Legacy opacity fallback.");
            CfgStaticBrightness = Config.Bind("Paint", "StaticBrightness", 0.35f, "Brightness for static PNG/JPG sprays.");
            CfgStaticGamma = Config.Bind("Paint", "StaticGamma", 1f, "Gamma for static PNG/JPG sprays.");
            CfgStaticOpacity = Config.Bind("Paint", "StaticOpacity", 1f, "Opacity for static PNG/JPG sprays.");
            CfgGifBrightness = Config.Bind("Paint", "GifBrightness", 0.35f, "Brightness for GIF sprays.");
            CfgGifGamma = Config.Bind("Paint", "GifGamma", 1f, "Gamma for GIF sprays.");
            CfgGifOpacity = Config.Bind("Paint", "GifOpacity", 1f, "Opacity for GIF sprays.");
            CfgPureBrightness = Config.Bind("Paint", "PureColorBrightness", 0.35f, "Brightness for solid-color sprays.");
            CfgPureGamma = Config.Bind("Paint", "PureColorGamma", 1f, "Gamma for solid-color sprays.");
            CfgPureOpacity = Config.Bind("Paint", "PureColorOpacity", 1f, "Opacity for solid-color sprays.");
            // Zero is treated as permanent. Any positive value is a lifetime in seconds.
            CfgLifetime = Config.Bind("Paint", "Lifetime", 0f, "Seconds before a spray disappears; 0 = permanent.");
            CfgKeepAspect = Config.Bind("Paint", "KeepAspect", true, "Keep image aspect ratio.");
            CfgAutoDownload = Config.Bind("Network", "AutoDownload", false, "Download missing spray images from the sender when possible.");
            CfgFlipStaticImages = Config.Bind("Paint", "FlipStaticImages", true, "Flip PNG/JPG spray textures horizontally.");
            CfgServeFiles = Config.Bind("Network", "ServeFiles", false, "Respond to other players' image file requests.");
            CfgEnableMenu = Config.Bind("UI", "EnableMenu", true, "Enable the in-game spray menu.");
            CfgMenuKey = Config.Bind("UI", "MenuKey", "F7", "Open/close/back the spray menu.");
            CfgMenuOpacity = Config.Bind("UI", "MenuOpacity", 0.0f, "Menu background opacity, 0.0-1.0.");
            CfgClearKey = Config.Bind("Keys", "ClearKey", "F10", "Hotkey to clear all local and remote field images.");
            CfgClearLocalKey = Config.Bind("Keys", "ClearLocalKey", "F8", "Hotkey to clear only local images.");
            CfgClearRemoteKey = Config.Bind("Keys", "ClearRemoteKey", "F9", "Hotkey to clear only multiplayer images.");
            CfgMultiplayerKey = Config.Bind("Keys", "MultiplayerKey", "B", "Hotkey to toggle the multiplayer master switch.");
            CfgUndoKey = Config.Bind("Keys", "UndoKey", "F11", "Hotkey to undo the last paint.");
            CfgMenuX = Config.Bind("UI", "MenuX", 20f, "Menu panel X position.");
            CfgMenuY = Config.Bind("UI", "MenuY", 60f, "Menu panel Y position.");
            CfgAvoidOverlap = Config.Bind("Paint", "AvoidOverlap", true, "Skip a spray if another mark is almost at the same position, to prevent z-fighting.");
            CfgOverlapDistance = Config.Bind("Paint", "OverlapDistance", 0.05f, "Minimum world distance between two spray marks.");
            CfgOverlapSizeRatio = Config.Bind("Paint", "OverlapSizeRatio", 0.1f, "Additional overlap distance as a fraction of spray size.");
            CfgOverlapNormalDot = Config.Bind("Paint", "OverlapNormalDot", 0.98f, "Only treat marks as overlapping if their surface normals are this similar.");
            CfgOverlapEdgeRatio = Config.Bind("Paint", "OverlapEdgeRatio", 0.25f, "Skip if quads overlap by this fraction of their combined size.");
            CfgMaxTextureSize = Config.Bind("Paint", "MaxTextureSize", 0, "Downscale PNG/JPG to this maximum dimension; 0 = unlimited.");
            CfgGifMemoryCacheMB = Config.Bind("Paint", "GifMemoryCacheMB", 0, "Maximum estimated RAM/VRAM for decoded GIF frames; 0 = unlimited.");
            CfgGifMemoryCacheCount = Config.Bind("Paint", "GifMemoryCacheCount", 0, "Maximum cached GIF animations; 0 = unlimited.");
            CfgGifPauseOffscreen = Config.Bind("Paint", "GifPauseOffscreen", true, "Pause GIF animation while its renderer is not visible on screen.");
            CfgGifMaxFrames = Config.Bind("Paint", "GifMaxFrames", 120, "Maximum GIF frames baked into the atlas; 0 = unlimited. Lower values reduce memory use.");
            CfgGifFullDuration = Config.Bind("Paint", "GifFullDuration", true, "Sample long GIFs evenly instead of truncating, so the full animation duration is kept.");
            CfgGifMinFrameDelayMs = Config.Bind("Paint", "GifMinFrameDelayMs", 50, "Minimum display time per GIF frame in milliseconds; prevents zero-delay GIFs from playing at 50 FPS. 0 = no floor.");
            // Only the values 0, 1 and 2 are documented. What other integers do depends on code
            // that reads this entry.
            CfgAtlasMode = Config.Bind("Network", "AtlasMode", 1, "Baked atlas transfer: 0 = off, 1 = automatic after 30s when the source is downloaded, 2 = always.");
            CfgUploadLimitKB = Config.Bind("Network", "UploadLimitKB", 0, "Per-client outgoing transfer limit in KB/s; all peers share this limit; 0 = unlimited.");
            CfgRemoteSizeMeters = Config.Bind("Network", "RemoteSizeMeters", 0f, "Received spray size in meters; 0 = follow the sender's size.");
            CfgMaxVisibleRemoteGifs = Config.Bind("Network", "MaxVisibleRemoteGifs", 0, "Maximum number of remote GIFs animated at once; 0 = unlimited.");
            CfgPerPlayerUpload = Config.Bind("Network", "PerPlayerUpload", false, "Give each receiving player a separate upload limit instead of sharing one bucket.");
            CfgHiddenRemotePlayers = Config.Bind("Network", "HiddenRemotePlayers", "", "Comma-separated Steam IDs of teammates whose sprays should be hidden.");
            CfgStaticTextureCache = Config.Bind("Paint", "StaticTextureCache", true, "Cache resized PNG/JPG RGBA in Sprays/.texturecache.");
            CfgStaticTextureCacheMaxMB = Config.Bind("Paint", "StaticTextureCacheMaxMB", 512, "Delete oldest .texturecache files above this total size; 0 = unlimited.");
            CfgGifMaxTextureSize = Config.Bind("Paint", "GifMaxTextureSize", 512, "Downscale GIF frames to this maximum dimension; 0 = unlimited.");
            CfgGifFrameSkip = Config.Bind("Paint", "GifFrameSkip", 1, "Use every Nth GIF frame; 1 = all frames, 2 = half frames.");
            CfgMinSize = Config.Bind("Paint", "MinSize", 0.05f, "Minimum spray size in meters.");
            CfgMaxSize = Config.Bind("Paint", "MaxSize", 5.0f, "Maximum spray size in meters.");
            CfgSizeStep = Config.Bind("Paint", "SizeStep", 0.05f, "Size step per key press.");
            CfgLanguage = Config.Bind("UI", "Language", "en", "Menu language: en (default), zh, ko.");
            CfgBrowserRoot = Config.Bind("UI", "BrowserRoot", "", "Starting folder for the in-game file browser; empty = Pictures.");
            CfgNetwork = Config.Bind("Network", "Enabled", false, "Broadcast local sprays to other players.");
            // Off by default. SetMultiplayerEnabled writes this entry and, when switching off,
            // also flushes the download and network queues.
            CfgMultiplayerEnabled = Config.Bind("Network", "MultiplayerEnabled", false, "Master switch for all multiplayer features. OFF by default; turns off receiving, sending, downloading and remote display.");
            // Saving right after binding writes every default into the config file, so users see
            // all keys on the first run. A failed save is ignored so the rest of initialisation
            // still runs.
            try { Config.Save(); } catch { }
            try
            {
                // Il2Cpp only accepts managed MonoBehaviour subclasses as components after they
                // are injected. Registration must therefore happen before the AddComponent calls
                // below, or they fail.
                ClassInjector.RegisterTypeInIl2Cpp<SprayGifAnimator>();
                ClassInjector.RegisterTypeInIl2Cpp<SprayPaintBehaviour>();
                ClassInjector.RegisterTypeInIl2Cpp<SprayMenuBehaviour>();
                GameObject runner = new GameObject("SprayPaint");
                // HideAndDontSave keeps the runner out of the hierarchy and out of scene saves.
                // DontDestroyOnLoad keeps it, and both behaviours, alive across level loads.
                runner.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(runner);
                runner.AddComponent<SprayPaintBehaviour>();
                runner.AddComponent<SprayMenuBehaviour>();
                // Runs before the watchers and atlas scans because it sets s_sprayFolder and
                // creates the Sprays and Received directories they enumerate.
                InitializeDataFolders();
                InitializeFolderWatchers();
                // Runs before QueueMissingAtlasBakes, whose cleanup step checks
                // Bc7fEncoder.Available.
                Bc7fEncoder.Prewarm();
                // Deletes stale atlas manifests and queues bakes for GIFs whose atlas is missing
                // or older than the GIF. WarmAllGifAtlasesOnLoad then starts bakes for every GIF
                // regardless.
                QueueMissingAtlasBakes();
                WarmAllGifAtlasesOnLoad();
                SprayCacheIndex.CleanupMissingImages();
                if (CfgSteamP2P != null) CfgSteamP2P.Value = false;
                if (CfgCompressTransfer != null) CfgCompressTransfer.Value = false;
                if (CfgTransferPngAsJpeg != null) CfgTransferPngAsJpeg.Value = false;
                if (CfgRemoteMaxPerPlayer != null) CfgRemoteMaxPerPlayer.Value = 0;
                if (CfgRemoteLifetime != null) CfgRemoteLifetime.Value = 0f;
                if (CfgSenderMaxUniqueImages != null) CfgSenderMaxUniqueImages.Value = 0;
                if (CfgShowMissingPlaceholder != null) CfgShowMissingPlaceholder.Value = false;
                if (CfgRemoteThrottle != null) CfgRemoteThrottle.Value = false;
                if (CfgRemoteSpraySize != null) CfgRemoteSpraySize.Value = 0f;
                if (CfgHostAllowTransfer != null) CfgHostAllowTransfer.Value = true;
                // Fills the in-memory hidden-player set from its config string, so
                // IsRemotePlayerHidden works from the start.
                LoadHiddenRemotePlayers();
                LogSource.LogInfo("[SprayPaint] loaded v0.1.8 build=bc7-atlas");
                LogSource.LogInfo("[SprayPaint] sprays folder: " + SprayFolder);
                LogSource.LogInfo("[SprayPaint] selected image=" + SelectedImage + " cfg=" + (CfgImageFile != null ? CfgImageFile.Value : "<null>"));
            }
            catch (Exception ex)
            {
                // Any exception after the config save ends initialisation at that step. The
                // behaviours, folders or watchers that were not reached yet stay missing for the
                // session.
                LogSource.LogError("[SprayPaint] init failed: " + ex);
            }
        }

        /// <summary>
        /// Returns the folder holding this plugin's assembly. If Location is empty, has no
        /// directory part, or throws, it falls back to PluginPath/SprayPaint.
        /// </summary>
        private static string AssemblyDirectory()
        {
            try
            {
                string loc = typeof(SprayPaintPlugin).Assembly.Location;
                if (!string.IsNullOrEmpty(loc))
                {
                    string dir = Path.GetDirectoryName(loc);
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
            }
            catch { }
            return Path.Combine(Paths.PluginPath, "SprayPaint");
        }

        /// <summary>
        /// Uses a lower-cased extension comparison, so "A.PNG" counts while ".webp" does not. The
        /// watcher callback uses a wider list that also accepts .webp.
        /// </summary>
        private static bool IsImageFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif";
        }

        /// <summary>
        /// Copies top-level image files from one folder into another without overwriting existing
        /// names. For example, a.png already in the target is left as is, while b.gif that is
        /// missing is copied. Subfolders are not visited. Any exception stops the remaining copies
        /// silently.
        /// </summary>
        private static void CopyImages(string from, string to)
        {
            try
            {
                if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return;
                // Copying a folder onto itself would be pointless. Full paths are compared
                // case-insensitively, so differently spelled forms of the same folder are caught.
                if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase)) return;
                if (!Directory.Exists(from)) return;
                Directory.CreateDirectory(to);
                string[] files = Directory.GetFiles(from);
                for (int i = 0; i < files.Length; i++)
                {
                    if (!IsImageFile(files[i])) continue;
                    string dst = Path.Combine(to, Path.GetFileName(files[i]));
                    // The overwrite flag is false as well as the existence check. A file that
                    // appears between the two still cannot be replaced.
                    if (!File.Exists(dst)) File.Copy(files[i], dst, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Settles the Sprays folder next to the assembly and pulls older images into it. Images
        /// come from PluginPath/SprayPaint/Sprays and from loose files beside the dll, with the
        /// matching Received subfolders merged the same way.
        /// </summary>
        private static void InitializeDataFolders()
        {
            try
            {
                string assembly = AssemblyDirectory();
                string preferred = Path.Combine(assembly, "Sprays");
                string legacy = Path.Combine(Paths.PluginPath, "SprayPaint", "Sprays");
                s_sprayFolder = preferred;
                Directory.CreateDirectory(preferred);
                Directory.CreateDirectory(Path.Combine(preferred, "Received"));
                // When the assembly sits in PluginPath/SprayPaint, the legacy and preferred paths
                // are identical, and CopyImages returns early on the same-folder check.
                CopyImages(legacy, preferred);
                CopyImages(assembly, preferred);
                CopyImages(Path.Combine(legacy, "Received"), Path.Combine(preferred, "Received"));
                CopyImages(Path.Combine(assembly, "Received"), Path.Combine(preferred, "Received"));
            }
            catch { }
        }

        /// <summary>
        /// Filled from FileSystemWatcher callbacks, which run on thread-pool threads, and drained
        /// by TryTakeWatchedImage. Concurrent collections let both sides run without locks.
        /// </summary>
        private static readonly ConcurrentQueue<string> s_watchPrewarmQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Acts as a case-insensitive set of names already queued. A burst of Changed events for
        /// one file therefore enqueues it only once until it is taken.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_watchPrewarmPending = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Hands out the next queued file name and removes it from the pending set, so a later
        /// change to the same file can queue it again. Null or empty entries are skipped rather
        /// than returned. Returns false once the queue is empty.
        /// </summary>
        internal static bool TryTakeWatchedImage(out string image)
        {
            image = null;
            while (s_watchPrewarmQueue.TryDequeue(out image))
            {
                byte ignored;
                s_watchPrewarmPending.TryRemove(image, out ignored);
                if (!string.IsNullOrEmpty(image)) return true;
            }
            return false;
        }

        /// <summary>
        /// When WarmGifAtlasesOnLoad is on, starts an atlas bake for every GIF in Sprays and
        /// Received, whether or not an atlas already exists. Only the number of bakes started is
        /// logged, not the number that succeed.
        /// </summary>
        private static void WarmAllGifAtlasesOnLoad()
        {
            try
            {
                if (CfgWarmGifAtlasesOnLoad == null || !CfgWarmGifAtlasesOnLoad.Value) return;
                int count = 0;
                string[] roots = { SprayFolder, ReceivedFolder };
                for (int r = 0; r < roots.Length; r++)
                {
                    if (!Directory.Exists(roots[r])) continue;
                    string[] files = Directory.GetFiles(roots[r]);
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (!SprayDecalFactory.IsGifFile(files[i])) continue;
                        GifDecoder.BeginAtlasBake(files[i], false, false);
                        count++;
                    }
                }
                LogSource.LogInfo("[SprayPaint] gif atlas warm started=" + count);
            }
            catch (Exception ex)
            {
                LogSource.LogWarning("[SprayPaint] gif atlas warm failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans .gifatlas manifests and deletes those whose header matches the codec values this
        /// method targets. It then deletes every .dxtcache file in .texturecache. Each file's
        /// failure is ignored individually, so one locked file does not stop the rest.
        /// </summary>
        private static void RemoveLegacyDxtAtlases()
        {
            try
            {
                string atlasDir = Path.Combine(SprayFolder, ".gifatlas");
                if (!Directory.Exists(atlasDir)) return;
                int removed = 0;
                foreach (string manifest in Directory.GetFiles(atlasDir, "*.gifatlas"))
                {
                    try
                    {
                        using (FileStream stream = File.OpenRead(manifest))
                        {
                            byte[] data = new byte[44];
                            // Manifests shorter than the 44-byte header are left untouched rather
                            // than misread.
                            if (stream.Read(data, 0, data.Length) < data.Length) continue;
                            // Reads a 32-bit little-endian codec field at byte offset 20 of the
                            // header. A value of 0 or 2 marks the manifest for deletion.
                            int codec = BitConverter.ToInt32(data, 20);
                            if (codec == 0 || codec == 2)
                            {
                                // The stream is closed before the delete because an open handle
                                // from File.OpenRead can block deleting the file on Windows.
                                stream.Close();
                                File.Delete(manifest);
                                removed++;
                            }
                        }
                    }
                    catch { }
                }
                if (removed > 0) LogSource.LogInfo("[SprayPaint] removed legacy DXT atlases=" + removed);
                try
                {
                    string cacheDir = Path.Combine(SprayFolder, ".texturecache");
                    if (Directory.Exists(cacheDir))
                    {
                        foreach (string f in Directory.GetFiles(cacheDir, "*.dxtcache"))
                        {
                            try { File.Delete(f); } catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// When BC7 atlases are enabled and the encoder reports available, deletes manifests whose
        /// codec field at offset 20 equals 1, together with their numbered part files. It runs
        /// before the scan in QueueMissingAtlasBakes, and its log line describes the removal as
        /// making room for a BC7 rebake.
        /// </summary>
        private static void RemoveRgbaAtlasesWhenBc7Available()
        {
            try
            {
                if (CfgAtlasUseBC7 == null || !CfgAtlasUseBC7.Value) return;
                if (!Bc7fEncoder.Available) return;
                string atlasDir = Path.Combine(SprayFolder, ".gifatlas");
                if (!Directory.Exists(atlasDir)) return;
                int removed = 0;
                foreach (string manifest in Directory.GetFiles(atlasDir, "*.gifatlas"))
                {
                    try
                    {
                        using (FileStream stream = File.OpenRead(manifest))
                        {
                            byte[] data = new byte[44];
                            if (stream.Read(data, 0, data.Length) < data.Length) continue;
                            if (BitConverter.ToInt32(data, 20) != 1) continue;
                            stream.Close();
                            File.Delete(manifest);
                            // Part files are named manifest.p1, manifest.p2 and so on. Deletion
                            // stops at the first missing index or after 64. For example, with .p1
                            // and .p2 present and .p3 absent, exactly two parts are removed.
                            for (int p = 1; p <= 64; p++)
                            {
                                string part = manifest + ".p" + p;
                                if (!File.Exists(part)) break;
                                try { File.Delete(part); } catch { }
                            }
                            removed++;
                        }
                    }
                    catch { }
                }
                if (removed > 0) LogSource.LogInfo("[SprayPaint] removed RGBA atlases for BC7 rebake=" + removed);
            }
            catch { }
        }

        /// <summary>
        /// Runs only when AtlasAutoBake is on. It first removes outdated atlases, then queues a
        /// bake for each GIF in Sprays and Received whose atlas needs rebuilding.
        /// </summary>
        private static void QueueMissingAtlasBakes()
        {
            try
            {
                if (CfgAtlasAutoBake == null || !CfgAtlasAutoBake.Value) return;
                RemoveLegacyDxtAtlases();
                RemoveRgbaAtlasesWhenBc7Available();
                int queued = 0;
                string[] roots = { SprayFolder, ReceivedFolder };
                for (int r = 0; r < roots.Length; r++)
                {
                    if (!Directory.Exists(roots[r])) continue;
                    string[] files = Directory.GetFiles(roots[r]);
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (!SprayDecalFactory.IsGifFile(files[i])) continue;
                        string atlas = GifDecoder.AtlasPath(files[i]);
                        // A bake is needed when there is no atlas path, no atlas file, or the
                        // atlas was written before the GIF. For example, a GIF edited after its
                        // atlas was baked has the newer write time, so it is queued again.
                        bool needs = string.IsNullOrEmpty(atlas) || !File.Exists(atlas) ||
                            File.GetLastWriteTimeUtc(atlas) < File.GetLastWriteTimeUtc(files[i]);
                        if (!needs) continue;
                        GifDecoder.BeginAtlasBake(files[i], false, false);
                        queued++;
                    }
                }
                if (queued > 0) LogSource.LogInfo("[SprayPaint] atlas scan queued=" + queued);
            }
            catch (Exception ex)
            {
                LogSource.LogWarning("[SprayPaint] atlas scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the watch queue and the pending set together. If only the queue were drained,
        /// stale pending entries would block those files from ever being queued again.
        /// </summary>
        internal static void ClearWatchedPrewarmQueue()
        {
            string ignored;
            while (s_watchPrewarmQueue.TryDequeue(out ignored)) { }
            s_watchPrewarmPending.Clear();
        }

        /// <summary>
        /// Any exception from reading the game state is treated as not in a level.
        /// </summary>
        internal static bool IsInLevel()
        {
            try { return GameStateManager.CurrentStateName == eGameStateName.InLevel; } catch { return false; }
        }

        /// <summary>
        /// True only for the four states PrepareLevel, LoadLevel, ReadyForBuild and BuildLevel. A
        /// failed state read counts as not loading.
        /// </summary>
        internal static bool IsLoadingPhase()
        {
            try
            {
                eGameStateName st = GameStateManager.CurrentStateName;
                return st == eGameStateName.PrepareLevel ||
                    st == eGameStateName.LoadLevel ||
                    st == eGameStateName.ReadyForBuild ||
                    st == eGameStateName.BuildLevel;
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates one watcher each for Sprays and Received when WatchFolderPrewarm is on. A
        /// failure is logged as a warning and leaves watching off for the session.
        /// </summary>
        private static void InitializeFolderWatchers()
        {
            try
            {
                if (CfgWatchFolderPrewarm == null || !CfgWatchFolderPrewarm.Value) return;
                s_sprayWatcher = CreateFolderWatcher(SprayFolder);
                s_receivedWatcher = CreateFolderWatcher(ReceivedFolder);
                LogSource.LogInfo("[SprayPaint] folder watcher enabled");
            }
            catch (Exception ex)
            {
                LogSource.LogWarning("[SprayPaint] folder watcher failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The directory is created first because the FileSystemWatcher constructor throws for a
        /// folder that does not exist. Events start flowing only once EnableRaisingEvents is set at
        /// the end.
        /// </summary>
        private static FileSystemWatcher CreateFolderWatcher(string folder)
        {
            Directory.CreateDirectory(folder);
            FileSystemWatcher watcher = new FileSystemWatcher(folder);
            // Subdirectories are excluded. Without this, the Sprays watcher would also report
            // files in Received, which has its own watcher.
            watcher.IncludeSubdirectories = false;
            // Size and LastWrite are included as well as FileName, so a file still being written
            // raises Changed events. Those are deduplicated by the pending set.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.Size;
            watcher.Created += OnWatchedFile;
            watcher.Changed += OnWatchedFile;
            watcher.Renamed += OnWatchedFileRenamed;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        /// <summary>
        /// RenamedEventArgs derives from FileSystemEventArgs, and its FullPath is the new name. A
        /// file renamed to an image extension is therefore queued like a new file.
        /// </summary>
        private static void OnWatchedFileRenamed(object sender, RenamedEventArgs e)
        {
            OnWatchedFile(sender, e);
        }

        /// <summary>
        /// Filters watcher events down to existing files with an image extension. Only the bare
        /// file name is queued, not its folder, so a name in Sprays and the same name in Received
        /// collapse into one entry. Exceptions are swallowed because this runs on a watcher thread
        /// with no caller to report to.
        /// </summary>
        private static void OnWatchedFile(object sender, FileSystemEventArgs e)
        {
            try
            {
                string full = e != null ? e.FullPath : null;
                // Events for deleted files, or for names that were renamed away, fail the
                // existence check and are dropped.
                if (string.IsNullOrEmpty(full) || !File.Exists(full)) return;
                string ext = Path.GetExtension(full);
                if (!ext.Equals(".gif", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".png", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)) return;
                string file = Path.GetFileName(full);
                if (string.IsNullOrEmpty(file)) return;
                // TryAdd succeeds only for a name not already pending, case-insensitively. For
                // example, "A.gif" is queued once even if "a.GIF" changes again before it is
                // taken.
                if (s_watchPrewarmPending.TryAdd(file, 0))
                {
                    s_watchPrewarmQueue.Enqueue(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the Sprays folder beside the assembly when InitializeDataFolders has not
        /// yet run or did not set the field. That is the same path it would have chosen.
        /// </summary>
        internal static string SprayFolder
        {
            get
            {
                if (!string.IsNullOrEmpty(s_sprayFolder)) return s_sprayFolder;
                return Path.Combine(AssemblyDirectory(), "Sprays");
            }
        }

        internal static string ReceivedFolder
        {
            get { return Path.Combine(SprayFolder, "Received"); }
        }

        /// <summary>
        /// Sanitises the name with SprayFileTransfer.SafeFileName, then looks in Sprays before
        /// Received. A local file therefore wins over a received file with the same name. Returns
        /// null when neither exists, the name sanitises to empty, or anything throws.
        /// </summary>
        internal static string ResolveImagePath(string fileName)
        {
            try
            {
                string name = SprayFileTransfer.SafeFileName(fileName);
                if (string.IsNullOrEmpty(name)) return null;
                string local = Path.Combine(SprayFolder, name);
                if (File.Exists(local)) return local;
                string received = Path.Combine(ReceivedFolder, name);
                if (File.Exists(received)) return received;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the optional sidecar file "&lt;fileName&gt;.source.txt" in Received and trims it.
        /// Returns "" when the sidecar is missing or unreadable.
        /// </summary>
        internal static string GetImageSource(string fileName)
        {
            try {
                string p = System.IO.Path.Combine(ReceivedFolder, fileName + ".source.txt");
                if (System.IO.File.Exists(p)) return System.IO.File.ReadAllText(p).Trim();
            } catch { }
            return "";
        }

        /// <summary>
        /// Reduces the configured value to its last path segment. For example, " sub/pic.png "
        /// becomes "pic.png". A null entry or value yields "" rather than null.
        /// </summary>
        internal static string SelectedImage
        {
            get { string s = CfgImageFile != null && CfgImageFile.Value != null ? Path.GetFileName(CfgImageFile.Value.Trim()) : ""; if (s == null) s = ""; return s; }
        }

        /// <summary>
        /// Returns the sender's size when RemoteSizeMeters is zero, negative or unbound. Otherwise
        /// it forces the configured size into the range 0.05 to 5 meters. For example, a setting of
        /// 8 gives 5, and a setting of 0 with a sender size of 1.53 gives 1.53.
        /// </summary>
        internal static float ReceivedSpraySize(float senderSize)
        {
            try
            {
                if (CfgRemoteSizeMeters == null || CfgRemoteSizeMeters.Value <= 0f)
                    return senderSize;
                return Mathf.Clamp(CfgRemoteSizeMeters.Value, 0.05f, 5f);
            }
            catch { return senderSize; }
        }

        /// <summary>
        /// In-memory copy of the HiddenRemotePlayers config string. It is rebuilt by
        /// LoadHiddenRemotePlayers and written back by SaveHiddenRemotePlayers.
        /// </summary>
        internal static readonly HashSet<ulong> HiddenRemotePlayers = new HashSet<ulong>();
        /// <summary>
        /// Rebuilds the set from the comma list. Entries that fail to parse as ulong, and zero, are
        /// skipped. For example, "12, abc,0,34" yields {12, 34}. The set is cleared first, so an
        /// empty string leaves it empty.
        /// </summary>
        internal static void LoadHiddenRemotePlayers()
        {
            try
            {
                HiddenRemotePlayers.Clear();
                string raw = CfgHiddenRemotePlayers == null ? "" : CfgHiddenRemotePlayers.Value;
                if (string.IsNullOrEmpty(raw)) return;
                string[] parts = raw.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    ulong id;
                    if (ulong.TryParse(parts[i].Trim(), out id) && id != 0) HiddenRemotePlayers.Add(id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the set back as ascending, comma-joined IDs. For example, {34, 12} becomes
        /// "12,34". It then saves the config file so the change survives a restart.
        /// </summary>
        internal static void SaveHiddenRemotePlayers()
        {
            try
            {
                List<ulong> ids = new List<ulong>(HiddenRemotePlayers);
                ids.Sort();
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < ids.Count; i++)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(ids[i]);
                }
                if (CfgHiddenRemotePlayers != null) CfgHiddenRemotePlayers.Value = sb.ToString();
                SaveConfig();
            }
            catch { }
        }

        /// <summary>
        /// ID zero is never reported as hidden, which matches the loader never storing it.
        /// </summary>
        internal static bool IsRemotePlayerHidden(ulong id)
        {
            try { return id != 0 && HiddenRemotePlayers.Contains(id); } catch { return false; }
        }

        /// <summary>
        /// Switching off cancels running downloads and discards queued waiting sprays and pending
        /// outgoing network items. Nothing queued while multiplayer was on is then processed after
        /// it is off. Switching on only flips the flag. Both paths persist the setting, and any
        /// exception is swallowed.
        /// </summary>
        internal static void SetMultiplayerEnabled(bool enabled)
        {
            try
            {
                CfgMultiplayerEnabled.Value = enabled;
                if (!enabled)
                {
                    SprayFileTransfer.CancelDownloads();
                    SprayPaintState.WaitingSpray waitingDrain;
                    while (SprayPaintState.WaitingSprays.TryDequeue(out waitingDrain)) { }
                    SprayPaintState.Pending pendingDrain;
                    while (SprayPaintState.PendingNetwork.TryDequeue(out pendingDrain)) { }
                }
                SaveConfig();
            }
            catch { }
        }

        /// <summary>
        /// Wraps ConfigFile.Save so callers never see an I/O exception. A failed save leaves the
        /// in-memory values changed but not written.
        /// </summary>
        internal static void SaveConfig() { try { ConfigFile.Save(); } catch { } }

        /// <summary>
        /// The cache for SelectedImageHash is keyed on image name, resolved path, file length and
        /// last-write ticks. It holds one entry, for the most recently hashed image.
        /// </summary>
        private static string s_hashCacheImage = "";
        private static string s_hashCachePath = "";
        private static long s_hashCacheLength = -1;
        private static long s_hashCacheTicks = -1;
        private static string s_hashCacheValue = "";

        /// <summary>
        /// Hashes the selected image only when its name, path, size or write time changed since the
        /// last call. Otherwise it returns the cached hash. For example, re-saving the same file
        /// with a new timestamp forces a rehash, while repeated calls per frame reuse the value.
        /// Returns "" when nothing is selected, the file cannot be found, or hashing throws.
        /// </summary>
        internal static string SelectedImageHash
        {
            get
            {
                string name = SelectedImage;
                if (string.IsNullOrEmpty(name)) return "";
                try
                {
                    string path = ResolveImagePath(name);
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                    FileInfo info = new FileInfo(path);
                    long length = info.Length;
                    long ticks = info.LastWriteTimeUtc.Ticks;
                    if (string.Equals(name, s_hashCacheImage, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(path, s_hashCachePath, StringComparison.OrdinalIgnoreCase) &&
                        length == s_hashCacheLength && ticks == s_hashCacheTicks)
                        return s_hashCacheValue;
                    string hash = SprayFileTransfer.HashFile(path);
                    s_hashCacheImage = name;
                    s_hashCachePath = path;
                    s_hashCacheLength = length;
                    s_hashCacheTicks = ticks;
                    s_hashCacheValue = hash;
                    return hash;
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Registers the spray and image-removal events once. Each event is checked before
        /// registering, so a name already registered is not registered twice. The flag is set only
        /// after both succeed, so an exception leaves it false and the next call tries again.
        /// File-transfer events are registered afterwards through SprayFileTransfer.
        /// </summary>
        internal static void TryRegisterNetwork()
        {
            if (NetworkRegistered) return;
            try
            {
                if (!NetworkAPI.IsEventRegistered(NetworkEvent))
                    NetworkAPI.RegisterFreeSizedEvent(NetworkEvent, OnNetworkSpray);
                if (!NetworkAPI.IsEventRegistered(RemoveImageEvent))
                    NetworkAPI.RegisterFreeSizedEvent(RemoveImageEvent, OnNetworkRemoveImage);
                NetworkRegistered = true;
                LogSource.LogInfo("[SprayPaint] network event registered");
                SprayFileTransfer.TryRegisterNetwork();
            }
            catch { }
        }

        /// <summary>
        /// Drops payloads while spraying is disabled, and drops payloads under 28 bytes. The rest
        /// are handed to SprayPaintBehaviour.EnqueueNetwork with the sender ID, so decoding and
        /// placement happen in the behaviour.
        /// </summary>
        private static void OnNetworkSpray(ulong senderId, byte[] data)
        {
            try
            {
                if (!CfgEnabled.Value) return;
                if (data == null || data.Length < 28) return;
                SprayPaintBehaviour.EnqueueNetwork(senderId, data);
            }
            catch (Exception ex)
            {
                LogSource.LogWarning("[SprayPaint] network receive failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decodes the payload as a UTF-8 image name and queues a removal request tagged with the
        /// sender. Empty payloads and empty names are ignored, and the request is applied wherever
        /// PendingRemoveImages is drained.
        /// </summary>
        private static void OnNetworkRemoveImage(ulong senderId, byte[] data)
        {
            try
            {
                if (data == null || data.Length == 0) return;
                string image = System.Text.Encoding.UTF8.GetString(data);
                if (string.IsNullOrEmpty(image)) return;
                SprayPaintState.PendingRemoveImages.Enqueue(new SprayPaintState.RemoveImageRequest { Sender = senderId, Image = image });
            }
            catch { }
        }
    }
}
