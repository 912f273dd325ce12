/*
 * Draws and drives an in-game IMGUI settings menu for the spray feature: Update reads keys through
 * UpdateMenu and OnGUI paints the matching panel, both picking the same open panel from a set of
 * flags (main panel, image grid, color palette, preset grid, teammate list, file browser). Opening
 * a nested panel clears m_open, and Escape walks back one level to the main panel. The main panel
 * shows tabs from s_categories; left/right calls Change, Y calls Activate and BuildRowText formats
 * each row, all switching on row ids. Every edit writes a SprayPaintPlugin config entry and saves
 * at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SprayPaint
{
    public class SprayMenuBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Row ids are keys, not screen positions: their values have gaps and do not follow display
        /// order, which comes only from s_categories. Change, Activate and BuildRowText switch on
        /// them, so two rows sharing a value would fail to compile as duplicate case labels.
        /// </summary>
        private const int RowImage = 0;
        private const int RowSize = 1;
        private const int RowAspect = 2;
        private const int RowColor = 3;
        private const int RowBrightness = 4;
        private const int RowGamma = 5;
        private const int RowOpacity = 6;
        private const int RowLifetime = 7;
        private const int RowMaxDecals = 8;
        private const int RowInterval = 9;
        private const int RowRotation = 10;
        private const int RowNetwork = 11;
        private const int RowAutoDownload = 12;
        private const int RowTransferStatus = 13;
        private const int RowRequest = 14;
        private const int RowClear = 15;
        private const int RowUndo = 16;
        private const int RowServeFiles = 17;
        private const int RowMenuOpacity = 18;
        private const int RowAvoidOverlap = 19;
        private const int RowMaxTexture = 20;
        private const int RowGifMaxTexture = 21;
        private const int RowGifFrameSkip = 22;
        private const int RowAtlasMaxSize = 23;
        private const int RowAtlasBC7 = 54;
        private const int RowAtlasBC7Quality = 55;
        private const int RowStaticBC7 = 25;
        private const int RowStaticBC7Max = 53;
        private const int RowCompressTransfer = 26;
        private const int RowTransferMaxSize = 27;
        private const int RowRemoteThrottle = 28;
        private const int RowTransferJpegQuality = 29;
        private const int RowTransferPngAsJpeg = 30;
        private const int RowOverlapDistance = 31;
        private const int RowOverlapSizeRatio = 32;
        private const int RowOverlapEdgeRatio = 33;
        private const int RowRemoteChunks = 34;
        private const int RowOverlapNormal = 38;
        private const int RowReceivedGallery = 39;
        private const int RowOverlapPreset = 40;
        private const int RowSprayKey = 42;
        private const int RowStaticBrightness = 44;
        private const int RowStaticGamma = 45;
        private const int RowStaticOpacity = 46;
        private const int RowGifBrightness = 47;
        private const int RowGifGamma = 48;
        private const int RowGifOpacity = 49;
        private const int RowPureBrightness = 50;
        private const int RowPureGamma = 51;
        private const int RowPureOpacity = 52;
        private const int RowShape = 43;
        private const int RowCullEnabled = 56;
        private const int RowCullDistance = 57;
        private const int RowColorR = 58;
        private const int RowColorG = 59;
        private const int RowColorB = 60;
        private const int RowFavoriteColor = 67;
        private const int RowUsePureColor = 68;
        private const int RowDoubleSided = 70;
        private const int RowPresetPanel = 71;
        private const int RowGroundSingleSided = 73;
        private const int RowLanguage = 74;
        private const int RowResetDefaults = 75;
        private const int RowSpraySound = 76;
        private const int RowMenuX = 77;
        private const int RowMenuY = 78;
        private const int RowReceiveDimension = 79;
        private const int RowMaxDownloadMB = 80;
        private const int RowRemoteSpraySize = 81;
        private const int RowHostAllowTransfer = 82;
        private const int RowShowMissingPlaceholder = 83;
        private const int RowSteamP2P = 84;
        private const int RowPauseDownload = 85;
        private const int RowMissingList = 86;
        private const int RowRemoteMaxPerPlayer = 87;
        private const int RowRemoteLifetime = 88;
        private const int RowSenderMaxUniqueImages = 89;
        private const int RowPreferBakedAtlas = 90;
        private const int RowUploadLimit = 91;
        private const int RowRemoteScale = 92;
        private const int RowHideRemote = 93;
        private const int RowRemoteGifBudget = 94;
        private const int RowPerPlayerUpload = 95;
        private const int RowHideRemotePlayers = 96;
        private const int RowMultiplayerMaster = 97;
        private const int RowClearLocal = 98;
        private const int RowClearRemote = 99;
        private const int RowCount = 101;

        /// <summary>
        /// Allowed values for the transfer size row, cycled by index; a stored value not in the
        /// list is treated as the first entry before stepping.
        /// </summary>
        private static readonly int[] s_transferSizes = { 128, 256, 384, 512, 768, 1024, 1536, 2048, 4096 };
        /// <summary>
        /// Max download sizes shown with an MB suffix. CycleInt snaps a stored value to the nearest
        /// entry first: a stored 10 ties between 8 and 12, resolves to 8, so right gives 12 and
        /// left gives 4.
        /// </summary>
        private static readonly int[] s_downloadSizes = { 4, 8, 12, 16, 24, 32, 64 };
        /// <summary>
        /// Shared by the remote scale and received spray size rows; 0 is displayed as following the
        /// sender's size.
        /// </summary>
        private static readonly float[] s_remoteSizes = { 0f, 0.1f, 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f, 2.5f, 3f, 4f, 5f };
        /// <summary>
        /// The values 0 through 15; BuildRowText shows 0 as unlimited.
        /// </summary>
        private static readonly int[] s_remoteMaxPerPlayer = BuildRangeWithZero(15);
        /// <summary>
        /// Remote lifetimes in seconds; 0 is displayed as permanent.
        /// </summary>
        private static readonly float[] s_remoteLifetimes = { 0f, 10f, 15f, 20f, 25f, 30f, 35f, 40f, 45f, 50f, 55f, 60f, 75f, 90f, 105f, 120f, 150f, 180f, 210f, 240f, 300f, 360f, 420f, 480f, 540f, 600f };
        /// <summary>
        /// The values 0 through 50; BuildRowText labels 0 as permanent.
        /// </summary>
        private static readonly int[] s_senderMaxUnique = BuildRangeWithZero(50);
        /// <summary>
        /// Receive dimension limits; 0 is displayed as unlimited.
        /// </summary>
        private static readonly int[] s_receiveDimensions = { 0, 1024, 2048, 4096, 8192 };
        /// <summary>
        /// Upload limits in KB/s with 0 (unlimited) placed last, so stepping right from 2048
        /// reaches unlimited and one more step wraps back to 128.
        /// </summary>
        private static readonly int[] s_uploadRates = { 128, 256, 512, 1024, 2048, 0 };
        /// <summary>
        /// Remote GIF budgets; 0 is displayed as unlimited.
        /// </summary>
        private static readonly int[] s_remoteGifBudget = { 0, 2, 4, 6, 8, 12, 16 };
        /// <summary>
        /// Image size limits cycled by index; the leading 0 is displayed as unlimited.
        /// </summary>
        private static readonly int[] s_textureSizes = { 0, 128, 256, 384, 512, 768, 1024, 1536, 2048, 3072, 4096 };
        private static readonly int[] s_gifTextureSizes = { 0, 128, 192, 256, 384, 512, 768, 1024, 1536, 2048 };
        /// <summary>
        /// Atlas size choices cycled by index; each change also schedules a delayed GIF rebake.
        /// </summary>
        private static readonly int[] s_atlasSizes = { 128, 192, 256, 320, 384, 512, 768, 1024 };
        /// <summary>
        /// These values are shown only through the labels in BuildRowText's quality case; 255
        /// matches no label there and reads as Default.
        /// </summary>
        private static readonly int[] s_atlasBc7Flags = { 128, 176, 179, 255, 1023, 3967 };
        private static readonly int[] s_staticBc7Sizes = { 256, 512, 1024 };
        private static readonly int[] s_gifSkips = { 1, 2, 3, 4 };
        /// <summary>
        /// One row list per tab, in display and navigation order; the first entry is where the
        /// highlight lands when a tab is entered. A row appears in the menu only when its id is
        /// listed here, and the outer index is the tab index kept in m_category.
        /// </summary>
        private static readonly int[][] s_categories = {
            new int[] { RowImage, RowSize, RowAspect, RowReceivedGallery, RowMaxTexture, RowStaticBC7, RowStaticBC7Max, RowAtlasMaxSize, RowAtlasBC7Quality, RowLanguage },
            new int[] { RowUsePureColor, RowColor, RowShape, RowColorR, RowColorG, RowColorB, RowFavoriteColor },
            new int[] { RowStaticBrightness, RowStaticGamma, RowStaticOpacity, RowGifBrightness, RowGifGamma, RowGifOpacity, RowPureBrightness, RowPureGamma, RowPureOpacity, RowMenuOpacity, RowMenuX, RowMenuY, RowSpraySound },
            new int[] { RowLifetime, RowMaxDecals, RowInterval, RowRotation, RowGroundSingleSided, RowAvoidOverlap, RowOverlapPreset, RowCullEnabled, RowCullDistance, RowDoubleSided },
            new int[] { RowNetwork, RowAutoDownload, RowServeFiles, RowUploadLimit, RowPerPlayerUpload, RowRemoteScale, RowHideRemotePlayers, RowRemoteGifBudget, RowTransferStatus, RowPreferBakedAtlas },
            new int[] { RowClear, RowUndo, RowClearLocal, RowClearRemote, RowMultiplayerMaster, RowSprayKey, RowResetDefaults },
            new int[] { RowPresetPanel }
        };
        /// <summary>
        /// Tab captions per language; each array keeps one entry per s_categories group in the same
        /// order, since the tab strip loops over the names while m_category indexes s_categories.
        /// </summary>
        private static readonly string[] s_categoryNamesZh = { "图片", "纯色", "外观", "行为", "联机", "动作", "预设" };
        private static readonly string[] s_categoryNamesEn = { "Image", "Color", "Look", "Behavior", "Network", "Action", "Presets" };
        private static readonly string[] s_categoryNamesKo = { "이미지", "색상", "외형", "행동", "네트워크", "동작", "프리셋" };
        /// <summary>
        /// Index of the active tab; it only changes with wrap-around, so it stays within the seven
        /// groups.
        /// </summary>
        private int m_category;
        /// <summary>
        /// When true, left/right switch tabs instead of editing the highlighted row; set by
        /// pressing up on a tab's first row and cleared by pressing down.
        /// </summary>
        private bool m_tabFocus;
        /// <summary>
        /// Unscaled time at which a held left/right next repeats its change.
        /// </summary>
        private float m_nextRepeat;
        /// <summary>
        /// Panel top-left in GUI units after UiScale, not screen pixels; the main panel and every
        /// submenu placed through SubmenuPanel share it.
        /// </summary>
        private float m_panelX = 20f;
        private float m_panelY = 60f;
        /// <summary>
        /// The saved position is read from config once, on the first main-panel draw, when the
        /// screen size is known.
        /// </summary>
        private bool m_positionLoaded;
        /// <summary>
        /// -1 when idle; otherwise the row whose key binding OnGUIInner captures from the next key
        /// press.
        /// </summary>
        private int m_rebindRow = -1;
        /// <summary>
        /// File names whose previews PumpPreviewQueue requests, one every 0.03 s while the grid is
        /// open.
        /// </summary>
        private readonly Queue<string> m_previewQueue = new Queue<string>();
        /// <summary>
        /// GIF file waiting for an atlas rebake; an empty string means none is pending. Together
        /// with m_gifRebakeAt it debounces repeated atlas size changes.
        /// </summary>
        private string m_pendingGifRebake = "";
        /// <summary>
        /// Folder write times from the last scan; MinValue makes the first refresh scan in every
        /// case.
        /// </summary>
        private System.DateTime m_lastSprayFolderStamp = System.DateTime.MinValue;
        private System.DateTime m_lastReceivedFolderStamp = System.DateTime.MinValue;
        /// <summary>
        /// Per-frame memo for row text: OnGUI runs for more than one event per frame, and the cache
        /// is dropped whenever Time.frameCount changes.
        /// </summary>
        private int m_rowTextFrame = -1;
        private readonly Dictionary<int, string> m_rowTextCache = new Dictionary<int, string>();
        /// <summary>
        /// Built-in palette entries, merged into AllColors right after the favorites.
        /// </summary>
        private static readonly string[] s_colors = { "#FF8A00", "#FF3030", "#30FF60", "#3070FF", "#B060FF", "#FFFFFF", "#000000", "#00FFFF", "#FFFF00", "#FF00FF" };
        /// <summary>
        /// Shared merged palette built by AllColors; rebuilt only when s_colorListConfig no longer
        /// matches the three color settings.
        /// </summary>
        private static readonly List<string> s_colorList = new List<string>();
        private static string s_colorListConfig;
        private bool m_confirmReset;
        private bool m_colorPaletteOpen;
        /// <summary>
        /// Highlighted cell in the color palette; it is clamped at the ends, not wrapped.
        /// </summary>
        private int m_colorIndex;
        private bool m_presetGridOpen;
        /// <summary>
        /// 0..11: cells 0 to 5 are full presets 1 to 6, cells 6 to 11 are pure presets 1 to 6.
        /// </summary>
        private int m_presetGridIndex;
        /// <summary>
        /// Set by the first Backspace on a preset cell; a second Backspace clears the slot, while
        /// moving, pressing Y or Escape cancels it.
        /// </summary>
        private bool m_presetDeleteConfirm;
        /// <summary>
        /// Lifetimes in seconds; 0 is displayed as permanent.
        /// </summary>
        private static readonly float[] s_lifetimes = { 0f, 5f, 10f, 30f, 60f, 120f, 300f };
        private static readonly int[] s_maxDecals = { 1, 5, 10, 25, 50, 100, 200 };
        /// <summary>
        /// Spray intervals in seconds, stepped with CycleFloat.
        /// </summary>
        private static readonly float[] s_intervals = { 0.3f, 0.5f, 0.8f, 1.2f, 2f };
        /// <summary>
        /// Main panel visible. Nested panels clear it when they open and set it again when they
        /// close.
        /// </summary>
        private bool m_open;
        private int m_row;
        /// <summary>
        /// Next unscaled time at which the open main panel rescans the spray folder.
        /// </summary>
        private float m_nextRefresh;
        private float m_nextVerticalRepeat;
        private float m_gifRebakeAt;
        /// <summary>
        /// Grid source selectors: missing mode wins over received mode in GridItems, and both false
        /// means the main spray folder.
        /// </summary>
        private bool m_receivedMode;
        private bool m_missingMode;
        /// <summary>
        /// Styles built lazily by EnsureMenuStyles; a null m_label means they must be rebuilt.
        /// </summary>
        private GUIStyle m_label;
        private GUIStyle m_title;
        private GUIStyle m_selected;
        private GUIStyle m_small;
        private GUIStyle m_favorite;
        private Font m_font;
        private bool m_browserOpen;
        private bool m_hidePlayersOpen;
        private int m_hidePlayerIndex;
        private bool m_gridOpen;
        /// <summary>
        /// Absolute index into GridItems, not a position within the current page.
        /// </summary>
        private int m_gridIndex;
        /// <summary>
        /// Page shown by DrawGrid; HandleGrid recomputes it from m_gridIndex so the highlighted
        /// cell is always on screen.
        /// </summary>
        private int m_gridPage;
        /// <summary>
        /// GridColumns times GridRows equals GridPageSize (5 x 3 = 15).
        /// </summary>
        private const int GridColumns = 5;
        private const int GridRows = 3;
        private const int GridPageSize = 15;
        private int m_browserIndex;
        private int m_browserScroll;
        /// <summary>
        /// Used for browser scrolling and drawing.
        /// </summary>
        private const int BrowserRows = 12;
        /// <summary>
        /// Last instance to run Start; lets the static OpenMissingList reach the menu.
        /// </summary>
        private static SprayMenuBehaviour s_instance;
        /// <summary>
        /// File names, not full paths, of images in the spray folder, sorted ignoring case.
        /// </summary>
        private readonly List<string> m_images = new List<string>();
        private readonly List<string> m_receivedImages = new List<string>();
        private readonly List<string> m_missingItems = new List<string>();
        /// <summary>
        /// Missing file name mapped to the hash reported with it, passed back when requesting that
        /// file.
        /// </summary>
        private readonly Dictionary<string, string> m_missingHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Received file name mapped to the source label shown as "from ..." under its grid cell.
        /// </summary>
        private readonly Dictionary<string, string> m_receivedSources = new Dictionary<string, string>();
        /// <summary>
        /// Directory currently listed by the file browser.
        /// </summary>
        private string m_browserPath = "";
        private readonly List<BrowserEntry> m_browserEntries = new List<BrowserEntry>();

        /// <summary>
        /// Returns max + 1 entries holding 0 through max; a max of 15 gives 16 values.
        /// </summary>
        private static int[] BuildRangeWithZero(int max)
        {
            int[] values = new int[max + 1];
            for (int i = 0; i <= max; i++)
            {
                values[i] = i;
            }
            return values;
        }

        /// <summary>
        /// Appends one palette entry when, after trimming, it parses as an HTML color and is not
        /// already present ignoring case. The list stops growing at 64 entries, so later sources
        /// are dropped once it is full, and the first copy of a color keeps its position.
        /// </summary>
        private static void AddColorValue(string value)
        {
            if (string.IsNullOrEmpty(value) || s_colorList.Count >= 64)
            {
                return;
            }
            string trimmed = value.Trim();
            Color color;
            if (!ColorUtility.TryParseHtmlString(trimmed, out color))
            {
                return;
            }
            for (int i = 0; i < s_colorList.Count; i++)
            {
                if (string.Equals(s_colorList[i], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            s_colorList.Add(trimmed);
        }

        /// <summary>
        /// Splits on commas; empty or invalid pieces are dropped by AddColorValue.
        /// </summary>
        private static void AddColorList(string list)
        {
            if (string.IsNullOrEmpty(list))
            {
                return;
            }
            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                AddColorValue(parts[i]);
            }
        }

        /// <summary>
        /// Compares text, not colors: "#ff8a00" matches "#FF8A00" because case is ignored, but the
        /// same color written in another form does not match.
        /// </summary>
        private static bool IsFavoriteColor(string color)
        {
            if (SprayPaintPlugin.CfgFavoriteColors == null || string.IsNullOrEmpty(color))
            {
                return false;
            }
            string[] parts = SprayPaintPlugin.CfgFavoriteColors.Value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.Equals(parts[i].Trim(), color, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps at most 12 recent colors, newest first and without duplicates. Example: stored
        /// "#FF0000,#00FF00" and new color "#00FF00" give "#00FF00,#FF0000". Nothing is written
        /// when the recent-colors entry does not exist, and any failure is swallowed.
        /// </summary>
        private static void RecordRecentColor(string color)
        {
            try
            {
                if (string.IsNullOrEmpty(color))
                {
                    return;
                }
                // The new color goes first so the loop below only appends older entries behind it,
                // skipping its earlier copy.
                List<string> list = new List<string>();
                list.Add(color);
                if (SprayPaintPlugin.CfgRecentColors != null)
                {
                    string[] parts = SprayPaintPlugin.CfgRecentColors.Value.Split(',');
                    for (int i = 0; i < parts.Length && list.Count < 12; i++)
                    {
                        string trimmed = parts[i].Trim();
                        if (!string.IsNullOrEmpty(trimmed) && !string.Equals(trimmed, color, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(trimmed);
                        }
                    }
                    SprayPaintPlugin.CfgRecentColors.Value = string.Join(",", list.ToArray());
                    Save();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Toggles the current color in the favorites text: if present, ignoring case, every copy
        /// is removed; otherwise it is inserted at the front. Empty pieces are dropped while
        /// rebuilding, so the stored list is also tidied on each toggle.
        /// </summary>
        private static void ToggleFavoriteColor()
        {
            try
            {
                string color = SprayPaintPlugin.CfgColor.Value;
                if (string.IsNullOrEmpty(color))
                {
                    return;
                }
                List<string> list = new List<string>();
                bool removed = false;
                if (SprayPaintPlugin.CfgFavoriteColors != null)
                {
                    string[] parts = SprayPaintPlugin.CfgFavoriteColors.Value.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string trimmed = parts[i].Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            if (string.Equals(trimmed, color, StringComparison.OrdinalIgnoreCase))
                            {
                                removed = true;
                            }
                            else
                            {
                                list.Add(trimmed);
                            }
                        }
                    }
                    if (!removed)
                    {
                        list.Insert(0, color);
                    }
                    SprayPaintPlugin.CfgFavoriteColors.Value = string.Join(",", list.ToArray());
                    Save();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the palette from favorites, then built-ins, then extra colors, then recents;
        /// AddColorValue keeps only the first copy, so a favorite that is also built-in appears
        /// once, among the favorites. The joined settings act as the cache key, so a change to any
        /// of them rebuilds the list on the next call. Callers index the shared list directly, and
        /// an index kept across a rebuild can name a different color.
        /// </summary>
        private static List<string> AllColors()
        {
            string extra = SprayPaintPlugin.CfgExtraColors != null ? SprayPaintPlugin.CfgExtraColors.Value : "";
            string fav = SprayPaintPlugin.CfgFavoriteColors != null ? SprayPaintPlugin.CfgFavoriteColors.Value : "";
            string recent = SprayPaintPlugin.CfgRecentColors != null ? SprayPaintPlugin.CfgRecentColors.Value : "";
            // The separator keeps the key distinct when text moves from one setting to another,
            // such as one color shifting from extra to favorites.
            string configKey = extra + "|" + fav + "|" + recent;
            if (s_colorList.Count > 0 && string.Equals(configKey, s_colorListConfig, StringComparison.Ordinal))
            {
                return s_colorList;
            }
            s_colorListConfig = configKey;
            s_colorList.Clear();
            AddColorList(SprayPaintPlugin.CfgFavoriteColors != null ? SprayPaintPlugin.CfgFavoriteColors.Value : "");
            for (int i = 0; i < s_colors.Length; i++)
            {
                AddColorValue(s_colors[i]);
            }
            AddColorList(extra);
            AddColorList(SprayPaintPlugin.CfgRecentColors != null ? SprayPaintPlugin.CfgRecentColors.Value : "");
            // After this fallback the list is never empty, which keeps the clamps and modulo steps
            // that index it valid.
            if (s_colorList.Count == 0)
            {
                for (int i = 0; i < s_colors.Length; i++)
                {
                    s_colorList.Add(s_colors[i]);
                }
            }
            return s_colorList;
        }

        /// <summary>
        /// Normalizes the language setting: "zh" and "ko", in any case and with surrounding spaces
        /// ignored, pass through; anything else, including a missing entry, becomes "en".
        /// </summary>
        private static string LanguageCode
        {
            get
            {
                string value = SprayPaintPlugin.CfgLanguage != null && SprayPaintPlugin.CfgLanguage.Value != null
                    ? SprayPaintPlugin.CfgLanguage.Value.Trim().ToLowerInvariant()
                    : "en";
                if (value == "zh")
                {
                    return "zh";
                }
                if (value == "ko")
                {
                    return "ko";
                }
                return "en";
            }
        }

        /// <summary>
        /// Both read the config on every call, so a language change shows on the next draw without
        /// any cached flag.
        /// </summary>
        private static bool IsZh => LanguageCode == "zh";
        private static bool IsKo => LanguageCode == "ko";

        /// <summary>
        /// Korean text keyed by the exact English argument given to L, spaces included; an English
        /// string missing here falls back to English.
        /// </summary>
        private static readonly Dictionary<string, string> s_ko = new Dictionary<string, string>
        {
            { "   [<- -> rebind]  ", "   [<- -> 키 변경]  " },
            { "   [Y open gallery]", "   [Y 갤러리 열기]" },
            { "   [Y palette]", "   [Y 색상 팔레트]" },
            { "   [Y rebind]", "   [Y 키 변경]" },
            { " from ", " 출처 " },
            { " spawn=", " 생성=" },
            { "[Y] Clear local paint", "[Y] 로컬 페인트 지우기" },
            { "[Y] Open preset grid (12 slots)", "[Y] 프리셋 그리드 열기 (12칸)" },
            { "[Y] Request image", "[Y] 이미지 요청" },
            { "[Y] Request missing(", "[Y] 누락 이미지 요청(" },
            { "[Y] Undo last paint", "[Y] 마지막 페인트 취소" },
            { "[Y] Use solid color", "[Y] 단색 사용" },
            { "<empty>", "<비어 있음>" },
            { "<invalid>", "<잘못됨>" },
            { "<solid>", "<단색>" },
            { "Arrows select  Y apply  ESC back", "방향키 선택  Y 적용  F7 뒤로" },
            { "Avoid overlap: ", "겹침 방지: " },
            { "Back face: ", "뒷면: " },
            { "Balanced", "균형" },
            { "Brightness: ", "밝기: " },
            { "Choose image", "이미지 선택" },
            { "Choose spray image", "스프레이 이미지 선택" },
            { "Circle", "원" },
            { "Color G: ", "색상 G: " },
            { "Color B: ", "색상 B: " },
            { "Color R: ", "색상 R: " },
            { "Compress transfer: ", "전송 압축: " },
            { "Cross", "X" },
            { "Distance culling: ", "거리 컬링: " },
            { "Fastest", "가장 빠름" },
            { "Favorite color: ", "즐겨찾기 색상: " },
            { "Full ", "전체 " },
            { "Gamma: ", "감마: " },
            { "GIF frame skip: ", "GIF 프레임 건너뛰기: " },
            { "GIF max size: ", "GIF 최대 크기: " },
            { "Image max size: ", "이미지 최대 크기: " },
            { "Image: ", "이미지: " },
            { "Keep aspect: ", "비율 유지: " },
            { "Lifetime: ", "수명: " },
            { "Loose", "느슨함" },
            { "Missing: ", "누락: " },
            { "NO", "아니오" },
            { "Normal", "보통" },
            { "OFF", "끔" },
            { "ON", "켬" },
            { "Opacity: ", "불투명도: " },
            { "Overlap edge ratio: ", "겹침 가장자리 비율: " },
            { "Overlap normal similarity: ", "겹침 법선 유사도: " },
            { "Overlap size ratio: ", "겹침 크기 비율: " },
            { "Path: ", "경로: " },
            { "Press new key, ESC cancel...", "새 키를 누르세요, F7 취소..." },
            { "Pure ", "단색 " },
            { "Random rotation: ", "무작위 회전: " },
            { "Received", "받은 이미지" },
            { "Remote throttle: ", "원격 스로틀: " },
            { "Responsive", "반응형" },
            { "Send PNG as JPEG: ", "PNG를 JPEG로 전송: " },
            { "Serve files: ", "파일 제공: " },
            { "Size: ", "크기: " },
            { "Smooth", "부드러움" },
            { "solid", "단색" },
            { "Spray interval: ", "스프레이 간격: " },
            { "Spray key: ", "스프레이 키: " },
            { "Spray presets  (Y apply, Shift+Y save, Del clear, ESC back)", "스프레이 프리셋  (Y 적용, Shift+Y 저장, Backspace 삭제, F7 뒤로)" },
            { "Spray presets  (Y apply, Shift+Y save, Backspace clear, ESC back)", "스프레이 프리셋  (Y 적용, Shift+Y 저장, Backspace 삭제, F7 뒤로)" },
            { "Star", "별" },
            { "Strict", "엄격" },
            { "teammate images", "팀원 이미지" },
            { "Transfer JPEG quality: ", "전송 JPEG 품질: " },
            { "Triangle", "삼각형" },
            { "Up tabs  ←→ category  Down back  ↑↓ select  ←→ change/hold to accelerate  Y action", "↑ 탭  ←→ 분류  ↓ 뒤로  ↑↓ 선택  ←→ 변경/길게 가속  Y 실행  Ctrl 마우스" },
            { "Up/Down select  Y open/select  ESC back", "↑↓ 선택  Y 열기/선택  Backspace 상위  F7 뒤로" },
            { "Y open preset grid", "Y 프리셋 그리드 열기" },
            { "Y toggle favorite color", "Y 즐겨찾기 색상 전환" },
            { "Y use solid color  (settings in Color tab)", "Y 단색 사용  (설정은 색상 탭)" },
            { "Language: ", "언어: " }
        };

        /// <summary>
        /// One line in the file browser. Drive entries are directories with IsParent false; only
        /// the ".." entry sets IsParent, which makes BrowserActivate go up instead of opening
        /// FullPath.
        /// </summary>
        private struct BrowserEntry
        {
            internal string Name;
            internal string FullPath;
            internal bool IsDir;
            internal bool IsParent;
        }

        /// <summary>
        /// Chinese returns the second argument directly, Korean looks the English text up in s_ko,
        /// and every other language returns the English text.
        /// </summary>
        private static string L(string en, string zh)
        {
            if (IsZh)
            {
                return zh;
            }
            if (IsKo)
            {
                string value;
                if (s_ko.TryGetValue(en, out value))
                {
                    return value;
                }
            }
            return en;
        }

        /// <summary>
        /// Entry point for other code to show the missing-images grid; it does nothing until an
        /// instance has started, and errors are swallowed.
        /// </summary>
        internal static void OpenMissingList()
        {
            try
            {
                if (s_instance != null)
                {
                    s_instance.OpenMissingGrid();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// If building styles fails here, m_label stays null and OnGUIInner builds them on its
        /// first draw.
        /// </summary>
        private void Start()
        {
            s_instance = this;
            try { EnsureMenuStyles(); } catch { }
        }

        /// <summary>
        /// Builds the label, title, selected, small and favorite styles from the current skin's
        /// label, each copied from the one before and then resized and recolored. For Chinese or
        /// Korean it creates a dynamic OS font from a fallback list of names; if that throws or
        /// returns null, the styles keep the skin font. Setting m_label to null forces a full
        /// rebuild.
        /// </summary>
        private void EnsureMenuStyles()
        {
            if (m_label != null) return;
            try
            {
                m_label = new GUIStyle(GUI.skin != null ? GUI.skin.label : new GUIStyle());
                m_label.fontSize = 13;
                m_label.normal.textColor = Color.white;
                m_title = new GUIStyle(m_label);
                m_title.fontSize = 18;
                m_title.normal.textColor = new Color(0.6f, 0.9f, 1f);
                m_selected = new GUIStyle(m_label);
                m_selected.fontSize = 14;
                m_selected.normal.textColor = new Color(1f, 0.85f, 0.2f);
                m_small = new GUIStyle(m_label);
                m_small.fontSize = 12;
                m_small.normal.textColor = new Color(0.75f, 0.8f, 0.85f);
                m_favorite = new GUIStyle(m_small);
                m_favorite.fontSize = 14;
                m_favorite.normal.textColor = new Color(1f, 0.78f, 0.1f, 1f);
                if (IsZh || IsKo)
                {
                    try
                    {
                        if (IsKo)
                        {
                            m_font = Font.CreateDynamicFontFromOSFont(new[] { "Malgun Gothic", "Gulim", "Arial Unicode MS", "Arial" }, 14);
                        }
                        else
                        {
                            m_font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "Arial" }, 14);
                        }
                        if (m_font != null)
                        {
                            m_label.font = m_font;
                            m_title.font = m_font;
                            m_selected.font = m_font;
                            m_small.font = m_font;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Publishes whether any menu panel is open after this frame's input is handled, so the
        /// rest of the plugin sees the current state; the log line is written only when the value
        /// flips.
        /// </summary>
        private void Update()
        {
            UpdateMenu();
            bool menuVisible = m_browserOpen || m_colorPaletteOpen || m_presetGridOpen || m_hidePlayersOpen || m_gridOpen || m_open;
            if (menuVisible != SprayPaintPlugin.MenuOpen)
            {
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] menu open=" + menuVisible);
            }
            SprayPaintPlugin.MenuOpen = menuVisible;
        }

        /// <summary>
        /// Debounces GIF atlas rebakes: every call pushes the deadline 1.5 s ahead, so holding
        /// left/right on the atlas size row rebakes once after the last change. Empty or non-GIF
        /// selections are ignored.
        /// </summary>
        private void ScheduleGifRebake()
        {
            string file = SprayPaintPlugin.SelectedImage;
            if (string.IsNullOrEmpty(file) || !SprayDecalFactory.IsGifImage(file))
            {
                return;
            }
            m_pendingGifRebake = file;
            m_gifRebakeAt = Time.unscaledTime + 1.5f;
        }

        /// <summary>
        /// Runs from UpdateMenu whether or not the main panel is open, but not while a nested panel
        /// has input, since those branches return earlier. The pending name is cleared before the
        /// rebake starts.
        /// </summary>
        private void ProcessPendingGifRebake()
        {
            if (string.IsNullOrEmpty(m_pendingGifRebake))
            {
                return;
            }
            if (Time.unscaledTime < m_gifRebakeAt)
            {
                return;
            }
            string file = m_pendingGifRebake;
            m_pendingGifRebake = "";
            SprayDecalFactory.RebakeSelectedGifAtlas(file);
        }

        /// <summary>
        /// Up on a tab's first row hands focus to the tab strip; down on the last row wraps to the
        /// first. A row not in the current tab is treated as the first one.
        /// </summary>
        private void MoveRowVertical(int dir)
        {
            int[] rows = s_categories[m_category];
            int idx = Array.IndexOf(rows, m_row);
            if (idx < 0) idx = 0;
            if (dir < 0)
            {
                if (idx <= 0)
                {
                    m_tabFocus = true;
                    return;
                }
                m_row = rows[idx - 1];
            }
            else
            {
                m_row = rows[(idx + 1) % rows.Length];
            }
        }

        /// <summary>
        /// Snaps current to the nearest entry, ties keeping the lower index, then steps dir places
        /// with wrap-around. Example with s_lifetimes and 45: 30 and 60 are both 15 away, 30 wins,
        /// so right gives 60 and left gives 10. The array must not be empty.
        /// </summary>
        private static float CycleFloat(float[] values, float current, int dir)
        {
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < values.Length; i++)
            {
                float dist = Mathf.Abs(values[i] - current);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            best = (best + dir + values.Length) % values.Length;
            return values[best];
        }

        /// <summary>
        /// Integer twin of CycleFloat with the same nearest-then-step rule; with s_uploadRates and
        /// a stored 0 the nearest is the last entry, so right wraps to 128.
        /// </summary>
        private static int CycleInt(int[] values, int current, int dir)
        {
            int best = 0;
            int bestDist = int.MaxValue;
            for (int i = 0; i < values.Length; i++)
            {
                int dist = Mathf.Abs(values[i] - current);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            best = (best + dir + values.Length) % values.Length;
            return values[best];
        }

        /// <summary>
        /// Parses the configured menu key by name, ignoring case; an empty or unknown name falls
        /// back to F7.
        /// </summary>
        private static KeyCode MenuKeyCode()
        {
            try
            {
                if (SprayPaintPlugin.CfgMenuKey != null && !string.IsNullOrEmpty(SprayPaintPlugin.CfgMenuKey.Value))
                {
                    return (KeyCode)Enum.Parse(typeof(KeyCode), SprayPaintPlugin.CfgMenuKey.Value.Trim(), true);
                }
            }
            catch
            {
            }
            return KeyCode.F7;
        }
        /// <summary>
        /// Per-frame input for all menu panels. Escape and the menu key first close one level; then
        /// at most one nested panel handles input and the rest is skipped; otherwise the main panel
        /// processes tab focus, row movement, value changes and Y. Every exception is swallowed, so
        /// input errors never leave Update.
        /// </summary>
        private void UpdateMenu()
        {
            try
            {
                if (SprayPaintPlugin.CfgEnableMenu == null || !SprayPaintPlugin.CfgEnableMenu.Value)
                {
                    return;
                }

                // Same parse as MenuKeyCode, done locally; F7 stays when the name is empty or
                // invalid.
                KeyCode toggle = KeyCode.F7;
                try
                {
                    if (!string.IsNullOrEmpty(SprayPaintPlugin.CfgMenuKey.Value))
                    {
                        toggle = (KeyCode)Enum.Parse(typeof(KeyCode), SprayPaintPlugin.CfgMenuKey.Value.Trim(), true);
                    }
                }
                catch
                {
                }

                // Both keys back out one level; only the menu key opens the panel when everything
                // is closed.
                if (Input.GetKeyDown(toggle) || Input.GetKeyDown(KeyCode.Escape))
                {
                    // Rebind: first Esc cancels rebinding.
                    if (m_rebindRow >= 0)
                    {
                        m_rebindRow = -1;
                    }
                    // Esc backs out one level: nested panels first, main panel last.
                    else if (m_hidePlayersOpen)
                    {
                        m_hidePlayersOpen = false;
                        m_open = true;
                    }
                    else if (m_browserOpen)
                    {
                        m_browserOpen = false;
                        m_open = true;
                    }
                    else if (m_colorPaletteOpen)
                    {
                        m_colorPaletteOpen = false;
                        m_open = true;
                    }
                    else if (m_gridOpen)
                    {
                        m_gridOpen = false;
                        m_open = true;
                    }
                    else if (m_presetGridOpen)
                    {
                        // Inside the preset grid the first Escape only cancels a pending delete
                        // confirmation.
                        if (m_presetDeleteConfirm)
                        {
                            m_presetDeleteConfirm = false;
                        }
                        else
                        {
                            m_presetGridOpen = false;
                            m_open = true;
                        }
                    }
                    else if (m_open)
                    {
                        m_open = false;
                    }
                    else if (Input.GetKeyDown(toggle))
                    {
                        // Only the menu key opens the main panel.
                        m_open = true;
                        RefreshImages();
                    }
                }

                // Only the first open panel in this chain gets input this frame, in the same order
                // OnGUIInner uses to pick what it draws.
                if (m_browserOpen)
                {
                    HandleBrowser();
                    return;
                }
                if (m_colorPaletteOpen)
                {
                    HandleColorPalette();
                    return;
                }
                if (m_presetGridOpen)
                {
                    HandlePresetGrid();
                    return;
                }
                if (m_gridOpen)
                {
                    HandleGrid();
                    // Previews are warmed only while the grid is open, one file per pump.
                    PumpPreviewQueue();
                    return;
                }
                if (m_hidePlayersOpen)
                {
                    HandleHidePlayers();
                    return;
                }
                ProcessPendingGifRebake();
                if (!m_open)
                {
                    return;
                }

                // Rescans at most every 2 s; RefreshImages itself returns early while the folder
                // write time is unchanged.
                if (Time.unscaledTime >= m_nextRefresh)
                {
                    m_nextRefresh = Time.unscaledTime + 2f;
                    RefreshImages();
                }
                // While capturing a new keybind, skip normal navigation so the
                // menu cannot change while the next keypress is consumed by OnGUI.
                if (m_rebindRow >= 0)
                {
                    return;
                }

                if (m_tabFocus)
                {
                    if (Input.GetKeyDown(KeyCode.LeftArrow))
                    {
                        // Adding the length before the modulo keeps the result non-negative, so
                        // left from the first tab wraps to the last.
                        m_category = (m_category - 1 + s_categories.Length) % s_categories.Length;
                        m_row = s_categories[m_category][0];
                    }
                    if (Input.GetKeyDown(KeyCode.RightArrow))
                    {
                        m_category = (m_category + 1) % s_categories.Length;
                        m_row = s_categories[m_category][0];
                    }
                    if (Input.GetKeyDown(KeyCode.DownArrow))
                    {
                        m_tabFocus = false;
                        m_row = s_categories[m_category][0];
                    }
                }
                else
                {
                    // Vertical movement: a fresh press moves once and waits 0.4 s, then holding
                    // repeats every 0.06 s. Up wins when both arrows are held.
                    int dir = 0;
                    if (Input.GetKeyDown(KeyCode.UpArrow))
                    {
                        dir = -1;
                    }
                    else if (Input.GetKeyDown(KeyCode.DownArrow))
                    {
                        dir = 1;
                    }
                    if (dir != 0)
                    {
                        MoveRowVertical(dir);
                        m_nextVerticalRepeat = Time.unscaledTime + 0.4f;
                    }
                    else if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow))
                    {
                        int held = Input.GetKey(KeyCode.UpArrow) ? -1 : 1;
                        if (Time.unscaledTime >= m_nextVerticalRepeat)
                        {
                            MoveRowVertical(held);
                            m_nextVerticalRepeat = Time.unscaledTime + 0.06f;
                        }
                    }

                    // Horizontal edits: a fresh press calls Change with the normal step and waits
                    // 0.35 s; holding then repeats with fast set every 0.06 s, and many rows
                    // multiply their step when fast.
                    int value = 0;
                    if (Input.GetKey(KeyCode.LeftArrow))
                    {
                        value = -1;
                    }
                    else if (Input.GetKey(KeyCode.RightArrow))
                    {
                        value = 1;
                    }
                    if (value != 0)
                    {
                        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow))
                        {
                            Change(value);
                            m_nextRepeat = Time.unscaledTime + 0.35f;
                        }
                        else if (Time.unscaledTime >= m_nextRepeat)
                        {
                            Change(value, true);
                            m_nextRepeat = Time.unscaledTime + 0.06f;
                        }
                    }
                }
                // Y acts on the highlighted row even while the tab strip has focus.
                if (Input.GetKeyDown(KeyCode.Y))
                {
                    Activate();
                }
                // Home/End are convenient only on this utility row.
                if (m_row == RowImage)
                {
                    if (Input.GetKeyDown(KeyCode.Home))
                    {
                        SelectImageAt(0);
                    }
                    if (Input.GetKeyDown(KeyCode.End))
                    {
                        SelectImageAt(m_images.Count - 1);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills m_images with image file names from the spray folder, sorted ignoring case. Errors
        /// are swallowed and leave whatever was collected so far.
        /// </summary>
        private void RefreshImages()
        {
            try
            {
                // Skip the expensive directory scan while the folder is
                // unchanged; still picks up newly received or removed files.
                System.DateTime stamp = Directory.GetLastWriteTimeUtc(SprayPaintPlugin.SprayFolder);
                // An unchanged stamp skips the scan only when the list already has entries; an
                // empty list always rescans.
                if (stamp == m_lastSprayFolderStamp && m_images.Count > 0)
                {
                    return;
                }
                m_lastSprayFolderStamp = stamp;
                // Cleared before the existence check, so a missing folder yields an empty list.
                m_images.Clear();
                if (Directory.Exists(SprayPaintPlugin.SprayFolder))
                {
                    string[] files = Directory.GetFiles(SprayPaintPlugin.SprayFolder);
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (SprayFileTransfer.IsImageFile(files[i]))
                        {
                            string name = Path.GetFileName(files[i]);
                            // Unless received images are allowed in the main gallery, a file is
                            // hidden when the received folder holds a file of the same name, size
                            // and write time.
                            if (!SprayPaintPlugin.CfgShowReceivedInMainGallery.Value)
                            {
                                string twin = Path.Combine(SprayPaintPlugin.ReceivedFolder, name);
                                if (File.Exists(twin) && IsSameFile(files[i], twin))
                                {
                                    continue;
                                }
                            }
                            m_images.Add(name);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats two files as the same when length and last-write time match; contents are not
        /// read, and any I/O error returns false.
        /// </summary>
        private static bool IsSameFile(string a, string b)
        {
            try
            {
                FileInfo fa = new FileInfo(a);
                FileInfo fb = new FileInfo(b);
                return fa.Length == fb.Length && fa.LastWriteTimeUtc == fb.LastWriteTimeUtc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Left/right handler for the highlighted row; direction is -1 or 1 and fast is set by
        /// held-key repeats. Numeric rows clamp to a fixed range, list rows step through a choice
        /// array with wrap-around, and toggles ignore direction. Almost every case saves the config
        /// at once.
        /// </summary>
        private void Change(int direction, bool fast = false)
        {
            switch (m_row)
            {
                case RowImage:
                    CycleImage(direction);
                    break;
                case RowSize:
                {
                    // Guarding min and max keeps the clamp range valid even if the config holds a
                    // max below the min. Example: a 0.01 step moves 0.01 per press and 0.05 per
                    // fast repeat.
                    float min = Mathf.Max(0.01f, SprayPaintPlugin.CfgMinSize.Value);
                    float max = Mathf.Max(min + 0.01f, SprayPaintPlugin.CfgMaxSize.Value);
                    float step = Mathf.Max(0.005f, SprayPaintPlugin.CfgSizeStep.Value) * (fast ? 5f : 1f);
                    SprayPaintPlugin.CfgSize.Value = Mathf.Clamp(SprayPaintPlugin.CfgSize.Value + direction * step, min, max);
                    Save();
                    break;
                }
                case RowAspect:
                    SprayPaintPlugin.CfgKeepAspect.Value = !SprayPaintPlugin.CfgKeepAspect.Value;
                    Save();
                    break;
                case RowColor:
                    CycleColor(direction);
                    break;
                case RowCullEnabled:
                    SprayPaintPlugin.CfgCullFarDecals.Value = !SprayPaintPlugin.CfgCullFarDecals.Value;
                    Save();
                    break;
                case RowDoubleSided:
                    SprayPaintPlugin.CfgDoubleSided.Value = !SprayPaintPlugin.CfgDoubleSided.Value;
                    SprayDecalFactory.RefreshBackFaces();
                    Save();
                    break;
                case RowCullDistance:
                    SprayPaintPlugin.CfgCullDistance.Value = Mathf.Clamp(SprayPaintPlugin.CfgCullDistance.Value + direction * (fast ? 5f : 1f), 1f, 50f);
                    Save();
                    break;
                case RowShape:
                    // Seven shapes, 0 to 6, matching ShapeName; adding 7 before the modulo makes
                    // left from 0 land on 6.
                    SprayPaintPlugin.CfgShape.Value = (SprayPaintPlugin.CfgShape.Value + direction + 7) % 7;
                    Save();
                    break;
                case RowColorR:
                case RowColorG:
                case RowColorB:
                    ChangeColorChannel(m_row, direction, fast);
                    break;
                case RowBrightness:
                    SprayPaintPlugin.CfgImageBrightness.Value = Mathf.Clamp(SprayPaintPlugin.CfgImageBrightness.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    // These two rows clear both the static image cache and the decoded GIF cache;
                    // the static rows below clear only the static cache and the GIF rows clear
                    // neither.
                    SprayDecalFactory.InvalidateStaticImageCache();
                    GifDecoder.ClearCache();
                    Save();
                    break;
                case RowGamma:
                    SprayPaintPlugin.CfgImageGamma.Value = Mathf.Clamp(SprayPaintPlugin.CfgImageGamma.Value + direction * 0.1f * (fast ? 4f : 1f), 0.5f, 2.5f);
                    SprayDecalFactory.InvalidateStaticImageCache();
                    GifDecoder.ClearCache();
                    Save();
                    break;
                case RowOpacity:
                    SprayPaintPlugin.CfgOpacity.Value = Mathf.Clamp(SprayPaintPlugin.CfgOpacity.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    Save();
                    break;
                case RowLifetime:
                    SprayPaintPlugin.CfgLifetime.Value = CycleFloat(s_lifetimes, SprayPaintPlugin.CfgLifetime.Value, direction);
                    Save();
                    break;
                case RowGroundSingleSided:
                    SprayPaintPlugin.CfgGroundSingleSided.Value = !SprayPaintPlugin.CfgGroundSingleSided.Value;
                    SprayDecalFactory.RefreshBackFaces();
                    Save();
                    break;
                case RowMaxDecals:
                    SprayPaintPlugin.CfgMaxDecals.Value = CycleInt(s_maxDecals, SprayPaintPlugin.CfgMaxDecals.Value, direction);
                    Save();
                    break;
                case RowInterval:
                    SprayPaintPlugin.CfgInterval.Value = CycleFloat(s_intervals, SprayPaintPlugin.CfgInterval.Value, direction);
                    Save();
                    break;
                case RowRotation:
                    SprayPaintPlugin.CfgRandomRotation.Value = !SprayPaintPlugin.CfgRandomRotation.Value;
                    Save();
                    break;
                case RowNetwork:
                    SprayPaintPlugin.CfgNetwork.Value = !SprayPaintPlugin.CfgNetwork.Value;
                    Save();
                    break;
                case RowMultiplayerMaster:
                    SprayPaintPlugin.CfgMultiplayerEnabled.Value = !SprayPaintPlugin.CfgMultiplayerEnabled.Value;
                    // Turning multiplayer off also releases remote decals and resets the transfer
                    // session; turning it on only flips the flag.
                    if (!SprayPaintPlugin.CfgMultiplayerEnabled.Value)
                    {
                        SprayDecalFactory.ReleaseAllRemote();
                        SprayFileTransfer.ResetSession();
                    }
                    Save();
                    break;
                case RowAutoDownload:
                    SprayPaintPlugin.CfgAutoDownload.Value = !SprayPaintPlugin.CfgAutoDownload.Value;
                    Save();
                    break;
                case RowServeFiles:
                    SprayPaintPlugin.CfgServeFiles.Value = !SprayPaintPlugin.CfgServeFiles.Value;
                    Save();
                    break;
                case RowUploadLimit:
                    SprayPaintPlugin.CfgUploadLimitKB.Value = CycleInt(s_uploadRates, SprayPaintPlugin.CfgUploadLimitKB.Value, direction);
                    Save();
                    break;
                case RowPerPlayerUpload:
                    SprayPaintPlugin.CfgPerPlayerUpload.Value = !SprayPaintPlugin.CfgPerPlayerUpload.Value;
                    Save();
                    break;
                case RowRemoteGifBudget:
                    SprayPaintPlugin.CfgMaxVisibleRemoteGifs.Value = CycleInt(s_remoteGifBudget, SprayPaintPlugin.CfgMaxVisibleRemoteGifs.Value, direction);
                    Save();
                    break;
                case RowRemoteScale:
                    SprayPaintPlugin.CfgRemoteSizeMeters.Value = CycleFloat(s_remoteSizes, SprayPaintPlugin.CfgRemoteSizeMeters.Value, direction);
                    Save();
                    break;
                case RowStaticBrightness:
                    SprayPaintPlugin.CfgStaticBrightness.Value = Mathf.Clamp(SprayPaintPlugin.CfgStaticBrightness.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    SprayDecalFactory.InvalidateStaticImageCache();
                    Save();
                    break;
                case RowStaticGamma:
                    SprayPaintPlugin.CfgStaticGamma.Value = Mathf.Clamp(SprayPaintPlugin.CfgStaticGamma.Value + direction * 0.1f * (fast ? 4f : 1f), 0.5f, 2.5f);
                    SprayDecalFactory.InvalidateStaticImageCache();
                    Save();
                    break;
                case RowStaticOpacity:
                    SprayPaintPlugin.CfgStaticOpacity.Value = Mathf.Clamp(SprayPaintPlugin.CfgStaticOpacity.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    Save();
                    break;
                case RowGifBrightness:
                    SprayPaintPlugin.CfgGifBrightness.Value = Mathf.Clamp(SprayPaintPlugin.CfgGifBrightness.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    Save();
                    break;
                case RowGifGamma:
                    SprayPaintPlugin.CfgGifGamma.Value = Mathf.Clamp(SprayPaintPlugin.CfgGifGamma.Value + direction * 0.1f * (fast ? 4f : 1f), 0.5f, 2.5f);
                    Save();
                    break;
                case RowGifOpacity:
                    SprayPaintPlugin.CfgGifOpacity.Value = Mathf.Clamp(SprayPaintPlugin.CfgGifOpacity.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    Save();
                    break;
                case RowPureBrightness:
                    // Solid-color brightness may reach 0 and go up to 2, unlike the other
                    // brightness rows, which stay within 0.05..1.
                    SprayPaintPlugin.CfgPureBrightness.Value = Mathf.Clamp(SprayPaintPlugin.CfgPureBrightness.Value + direction * 0.05f * (fast ? 4f : 1f), 0f, 2f);
                    Save();
                    break;
                case RowPureGamma:
                    SprayPaintPlugin.CfgPureGamma.Value = Mathf.Clamp(SprayPaintPlugin.CfgPureGamma.Value + direction * 0.1f * (fast ? 4f : 1f), 0.5f, 2.5f);
                    Save();
                    break;
                case RowPureOpacity:
                    SprayPaintPlugin.CfgPureOpacity.Value = Mathf.Clamp(SprayPaintPlugin.CfgPureOpacity.Value + direction * 0.05f * (fast ? 4f : 1f), 0.05f, 1f);
                    Save();
                    break;
                case RowMenuOpacity:
                    SprayPaintPlugin.CfgMenuOpacity.Value = Mathf.Clamp(SprayPaintPlugin.CfgMenuOpacity.Value + direction * 0.05f * (fast ? 4f : 1f), 0f, 1f);
                    Save();
                    break;
                // Moves the panel in 10-unit steps; fast repeats keep the same step.
                case RowMenuX:
                    MoveMenuBy(direction * 10f, 0);
                    break;
                case RowMenuY:
                    MoveMenuBy(0, direction * 10f);
                    break;
                // Left/right only drops the reset confirmation flag; the reset itself runs from
                // Activate.
                case RowResetDefaults:
                    m_confirmReset = false;
                    break;
                case RowSpraySound:
                    SprayPaintPlugin.CfgSpraySound.Value = !SprayPaintPlugin.CfgSpraySound.Value;
                    Save();
                    break;
                // Cycles en, zh, ko and back to en, then nulls the styles so EnsureMenuStyles
                // rebuilds them with the matching font.
                case RowLanguage:
                {
                    string cur = LanguageCode;
                    cur = cur == "en" ? "zh" : cur == "zh" ? "ko" : "en";
                    SprayPaintPlugin.CfgLanguage.Value = cur;
                    m_label = null;
                    m_title = null;
                    m_selected = null;
                    m_small = null;
                    m_font = null;
                    EnsureMenuStyles();
                    Save();
                    break;
                }
                case RowAvoidOverlap:
                    SprayPaintPlugin.CfgAvoidOverlap.Value = !SprayPaintPlugin.CfgAvoidOverlap.Value;
                    Save();
                    break;
                case RowMaxTexture:
                {
                    // Index-based cycling: a stored value missing from the list gives index -1,
                    // raised to 0, so a stored 300 counts as the first entry and right moves it to
                    // 128. Unlike CycleInt, nothing snaps to the nearest value.
                    int i = Mathf.Max(0, Array.IndexOf(s_textureSizes, SprayPaintPlugin.CfgMaxTextureSize.Value));
                    i = (i + direction + s_textureSizes.Length) % s_textureSizes.Length;
                    SprayPaintPlugin.CfgMaxTextureSize.Value = s_textureSizes[i];
                    SprayDecalFactory.InvalidateStaticImageCache();
                    Save();
                    break;
                }
                case RowStaticBC7:
                    SprayPaintPlugin.CfgStaticUseBC7.Value = !SprayPaintPlugin.CfgStaticUseBC7.Value;
                    SprayDecalFactory.InvalidateStaticImageCache();
                    Save();
                    break;
                case RowStaticBC7Max:
                {
                    int i = Mathf.Max(0, Array.IndexOf(s_staticBc7Sizes, SprayPaintPlugin.CfgStaticBC7MaxSize.Value));
                    i = (i + direction + s_staticBc7Sizes.Length) % s_staticBc7Sizes.Length;
                    SprayPaintPlugin.CfgStaticBC7MaxSize.Value = s_staticBc7Sizes[i];
                    SprayDecalFactory.InvalidateStaticImageCache();
                    Save();
                    break;
                }
                case RowAtlasBC7:
                    SprayPaintPlugin.CfgAtlasUseBC7.Value = !SprayPaintPlugin.CfgAtlasUseBC7.Value;
                    Save();
                    break;
                case RowAtlasBC7Quality:
                {
                    int i = Mathf.Max(0, Array.IndexOf(s_atlasBc7Flags, SprayPaintPlugin.CfgAtlasBC7Flags.Value));
                    i = (i + direction + s_atlasBc7Flags.Length) % s_atlasBc7Flags.Length;
                    SprayPaintPlugin.CfgAtlasBC7Flags.Value = s_atlasBc7Flags[i];
                    Save();
                    break;
                }
                case RowAtlasMaxSize:
                {
                    int i = Mathf.Max(0, Array.IndexOf(s_atlasSizes, SprayPaintPlugin.CfgAtlasMaxSize.Value));
                    i = (i + direction + s_atlasSizes.Length) % s_atlasSizes.Length;
                    SprayPaintPlugin.CfgAtlasMaxSize.Value = s_atlasSizes[i];
                    // Atlas size changes also queue a delayed rebake of the selected GIF.
                    ScheduleGifRebake();
                    Save();
                    break;
                }
                case RowCompressTransfer:
                    SprayPaintPlugin.CfgCompressTransfer.Value = !SprayPaintPlugin.CfgCompressTransfer.Value;
                    Save();
                    break;
                case RowReceiveDimension:
                    SprayPaintPlugin.CfgMaxReceiveImageDimension.Value = CycleInt(s_receiveDimensions, SprayPaintPlugin.CfgMaxReceiveImageDimension.Value, direction);
                    Save();
                    break;
                case RowMaxDownloadMB:
                    SprayPaintPlugin.CfgMaxDownloadMB.Value = CycleInt(s_downloadSizes, SprayPaintPlugin.CfgMaxDownloadMB.Value, direction);
                    Save();
                    break;
                case RowRemoteSpraySize:
                    SprayPaintPlugin.CfgRemoteSpraySize.Value = CycleFloat(s_remoteSizes, SprayPaintPlugin.CfgRemoteSpraySize.Value, direction);
                    Save();
                    break;
                case RowShowMissingPlaceholder:
                    SprayPaintPlugin.CfgShowMissingPlaceholder.Value = !SprayPaintPlugin.CfgShowMissingPlaceholder.Value;
                    Save();
                    break;
                case RowSteamP2P:
                    SprayPaintPlugin.CfgSteamP2P.Value = !SprayPaintPlugin.CfgSteamP2P.Value;
                    Save();
                    break;
                // Toggles the paused state held by the transfer code; no config entry is written
                // here.
                case RowPauseDownload:
                    SprayFileTransfer.ToggleDownloadsPaused();
                    break;
                case RowRemoteMaxPerPlayer:
                    SprayPaintPlugin.CfgRemoteMaxPerPlayer.Value = CycleInt(s_remoteMaxPerPlayer, SprayPaintPlugin.CfgRemoteMaxPerPlayer.Value, direction);
                    Save();
                    break;
                case RowRemoteLifetime:
                    SprayPaintPlugin.CfgRemoteLifetime.Value = CycleFloat(s_remoteLifetimes, SprayPaintPlugin.CfgRemoteLifetime.Value, direction);
                    Save();
                    break;
                case RowSenderMaxUniqueImages:
                    SprayPaintPlugin.CfgSenderMaxUniqueImages.Value = CycleInt(s_senderMaxUnique, SprayPaintPlugin.CfgSenderMaxUniqueImages.Value, direction);
                    Save();
                    break;
                case RowPreferBakedAtlas:
                    // Ignores direction: each press moves 0, 1, 2 and back to 0, shown as off,
                    // auto and on.
                    SprayPaintPlugin.CfgAtlasMode.Value = (SprayPaintPlugin.CfgAtlasMode.Value + 1) % 3;
                    Save();
                    break;
                case RowHostAllowTransfer:
                    // Only the host can change this; for other players the row does nothing.
                    if (SNetwork.SNet.IsMaster)
                    {
                        SprayPaintPlugin.CfgHostAllowTransfer.Value = !SprayPaintPlugin.CfgHostAllowTransfer.Value;
                        Save();
                    }
                    break;
                case RowTransferMaxSize:
                {
                    int i = Mathf.Max(0, Array.IndexOf(s_transferSizes, SprayPaintPlugin.CfgTransferMaxTextureSize.Value));
                    i = (i + direction + s_transferSizes.Length) % s_transferSizes.Length;
                    SprayPaintPlugin.CfgTransferMaxTextureSize.Value = s_transferSizes[i];
                    Save();
                    break;
                }
                case RowRemoteThrottle:
                    SprayPaintPlugin.CfgRemoteThrottle.Value = !SprayPaintPlugin.CfgRemoteThrottle.Value;
                    Save();
                    break;
                case RowTransferJpegQuality:
                    // Steps of 5, or 10 when fast, kept within 10..100.
                    SprayPaintPlugin.CfgTransferJpegQuality.Value = Mathf.Clamp(SprayPaintPlugin.CfgTransferJpegQuality.Value + direction * (fast ? 10 : 5), 10, 100);
                    Save();
                    break;
                case RowTransferPngAsJpeg:
                    SprayPaintPlugin.CfgTransferPngAsJpeg.Value = !SprayPaintPlugin.CfgTransferPngAsJpeg.Value;
                    Save();
                    break;
                case RowOverlapDistance:
                    SprayPaintPlugin.CfgOverlapDistance.Value = Mathf.Clamp(SprayPaintPlugin.CfgOverlapDistance.Value + direction * (fast ? 0.05f : 0.01f), 0f, 2f);
                    Save();
                    break;
                case RowOverlapSizeRatio:
                    SprayPaintPlugin.CfgOverlapSizeRatio.Value = Mathf.Clamp(SprayPaintPlugin.CfgOverlapSizeRatio.Value + direction * (fast ? 0.1f : 0.05f), 0f, 1f);
                    Save();
                    break;
                case RowOverlapEdgeRatio:
                    SprayPaintPlugin.CfgOverlapEdgeRatio.Value = Mathf.Clamp(SprayPaintPlugin.CfgOverlapEdgeRatio.Value + direction * (fast ? 0.1f : 0.05f), 0.1f, 1f);
                    Save();
                    break;
                case RowOverlapNormal:
                    SprayPaintPlugin.CfgOverlapNormalDot.Value = Mathf.Clamp(SprayPaintPlugin.CfgOverlapNormalDot.Value + direction * (fast ? 0.05f : 0.01f), 0.5f, 0.999f);
                    Save();
                    break;
                case RowRemoteChunks:
                    // Five positions, off plus four throttle presets, wrapping in both directions.
                    ApplyThrottlePreset(NextThrottlePreset(direction));
                    Save();
                    break;
                case RowOverlapPreset:
                    // Four positions, off plus three overlap presets; adding 4 makes left from off
                    // wrap to Strict.
                    ApplyOverlapPreset((CurrentOverlapPreset() + direction + 4) % 4);
                    Save();
                    break;
            }
        }

        /// <summary>
        /// Y handler. Key-binding rows start capture in OnGUIInner; gallery, palette, preset and
        /// teammate rows open nested panels; a few rows toggle. Rows with no case here ignore Y.
        /// </summary>
        private void Activate()
        {
            switch (m_row)
            {
                    case RowImage:
                        OpenGrid();
                        return;
                    case RowReceivedGallery:
                        OpenReceivedGrid();
                        return;
                    case RowSprayKey:
                        m_rebindRow = m_row;
                        return;
                    case RowColor:
                        OpenColorPalette();
                        return;
                    case RowPresetPanel:
                        // Opening the preset grid hides the main panel and resets the highlight
                        // and any pending delete.
                        m_presetGridOpen = true;
                        m_presetGridIndex = 0;
                        m_presetDeleteConfirm = false;
                        m_open = false;
                        return;
                    case RowUsePureColor:
                        // Switching solid color on also clears the selected image; switching it
                        // off leaves the image setting as it is.
                        SprayPaintPlugin.CfgPureColorMode.Value = !SprayPaintPlugin.CfgPureColorMode.Value;
                        if (SprayPaintPlugin.CfgPureColorMode.Value)
                        {
                            SprayPaintPlugin.CfgImageFile.Value = "";
                        }
                        Save();
                        return;
                    case RowFavoriteColor:
                        ToggleFavoriteColor();
                        return;
                    case RowRequest:
                    case RowClear:
                    case RowUndo:
                        m_rebindRow = m_row;
                        return;
                    case RowResetDefaults:
                        ResetAllSettings();
                        return;
                    // With files missing it lists them; with none it sends a request for the
                    // current image instead.
                    case RowMissingList:
                        if (SprayFileTransfer.MissingCount > 0)
                        {
                            OpenMissingGrid();
                        }
                        else
                        {
                            SprayFileTransfer.RequestCurrent();
                        }
                        return;
                    case RowHideRemotePlayers:
                        OpenHidePlayersMenu();
                        return;
                    case RowPerPlayerUpload:
                        SprayPaintPlugin.CfgPerPlayerUpload.Value = !SprayPaintPlugin.CfgPerPlayerUpload.Value;
                        Save();
                        return;
                    // On these rows Y rebinds the key; left/right on the multiplayer row toggles
                    // the feature itself.
                    case RowMultiplayerMaster:
                    case RowClearLocal:
                    case RowClearRemote:
                        m_rebindRow = m_row;
                        return;
            }
        }

        /// <summary>
        /// Chooses the list the grid shows: missing files, received files, or the main spray
        /// folder.
        /// </summary>
        private List<string> GridItems()
        {
            if (m_missingMode) return m_missingItems;
            return m_receivedMode ? m_receivedImages : m_images;
        }

        /// <summary>
        /// Number of leading grid cells that hold no image; GridImageAt returns null for them, and
        /// SelectGridImage and DrawGrid treat a null item as the solid-color cell. It is zero, so
        /// every cell maps to a list entry.
        /// </summary>
        private int GridOffset()
        {
            return 0;
        }

        private int GridCount()
        {
            return GridItems().Count + GridOffset();
        }

        /// <summary>
        /// Returns null for offset cells and for indices outside the list.
        /// </summary>
        private string GridImageAt(int index)
        {
            int offset = GridOffset();
            if (index < offset)
            {
                return null;
            }
            int imgIdx = index - offset;
            List<string> items = GridItems();
            if (imgIdx < 0 || imgIdx >= items.Count)
            {
                return null;
            }
            return items[imgIdx];
        }

        /// <summary>
        /// Parallel lists: the id and display name of one teammate share an index.
        /// </summary>
        private readonly List<ulong> m_hidePlayerIds = new List<ulong>();
        private readonly List<string> m_hidePlayerNames = new List<string>();

        /// <summary>
        /// The list is rebuilt each time the panel opens, starting on the first entry.
        /// </summary>
        private void OpenHidePlayersMenu()
        {
            RefreshHidePlayers();
            m_hidePlayerIndex = 0;
            m_hidePlayersOpen = true;
            m_open = false;
        }
        /// <summary>
        /// Collects each other player in the level once, skipping the local player, agents without
        /// an owner and zero ids; a player without a nickname is listed by number. An exception
        /// ends the scan and keeps the players gathered so far.
        /// </summary>
        private void RefreshHidePlayers()
        {
            m_hidePlayerIds.Clear();
            m_hidePlayerNames.Clear();
            try
            {
                ulong localLookup = 0UL;
                Player.PlayerAgent local = Player.PlayerManager.GetLocalPlayerAgent();
                if (local != null && local.Owner != null)
                {
                    localLookup = local.Owner.Lookup;
                }
                Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> agents = Player.PlayerManager.PlayerAgentsInLevel;
                if (agents == null)
                {
                    return;
                }
                for (int i = 0; i < agents.Count; i++)
                {
                    Player.PlayerAgent agent = agents[i];
                    if (agent == null || agent.Owner == null)
                    {
                        continue;
                    }
                    ulong lookup = agent.Owner.Lookup;
                    if (lookup == 0UL || lookup == localLookup || m_hidePlayerIds.Contains(lookup))
                    {
                        continue;
                    }
                    string name = agent.Owner.NickName;
                    if (string.IsNullOrEmpty(name))
                    {
                        name = "Player " + lookup.ToString();
                    }
                    m_hidePlayerIds.Add(lookup);
                    m_hidePlayerNames.Add(name);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Up/down wrap around the list; Y flips the highlighted player between hidden and visible,
        /// updates their decals and saves the set; Backspace returns to the main panel.
        /// </summary>
        private void HandleHidePlayers()
        {
            try
            {
                if (Input.GetKeyDown(KeyCode.UpArrow))
                {
                    m_hidePlayerIndex--;
                }
                if (Input.GetKeyDown(KeyCode.DownArrow))
                {
                    m_hidePlayerIndex++;
                }
                int count = m_hidePlayerIds.Count;
                if (count > 0)
                {
                    // The double modulo keeps the index non-negative: with 3 players, -1 becomes
                    // ((-1 % 3) + 3) % 3 = 2.
                    m_hidePlayerIndex = (m_hidePlayerIndex % count + count) % count;
                }
                else
                {
                    m_hidePlayerIndex = 0;
                }
                if (Input.GetKeyDown(KeyCode.Y) && count > 0)
                {
                    ulong lookup = m_hidePlayerIds[m_hidePlayerIndex];
                    if (SprayPaintPlugin.HiddenRemotePlayers.Contains(lookup))
                    {
                        SprayPaintPlugin.HiddenRemotePlayers.Remove(lookup);
                        SprayDecalFactory.SetRemoteOwnerVisible(lookup, true);
                    }
                    else
                    {
                        SprayPaintPlugin.HiddenRemotePlayers.Add(lookup);
                        SprayDecalFactory.SetRemoteOwnerVisible(lookup, false);
                    }
                    SprayPaintPlugin.SaveHiddenRemotePlayers();
                }
                if (Input.GetKeyDown(KeyCode.Backspace))
                {
                    m_hidePlayersOpen = false;
                    m_open = true;
                }
            }
            catch
            {
            }
        }

        private void DrawHidePlayers()
        {
            try
            {
                int count = m_hidePlayerIds.Count;
                // Height grows 30 units per player and keeps room for one row when the list is
                // empty.
                Rect panel = SubmenuPanel(560f, 150f + Mathf.Max(1, count) * 30f);
                DrawPanel(panel);
                GUI.Label(new Rect(panel.x + 12f, panel.y + 8f, panel.width - 24f, 24f), L("Hide specific teammates", "隐藏指定队友"), m_title);
                GUI.Label(new Rect(panel.x + 12f, panel.y + 34f, panel.width - 24f, 20f), L("Up/Down select   Y toggle   ESC back", "上下选择   Y 切换   ESC 返回"), m_small);
                if (count == 0)
                {
                    GUI.Label(new Rect(panel.x + 12f, panel.y + 70f, panel.width - 24f, 24f), L("No teammates in this lobby", "当前大厅没有队友"), m_small);
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    ulong lookup = m_hidePlayerIds[i];
                    bool hidden = SprayPaintPlugin.HiddenRemotePlayers.Contains(lookup);
                    string prefix = i == m_hidePlayerIndex ? "> " : "  ";
                    string text = prefix + m_hidePlayerNames[i] + "   " + (hidden ? L("HIDDEN", "已隐藏") : L("VISIBLE", "显示中"));
                    GUI.Label(new Rect(panel.x + 12f, panel.y + 62f + i * 30f, panel.width - 24f, 24f), text, i == m_hidePlayerIndex ? m_selected : m_label);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the received folder in the grid and queues previews for all its files in list
        /// order.
        /// </summary>
        private void OpenReceivedGrid()
        {
            RefreshReceivedImages();
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] received gallery folder=" + SprayPaintPlugin.ReceivedFolder + " files=" + m_receivedImages.Count);
            m_receivedMode = true;
            m_missingMode = false;
            m_gridIndex = 0;
            m_gridPage = 0;
            m_previewQueue.Clear();
            for (int i = 0; i < m_receivedImages.Count; i++)
            {
                m_previewQueue.Enqueue(m_receivedImages[i]);
            }
            m_gridOpen = true;
            m_open = false;
        }

        /// <summary>
        /// Same stamp-based skip as RefreshImages; it also records each file's source label for the
        /// grid captions.
        /// </summary>
        private void RefreshReceivedImages()
        {
            try
            {
                System.DateTime stamp = Directory.GetLastWriteTimeUtc(SprayPaintPlugin.ReceivedFolder);
                if (stamp == m_lastReceivedFolderStamp && m_receivedImages.Count > 0)
                {
                    return;
                }
                m_lastReceivedFolderStamp = stamp;
                m_receivedImages.Clear();
                m_receivedSources.Clear();
                if (Directory.Exists(SprayPaintPlugin.ReceivedFolder))
                {
                    string[] files = Directory.GetFiles(SprayPaintPlugin.ReceivedFolder);
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (SprayFileTransfer.IsImageFile(files[i]))
                        {
                            string name = Path.GetFileName(files[i]);
                            m_receivedImages.Add(name);
                            m_receivedSources[name] = SprayPaintPlugin.GetImageSource(name);
                        }
                    }
                }
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] refresh received=" + m_receivedImages.Count);
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] refresh received failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists the currently missing files from a snapshot, skipping empty names and storing a
        /// null hash as an empty string. No previews are queued for these entries.
        /// </summary>
        private void OpenMissingGrid()
        {
            m_missingMode = true;
            m_receivedMode = false;
            m_missingItems.Clear();
            m_missingHashes.Clear();
            List<System.Collections.Generic.KeyValuePair<string, string>> snap = SprayFileTransfer.MissingSnapshot();
            for (int i = 0; i < snap.Count; i++)
            {
                string name = snap[i].Key;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                m_missingItems.Add(name);
                m_missingHashes[name] = snap[i].Value ?? "";
            }
            m_missingItems.Sort(StringComparer.OrdinalIgnoreCase);
            m_gridIndex = 0;
            m_gridPage = 0;
            m_previewQueue.Clear();
            m_gridOpen = true;
            m_open = false;
        }

        /// <summary>
        /// Opens the main gallery on the page holding the selected image. ImagePosition is 1-based
        /// and 0 when nothing matches, so subtracting one and clamping lands on the first cell in
        /// that case. Example: position 18 gives index 17 on page 1.
        /// </summary>
        private void OpenGrid()
        {
            m_receivedMode = false;
            m_missingMode = false;
            RefreshImages();
            m_gridIndex = Mathf.Clamp(ImagePosition() - 1, 0, Mathf.Max(0, m_images.Count - 1));
            m_gridPage = m_gridIndex / GridPageSize;
            m_previewQueue.Clear();
            for (int i = 0; i < m_images.Count; i++)
            {
                m_previewQueue.Enqueue(m_images[i]);
            }
            m_gridOpen = true;
            m_open = false;
        }

        /// <summary>
        /// Grid navigation: left/right cross page edges, up/down move one row of five, and the
        /// index is then clamped and the page recomputed from it. Y selects, and R switches between
        /// the main and received galleries; from the missing list R opens the received gallery.
        /// </summary>
        private void HandleGrid()
        {
            // Ceiling division: 31 items at 15 per page give 3 pages, and an empty list still
            // counts one page.
            int pageCount = Mathf.Max(1, (GridCount() + GridPageSize - 1) / GridPageSize);

            // Q/E switch gallery pages without moving onto every skipped item.
            if (Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.PageUp)) SwitchGridPage(-1);
            if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.PageDown)) SwitchGridPage(1);
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                // Left on a page's first cell jumps to the last cell of the previous page.
                // Example: index 15 on page 1 becomes index 14 on page 0.
                if (m_gridIndex % GridPageSize == 0 && m_gridPage > 0)
                {
                    m_gridPage--;
                    m_gridIndex = Mathf.Min((m_gridPage + 1) * GridPageSize - 1, GridCount() - 1);
                }
                else m_gridIndex--;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // 14 is the last cell of a page, GridPageSize minus one; right there opens the
                // next page at its first cell.
                if (m_gridIndex % GridPageSize == 14 && m_gridPage < pageCount - 1)
                {
                    m_gridPage++;
                    m_gridIndex = m_gridPage * GridPageSize;
                }
                else m_gridIndex++;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow)) m_gridIndex -= GridColumns;
            if (Input.GetKeyDown(KeyCode.DownArrow)) m_gridIndex += GridColumns;
            m_gridPage = Mathf.Clamp(m_gridPage, 0, pageCount - 1);
            m_gridIndex = Mathf.Clamp(m_gridIndex, 0, Mathf.Max(0, GridCount() - 1));
            // Recomputing the page after clamping keeps the highlighted cell on the visible page.
            m_gridPage = m_gridIndex / GridPageSize;
            if (Input.GetKeyDown(KeyCode.Y))
            {
                SelectGridImage();
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                m_gridOpen = false;
                if (m_receivedMode) OpenGrid(); else OpenReceivedGrid();
            }
        }

        /// <summary>
        /// Jumps to the first cell of the page and queues that page's previews first.
        /// </summary>
        private void SwitchGridPage(int delta)
        {
            int pageCount = Mathf.Max(1, (GridCount() + GridPageSize - 1) / GridPageSize);
            m_gridPage = Mathf.Clamp(m_gridPage + delta, 0, pageCount - 1);
            // Clamping covers a short last page; an empty list stays at index 0.
            m_gridIndex = Mathf.Clamp(m_gridPage * GridPageSize, 0, Mathf.Max(0, GridCount() - 1));
            m_previewQueue.Clear();
            int start = m_gridPage * GridPageSize;
            for (int i = start; i < Mathf.Min(GridCount(), start + GridPageSize); i++) m_previewQueue.Enqueue(GridImageAt(i));
            // Off-page items follow in index order, so every item in the list is queued exactly
            // once.
            for (int i = 0; i < GridCount(); i++) if (i < start || i >= start + GridPageSize) m_previewQueue.Enqueue(GridImageAt(i));
        }

        /// <summary>
        /// Applies Y in the grid. A cell without an image opens the color palette with the current
        /// color highlighted; in the missing list it requests that file and keeps the grid open;
        /// otherwise it selects the file, leaves solid-color mode and returns to the main panel.
        /// </summary>
        private void SelectGridImage()
        {
            if (m_gridIndex < 0 || m_gridIndex >= GridCount())
            {
                return;
            }
            string file = GridImageAt(m_gridIndex);
            if (string.IsNullOrEmpty(file))
            {
                m_colorPaletteOpen = true;
                m_gridOpen = false;
                m_colorIndex = 0;
                Color current;
                if (ColorUtility.TryParseHtmlString(SprayPaintPlugin.CfgColor.Value, out current))
                {
                    List<string> colors = AllColors();
                    for (int i = 0; i < colors.Count; i++)
                    {
                        Color c;
                        // A palette entry counts as the current color when the summed RGB
                        // differences are below 0.01.
                        if (ColorUtility.TryParseHtmlString(colors[i], out c) && Mathf.Abs(c.r - current.r) + Mathf.Abs(c.g - current.g) + Mathf.Abs(c.b - current.b) < 0.01f)
                        {
                            m_colorIndex = i;
                            break;
                        }
                    }
                }
                return;
            }
            if (m_missingMode)
            {
                string missHash;
                m_missingHashes.TryGetValue(file, out missHash);
                SprayFileTransfer.RequestMissingOne(file, missHash ?? "", 0UL);
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] requested selected missing image=" + file);
                return;
            }
            // Only the file name is stored, whichever gallery it came from.
            SprayPaintPlugin.CfgImageFile.Value = file;
            SprayPaintPlugin.CfgPureColorMode.Value = false;
            Save();
            m_gridOpen = false;
            m_open = true;
            m_receivedMode = false;
            if (SprayPaintPlugin.CfgDebugLog.Value)
            {
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] selected image, returning to menu: " + file);
            }
        }

        /// <summary>
        /// Keeps m_open set while the palette shows: OnGUIInner's visibility check does not list
        /// m_colorPaletteOpen, and m_open lets the palette draw. The palette opens on the entry
        /// matching the current color, or on the first entry.
        /// </summary>
        private void OpenColorPalette()
        {
            m_open = true;
            m_gridOpen = false;
            m_colorPaletteOpen = true;
            m_colorIndex = 0;
            try
            {
                Color current;
                if (ColorUtility.TryParseHtmlString(SprayPaintPlugin.CfgColor.Value, out current))
                {
                    List<string> colors = AllColors();
                    for (int i = 0; i < colors.Count; i++)
                    {
                        Color candidate;
                        if (ColorUtility.TryParseHtmlString(colors[i], out candidate) && Mathf.Abs(candidate.r - current.r) + Mathf.Abs(candidate.g - current.g) + Mathf.Abs(candidate.b - current.b) < 0.01f)
                        {
                            m_colorIndex = i;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Five columns; movement clamps at the ends instead of wrapping. Y applies the color,
        /// clears the image, records it as recent and returns to the main panel.
        /// </summary>
        private void HandleColorPalette()
        {
            const int cols = 5;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) m_colorIndex--;
            if (Input.GetKeyDown(KeyCode.RightArrow)) m_colorIndex++;
            if (Input.GetKeyDown(KeyCode.UpArrow)) m_colorIndex -= cols;
            if (Input.GetKeyDown(KeyCode.DownArrow)) m_colorIndex += cols;
            // AllColors always returns at least one entry, so the upper bound is never negative.
            m_colorIndex = Mathf.Clamp(m_colorIndex, 0, AllColors().Count - 1);
            if (Input.GetKeyDown(KeyCode.Y))
            {
                SprayPaintPlugin.CfgImageFile.Value = "";
                SprayPaintPlugin.CfgColor.Value = AllColors()[m_colorIndex];
                // Recording a recent color changes the palette's cache key, so the next AllColors
                // call rebuilds the list and entries may move.
                RecordRecentColor(SprayPaintPlugin.CfgColor.Value);
                Save();
                m_colorPaletteOpen = false;
                m_open = true;
            }
        }

        /// <summary>
        /// Four columns by three rows of preset cells, clamped to 0..11. Cells 6 to 11 are pure
        /// slots, so index 7 maps to pure slot 1. Y applies, Shift+Y saves the current settings,
        /// and Backspace needs two presses to clear.
        /// </summary>
        private void HandlePresetGrid()
        {
            int before = m_presetGridIndex;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) m_presetGridIndex--;
            if (Input.GetKeyDown(KeyCode.RightArrow)) m_presetGridIndex++;
            if (Input.GetKeyDown(KeyCode.UpArrow)) m_presetGridIndex -= 4;
            if (Input.GetKeyDown(KeyCode.DownArrow)) m_presetGridIndex += 4;
            m_presetGridIndex = Mathf.Clamp(m_presetGridIndex, 0, 11);
            if (m_presetGridIndex != before)
            {
                m_presetDeleteConfirm = false;
            }
            bool pure = m_presetGridIndex >= 6;
            int slot = pure ? m_presetGridIndex - 6 : m_presetGridIndex;
            if (Input.GetKeyDown(KeyCode.Y))
            {
                m_presetDeleteConfirm = false;
                // Shift+Y overwrites the highlighted slot with current settings.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    SavePreset(slot, pure);
                }
                else
                {
                    ApplyPreset(slot, pure);
                }
            }
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                if (!m_presetDeleteConfirm)
                {
                    m_presetDeleteConfirm = true;
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] preset delete confirm index=" + m_presetGridIndex + " pure=" + pure + " slot=" + slot);
                    return;
                }
                ClearPreset(slot, pure);
                m_presetDeleteConfirm = false;
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] preset cleared index=" + m_presetGridIndex + " pure=" + pure + " slot=" + slot);
            }
        }

        /// <summary>
        /// Draws the 4 by 3 preset grid; each cell shows a swatch in the preset's color, its slot
        /// name and a one-line summary.
        /// </summary>
        private void DrawPresetGrid()
        {
            Rect panel = SubmenuPanel(800f, 438f);
            DrawPanel(panel);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 8f, panel.width - 28f, 24f), m_presetDeleteConfirm ? L("Press Backspace again to confirm delete (ESC cancel)", "再按一次 Backspace 确认删除（Esc取消）") : L("Spray presets  (Y apply, Shift+Y save, Backspace clear, ESC back)", "喷漆预设  （Y应用，Shift+Y保存，Backspace清除，Esc返回）"), m_title);
            for (int i = 0; i < 12; i++)
            {
                int col = i % 4;
                int row = i / 4;
                Rect cell = new Rect(panel.x + 14f + col * 190f, panel.y + 44f + row * 106f, 180f, 96f);
                bool pure = i >= 6;
                int slot = pure ? i - 6 : i;
                bool selected = i == m_presetGridIndex;
                Color oldCell = GUI.color;
                GUI.color = selected ? new Color(0.35f, 0.32f, 0.1f, 0.95f) : new Color(0, 0, 0, 0.85f);
                GUI.DrawTexture(cell, GetPanelTexture());
                GUI.color = GetPresetColorForSlot(slot, pure);
                GUI.DrawTexture(new Rect(cell.x + 8f, cell.y + 8f, 164f, 26f), GetPanelTexture());
                GUI.color = oldCell;
                GUIStyle style = selected ? m_selected : m_label;
                GUI.Label(new Rect(cell.x + 8f, cell.y + 38f, 164f, 20f), PresetSlotName(i), style);
                GUI.Label(new Rect(cell.x + 8f, cell.y + 60f, 164f, 32f), PresetSummary(slot, pure), m_small);
            }
        }

        /// <summary>
        /// Draws the palette five cells per row; the panel grows 90 units per row, so 12 colors
        /// take 3 rows and a 420-unit-high panel.
        /// </summary>
        private void DrawColorPalette()
        {
            List<string> colors = AllColors();
            int total = colors.Count;
            const int cols = 5;
            int rows = Mathf.Max(1, (total + cols - 1) / cols);
            Rect panel = SubmenuPanel(640f, 150f + rows * 90f);
            DrawPanel(panel);
            GUI.Label(new Rect(panel.x + 12f, panel.y + 6f, panel.width - 24f, 24f), L("Solid color", "纯色选择"), m_title);
            GUI.Label(new Rect(panel.x + 12f, panel.y + 32f, panel.width - 24f, 20f), L("Arrows select  Y apply  ESC back", "方向键选择  Y 应用  ESC 返回"), m_small);
            for (int i = 0; i < colors.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                Rect cell = new Rect(panel.x + 20f + col * 120f, panel.y + 64f + row * 90f, 108f, 72f);
                Color value;
                if (!ColorUtility.TryParseHtmlString(colors[i], out value)) value = Color.white;
                bool fav = IsFavoriteColor(colors[i]);
                Color oldColor = GUI.color;
                GUI.color = value;
                GUI.DrawTexture(cell, GetPanelTexture());
                GUI.color = oldColor;
                if (i == m_colorIndex)
                {
                    GUI.color = new Color(1f, 0.85f, 0.2f, 0.45f);
                    GUI.DrawTexture(new Rect(cell.x - 3f, cell.y - 3f, cell.width + 6f, cell.height + 6f), GetPanelTexture());
                    GUI.color = oldColor;
                }
                GUIStyle style = i == m_colorIndex ? m_selected : m_small;
                float textLeft = cell.x;
                if (fav && m_favorite != null)
                {
                    // Favorites get a star and their text shifts 18 units to the right.
                    GUI.Label(new Rect(cell.x, cell.y + cell.height + 2f, 18f, 18f), "★", m_favorite);
                    textLeft += 18f;
                }
                GUI.Label(new Rect(textLeft, cell.y + cell.height + 2f, cell.width - (textLeft - cell.x), 18f), colors[i], style);
            }
        }

        private static Texture2D s_panelTexture;

        /// <summary>
        /// One shared 1x1 white texture; callers tint it through GUI.color to draw any solid
        /// rectangle.
        /// </summary>
        private static Texture2D GetPanelTexture()
        {
            if (s_panelTexture != null)
            {
                return s_panelTexture;
            }
            try
            {
                s_panelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
                s_panelTexture.SetPixels32(new[] { new Color32(255, 255, 255, 255) });
                s_panelTexture.Apply(false, false);
            }
            catch
            {
            }
            return s_panelTexture;
        }

        /// <summary>
        /// Stores the captured key name in the setting that belongs to the row; any other row
        /// writes nothing but still saves.
        /// </summary>
        private void SetRebindKey(int row, string key)
        {
            try
            {
                if (row == RowClear) SprayPaintPlugin.CfgClearKey.Value = key;
                else if (row == RowClearLocal) SprayPaintPlugin.CfgClearLocalKey.Value = key;
                else if (row == RowClearRemote) SprayPaintPlugin.CfgClearRemoteKey.Value = key;
                else if (row == RowMultiplayerMaster) SprayPaintPlugin.CfgMultiplayerKey.Value = key;
                else if (row == RowUndo) SprayPaintPlugin.CfgUndoKey.Value = key;
                else if (row == RowRequest) SprayPaintPlugin.CfgRequestKey.Value = key;
                else if (row == RowSprayKey) SprayPaintPlugin.CfgKey.Value = key;
                Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Backdrop tinted black at the menu opacity; at 0 nothing is drawn and only the text
        /// remains.
        /// </summary>
        private static void DrawPanel(Rect panel)
        {
            float alpha = Mathf.Clamp(SprayPaintPlugin.CfgMenuOpacity.Value, 0f, 1f);
            if (alpha <= 0.001f)
            {
                return;
            }
            Color oldColor = GUI.color;
            GUI.color = new Color(0, 0, 0, alpha);
            GUI.DrawTexture(panel, GetPanelTexture());
            GUI.color = oldColor;
        }

        /// <summary>
        /// Warms one preview every 0.03 s, about 33 per second, asking for a build only when
        /// TryGetPreview has nothing cached.
        /// </summary>
        private void PumpPreviewQueue()
        {
            if (m_previewQueue.Count == 0)
            {
                return;
            }
            if (Time.unscaledTime < m_nextPreview)
            {
                return;
            }
            m_nextPreview = Time.unscaledTime + 0.03f;
            string file = m_previewQueue.Dequeue();
            Texture2D tex;
            if (!SprayDecalFactory.TryGetPreview(file, out tex))
            {
                SprayDecalFactory.GetPreview(file);
            }
        }

        private float m_nextPreview;

        /// <summary>
        /// Draws the current page as five by three cells. Each shows the cached preview or a dark
        /// "..." placeholder, a caption, the source in received mode, and a leading "*" on the
        /// selected image.
        /// </summary>
        private void DrawGrid()
        {
            Rect panel = SubmenuPanel(740f, 590f);
            DrawPanel(panel);
            GUI.Label(new Rect(panel.x + 12f, panel.y + 6f, panel.width - 24f, 24f), L("Choose image", "选择图片"), m_title);
            int pageCount = Mathf.Max(1, (GridCount() + GridPageSize - 1) / GridPageSize);
            GUI.Label(new Rect(panel.x + 12f, panel.y + 32f, panel.width - 24f, 20f), L("Page " + (m_gridPage + 1) + "/" + pageCount + "   Y select   Q/E page   R switch gallery   ESC back", "第 " + (m_gridPage + 1) + "/" + pageCount + " 页   Y 选择   Q/E 翻页   R 切换图库   ESC 返回"), m_small);
            int start = m_gridPage * GridPageSize;
            float gridX = panel.x + 20f;
            float gridY = panel.y + 60f;
            for (int i = 0; i < GridPageSize; i++)
            {
                int idx = start + i;
                if (idx >= GridCount())
                {
                    break;
                }
                int col = i % GridColumns;
                int row = i / GridColumns;
                Rect cell = new Rect(gridX + col * 140f, gridY + row * 150f, 134f, 144f);
                bool selected = idx == m_gridIndex;
                if (selected)
                {
                    Color oldCol = GUI.color;
                    GUI.color = new Color(1f, 0.85f, 0.2f, 0.35f);
                    GUI.DrawTexture(cell, GetPanelTexture());
                    GUI.color = oldCol;
                }
                string item = GridImageAt(idx);
                Texture2D tex;
                bool hasTex = SprayDecalFactory.TryGetPreview(item, out tex) && tex != null;
                Rect preview = new Rect(cell.x + 12f, cell.y + 8f, cell.width - 24f, 96f);
                if (hasTex)
                {
                    GUI.DrawTexture(preview, tex, ScaleMode.ScaleToFit, true);
                }
                else
                {
                    Color oldCol = GUI.color;
                    GUI.color = new Color(0.12f, 0.12f, 0.12f, 1f);
                    GUI.DrawTexture(preview, GetPanelTexture());
                    GUI.color = oldCol;
                    GUI.Label(new Rect(preview.x, preview.y + 36f, preview.width, 20f), "...", m_small);
                }
                string text = string.IsNullOrEmpty(item) ? L("<solid>", "<纯色>") : item;
                // Captions longer than 17 characters are cut: a 20-character name becomes its
                // first 16 characters followed by "...".
                if (text.Length > 17)
                {
                    text = text.Substring(0, 16) + "...";
                }
                string source;
                if (m_receivedMode && m_receivedSources.TryGetValue(item, out source) && !string.IsNullOrEmpty(source))
                {
                    text = text + L(" from ", " 来自 ") + source;
                }
                if (string.Equals(item, SprayPaintPlugin.SelectedImage, StringComparison.OrdinalIgnoreCase))
                {
                    text = "* " + text;
                }
                GUI.Label(new Rect(cell.x + 4f, cell.y + 108f, cell.width - 8f, 20f), text, selected ? m_selected : m_small);
            }
        }

        /// <summary>
        /// Opens the file browser at the configured root, falling back to the pictures folder and
        /// then the spray folder when a path is empty or missing.
        /// </summary>
        private void OpenBrowser()
        {
            try
            {
                string root = SprayPaintPlugin.CfgBrowserRoot != null ? SprayPaintPlugin.CfgBrowserRoot.Value : "";
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    root = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    root = SprayPaintPlugin.SprayFolder;
                }
                m_browserPath = root;
                m_browserIndex = 0;
                m_browserScroll = 0;
                RefreshBrowser();
                m_browserOpen = true;
                m_open = false;
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] browser failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Left goes to the parent folder, up/down move one row, Page Up/Down move a screen of
        /// twelve rows, and Y opens a folder or imports a file.
        /// </summary>
        private void HandleBrowser()
        {
            if (Input.GetKeyDown(KeyCode.LeftArrow)) BrowserParent();
            if (Input.GetKeyDown(KeyCode.DownArrow)) BrowserMove(1);
            if (Input.GetKeyDown(KeyCode.UpArrow)) BrowserMove(-1);
            if (Input.GetKeyDown(KeyCode.PageDown)) BrowserMove(BrowserRows);
            if (Input.GetKeyDown(KeyCode.PageUp)) BrowserMove(-BrowserRows);
            if (Input.GetKeyDown(KeyCode.Y)) BrowserActivate();
        }

        /// <summary>
        /// Clamps the selection and scrolls so it stays inside the twelve visible rows. Example:
        /// with scroll 0, moving to index 12 sets scroll to 1.
        /// </summary>
        private void BrowserMove(int delta)
        {
            if (m_browserEntries.Count == 0) return;
            m_browserIndex = Mathf.Clamp(m_browserIndex + delta, 0, m_browserEntries.Count - 1);
            if (m_browserIndex < m_browserScroll) m_browserScroll = m_browserIndex;
            if (m_browserIndex >= m_browserScroll + BrowserRows) m_browserScroll = m_browserIndex - BrowserRows + 1;
        }

        /// <summary>
        /// At a drive root there is no parent and nothing changes.
        /// </summary>
        private void BrowserParent()
        {
            try
            {
                DirectoryInfo info = Directory.GetParent(m_browserPath);
                if (info != null)
                {
                    m_browserPath = info.FullName;
                    m_browserIndex = 0;
                    m_browserScroll = 0;
                    RefreshBrowser();
                }
            }
            catch
            {
            }
        }

        private void BrowserActivate()
        {
            if (m_browserIndex < 0 || m_browserIndex >= m_browserEntries.Count) return;
            BrowserEntry entry = m_browserEntries[m_browserIndex];
            if (entry.IsDir)
            {
                if (entry.IsParent) BrowserParent();
                else
                {
                    m_browserPath = entry.FullPath;
                    m_browserIndex = 0;
                    m_browserScroll = 0;
                    RefreshBrowser();
                }
                return;
            }
            ImportFile(entry.FullPath);
        }

        /// <summary>
        /// Copies the image into the spray folder, replacing any file of the same name, then
        /// selects it, saves, rescans the gallery and returns to the main panel. Names that are not
        /// images are ignored.
        /// </summary>
        private void ImportFile(string file)
        {
            try
            {
                string fileName = Path.GetFileName(file);
                if (!SprayFileTransfer.IsImageFile(fileName)) return;
                Directory.CreateDirectory(SprayPaintPlugin.SprayFolder);
                string dst = Path.Combine(SprayPaintPlugin.SprayFolder, fileName);
                // Comparing full paths skips copying a file onto itself when it already lives in
                // the spray folder.
                if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(file, dst, true);
                }
                SprayPaintPlugin.CfgImageFile.Value = fileName;
                SprayPaintPlugin.CfgPureColorMode.Value = false;
                SprayPaintPlugin.SaveConfig();
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] imported image: " + dst);
                RefreshImages();
                m_browserOpen = false;
                m_open = true;
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] import failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists a ".." entry, or at a drive root the other drives in brackets, then subfolders
        /// with a trailing backslash, then image files, each group sorted ignoring case. Folder and
        /// file listings fail separately, so an unreadable folder still shows what could be read.
        /// </summary>
        private void RefreshBrowser()
        {
            try
            {
                m_browserEntries.Clear();
                string path = m_browserPath;
                DirectoryInfo parent = Directory.GetParent(path);
                if (parent != null)
                {
                    m_browserEntries.Add(new BrowserEntry { Name = "..", FullPath = parent.FullName, IsDir = true, IsParent = true });
                }
                else
                {
                    string currentRoot = Path.GetPathRoot(path);
                    string[] drives = Directory.GetLogicalDrives();
                    for (int i = 0; i < drives.Length; i++)
                    {
                        if (!string.Equals(drives[i], currentRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            m_browserEntries.Add(new BrowserEntry { Name = "[" + drives[i] + "]", FullPath = drives[i], IsDir = true });
                        }
                    }
                }
                List<string> dirs = new List<string>();
                List<string> images = new List<string>();
                try { dirs.AddRange(Directory.GetDirectories(path)); } catch { }
                try
                {
                    string[] files = Directory.GetFiles(path);
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (SprayFileTransfer.IsImageFile(files[i])) images.Add(files[i]);
                    }
                }
                catch { }
                dirs.Sort(StringComparer.OrdinalIgnoreCase);
                images.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < dirs.Count; i++)
                {
                    m_browserEntries.Add(new BrowserEntry { Name = Path.GetFileName(dirs[i]) + "\\", FullPath = dirs[i], IsDir = true });
                }
                for (int i = 0; i < images.Count; i++)
                {
                    m_browserEntries.Add(new BrowserEntry { Name = Path.GetFileName(images[i]), FullPath = images[i], IsDir = false });
                }
                // Pulls the highlight back inside a shorter list; an empty list leaves it at 0.
                if (m_browserIndex >= m_browserEntries.Count) m_browserIndex = Mathf.Max(0, m_browserEntries.Count - 1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when the selected image is not in the main gallery list but resolves to an existing
        /// file elsewhere.
        /// </summary>
        private bool SelectedOutsideMainGallery()
        {
            string current = SprayPaintPlugin.SelectedImage;
            if (string.IsNullOrEmpty(current))
            {
                return false;
            }
            // The selection may live outside the main spray gallery list
            // (for example in the received folder).
            if (m_images.FindIndex(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                return false;
            }
            string resolved = SprayPaintPlugin.ResolveImagePath(current);
            return !string.IsNullOrEmpty(resolved) && File.Exists(resolved);
        }

        // Position of the selected image within the main gallery folder.
        private int ImagePosition()
        {
            string current = SprayPaintPlugin.SelectedImage;
            int idx = m_images.FindIndex(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // 1-based for the counter: the third file shows as [3/N].
                return idx + 1;
            }
            // An external selection counts as position 1; no match and no external file give 0.
            return SelectedOutsideMainGallery() ? 1 : 0;
        }

        // Total candidates for the [X/Y] counter; an external selected file
        // counts as the only candidate.
        private int ImageTotalCount()
        {
            if (SelectedOutsideMainGallery())
            {
                return 1;
            }
            // At least 1, so an empty gallery shows [0/1].
            return Mathf.Max(1, m_images.Count);
        }

        /// <summary>
        /// Used by Home and End; rescans once if the list is empty, then clamps, so End on a
        /// ten-file list picks index 9.
        /// </summary>
        private void SelectImageAt(int index)
        {
            if (m_images.Count == 0)
            {
                RefreshImages();
            }
            if (m_images.Count == 0)
            {
                return;
            }
            index = Mathf.Clamp(index, 0, m_images.Count - 1);
            SprayPaintPlugin.CfgImageFile.Value = m_images[index];
            SprayPaintPlugin.CfgPureColorMode.Value = false;
            Save();
        }

        /// <summary>
        /// Steps any number of places with wrap-around; C# remainders keep the sign of the
        /// dividend, so a negative result is moved up by the count. Example: index 1, steps -3,
        /// five files: -2 becomes 3.
        /// </summary>
        private void CycleImageSteps(int steps)
        {
            if (m_images.Count == 0)
            {
                RefreshImages();
            }
            if (m_images.Count == 0)
            {
                return;
            }
            string current = SprayPaintPlugin.SelectedImage;
            int idx = m_images.FindIndex(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = 0;
            idx = (idx + steps) % m_images.Count;
            if (idx < 0) idx += m_images.Count;
            SprayPaintPlugin.CfgImageFile.Value = m_images[idx];
            SprayPaintPlugin.CfgPureColorMode.Value = false;
            Save();
        }

        /// <summary>
        /// A selection outside the list counts as index 0, so right then picks the second file.
        /// </summary>
        private void CycleImage(int direction)
        {
            if (m_images.Count == 0)
            {
                RefreshImages();
            }
            if (m_images.Count == 0)
            {
                return;
            }
            string current = SprayPaintPlugin.SelectedImage;
            int idx = m_images.FindIndex(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = 0;
            // Adding the count before the modulo makes left from the first file wrap to the last.
            idx = (idx + direction + m_images.Count) % m_images.Count;
            SprayPaintPlugin.CfgImageFile.Value = m_images[idx];
            SprayPaintPlugin.CfgPureColorMode.Value = false;
            Save();
        }

        /// <summary>
        /// Finds the palette entry nearest the current color by summed RGB differences, then steps
        /// one entry with wrap-around. An unparsable current color is replaced by (1, 0.55, 0) for
        /// the search, and unparsable entries are skipped.
        /// </summary>
        private void CycleColor(int direction)
        {
            Color current;
            if (!ColorUtility.TryParseHtmlString(SprayPaintPlugin.CfgColor.Value, out current))
            {
                current = new Color(1f, 0.55f, 0f, 1f);
            }
            int best = 0;
            float bestDist = float.MaxValue;
            List<string> colors = AllColors();
            for (int i = 0; i < colors.Count; i++)
            {
                Color c;
                if (!ColorUtility.TryParseHtmlString(colors[i], out c))
                {
                    continue;
                }
                float dist = Mathf.Abs(c.r - current.r) + Mathf.Abs(c.g - current.g) + Mathf.Abs(c.b - current.b);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            best = (best + direction + colors.Count) % colors.Count;
            SprayPaintPlugin.CfgColor.Value = colors[best];
            Save();
        }

        private void ResetSize()
        {
            SprayPaintPlugin.CfgSize.Value = 0.28f;
            Save();
        }

        /// <summary>
        /// Resets every config entry that SprayPaintPlugin holds in a static field, found by
        /// reflection, to its default value. Preset slots, keys starting with Full or Pure in any
        /// section, and the three color lists keep their values. A failure on one entry skips only
        /// that entry, and the styles are rebuilt afterwards because the language may have changed.
        /// </summary>
        private void ResetAllSettings()
        {
            try
            {
                System.Reflection.BindingFlags flags =
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;
                System.Reflection.FieldInfo[] fields = typeof(SprayPaintPlugin).GetFields(flags);
                foreach (System.Reflection.FieldInfo field in fields)
                {
                    if (!typeof(ConfigEntryBase).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    ConfigEntryBase entry = field.GetValue(null) as ConfigEntryBase;
                    if (entry == null)
                    {
                        continue;
                    }
                    string section = entry.Definition.Section ?? "";
                    string key = entry.Definition.Key ?? "";
                    if (string.Equals(section, "Presets", StringComparison.OrdinalIgnoreCase) ||
                        key.StartsWith("Full", StringComparison.OrdinalIgnoreCase) ||
                        key.StartsWith("Pure", StringComparison.OrdinalIgnoreCase) ||
                        key == "ExtraColors" ||
                        key == "FavoriteColors" ||
                        key == "RecentColors")
                    {
                        continue;
                    }
                    try
                    {
                        // Writing through the Value property of the entry's own type lets one loop
                        // handle entries of any value type.
                        System.Reflection.PropertyInfo p = field.FieldType.GetProperty("Value");
                        if (p != null && p.CanWrite)
                        {
                            p.SetValue(entry, entry.DefaultValue, null);
                        }
                    }
                    catch
                    {
                    }
                }
                SprayPaintPlugin.SaveConfig();
                m_label = null;
                m_title = null;
                m_selected = null;
                m_small = null;
                m_favorite = null;
                m_font = null;
                EnsureMenuStyles();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Moves the main panel and stores the position. The clamp uses the panel's 580-unit width
        /// and the current tab's height, in scaled GUI units, so the panel stays fully on screen.
        /// </summary>
        private void MoveMenuBy(float dx, float dy)
        {
            try
            {
                int[] rows = s_categories[Mathf.Clamp(m_category, 0, s_categories.Length - 1)];
                // Same height formula as OnGUIInner: 160 plus 24 per row plus 26, so ten rows give
                // 426.
                float height = 160f + rows.Length * 24f + 26f;
                float scale = UiScale();
                float screenW = Screen.width / scale;
                float screenH = Screen.height / scale;
                m_panelX = Mathf.Clamp(m_panelX + dx, 0f, Mathf.Max(0f, screenW - 580f));
                m_panelY = Mathf.Clamp(m_panelY + dy, 0f, Mathf.Max(0f, screenH - height));
                SprayPaintPlugin.CfgMenuX.Value = m_panelX;
                SprayPaintPlugin.CfgMenuY.Value = m_panelY;
                Save();
            }
            catch
            {
            }
        }

        private static void Save()
        {
            SprayPaintPlugin.SaveConfig();
        }

        /// <summary>
        /// Places a submenu at the main panel's position, pulled in so a box of the given size
        /// fits; a box larger than the screen is pinned at 0.
        /// </summary>
        private Rect SubmenuPanel(float width, float height)
        {
            float scale = UiScale();
            float screenW = Screen.width / scale;
            float screenH = Screen.height / scale;
            float x = Mathf.Clamp(m_panelX, 0f, Mathf.Max(0f, screenW - width));
            float y = Mathf.Clamp(m_panelY, 0f, Mathf.Max(0f, screenH - height));
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Scale relative to a 1080-pixel-high screen, kept within 0.8..2.5: 1440 gives about 1.33
        /// and 720 is raised to 0.8. All panel coordinates are in these scaled units.
        /// </summary>
        private static float UiScale()
        {
            return Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
        }

        /// <summary>
        /// Scales all GUI drawing by UiScale and restores the previous matrix even if drawing
        /// throws.
        /// </summary>
        private void OnGUI()
        {
            float scale = UiScale();
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                OnGUIInner();
            }
            finally
            {
                GUI.matrix = old;
            }
        }

        /// <summary>
        /// Runs any pending key capture, then draws whichever nested panel is open, in the same
        /// precedence as UpdateMenu's input handling; otherwise it draws the main panel with title,
        /// multiplayer status, tabs, status lines, hint and the current tab's rows.
        /// </summary>
        private void OnGUIInner()
        {
            try
            {
                // Draw nothing unless one of the menus is open.
                if (!(m_open || m_browserOpen || m_gridOpen || m_presetGridOpen || m_hidePlayersOpen))
                {
                    return;
                }
                EnsureMenuStyles();
                // Rebind capture reads the next key press from the GUI event.
                if (m_rebindRow >= 0)
                {
                    // The check runs on every GUI event, but only a KeyDown acts; Use() consumes
                    // it so nothing else sees that press. KeyDown events carrying KeyCode.None are
                    // ignored yet still consumed.
                    Event evt = Event.current;
                    if (evt != null && evt.type == EventType.KeyDown)
                    {
                        if (evt.keyCode == MenuKeyCode() || evt.keyCode == KeyCode.Escape)
                        {
                            m_rebindRow = -1; // Esc cancels
                        }
                        else if (evt.keyCode != KeyCode.None)
                        {
                            SetRebindKey(m_rebindRow, evt.keyCode.ToString());
                            m_rebindRow = -1;
                        }
                        evt.Use();
                    }
                }
                if (m_browserOpen)
                {
                    DrawBrowser();
                    return;
                }
                if (m_colorPaletteOpen)
                {
                    DrawColorPalette();
                    return;
                }
                if (m_presetGridOpen)
                {
                    DrawPresetGrid();
                    return;
                }
                if (m_gridOpen)
                {
                    DrawGrid();
                    return;
                }
                if (m_hidePlayersOpen)
                {
                    DrawHidePlayers();
                    return;
                }

                int[] rows = s_categories[m_category];
                float height = 160f + rows.Length * 24f + 26f;
                float scale = UiScale();
                float screenW = Screen.width / scale;
                float screenH = Screen.height / scale;
                // The first draw restores the saved position; the second clamp below also handles
                // screens smaller than the panel.
                if (!m_positionLoaded)
                {
                    m_positionLoaded = true;
                    m_panelX = Mathf.Clamp(SprayPaintPlugin.CfgMenuX.Value, 0f, screenW - 580f);
                    m_panelY = Mathf.Clamp(SprayPaintPlugin.CfgMenuY.Value, 0f, screenH - height);
                }
                m_panelX = Mathf.Clamp(m_panelX, 0f, Mathf.Max(0f, screenW - 580f));
                m_panelY = Mathf.Clamp(m_panelY, 0f, Mathf.Max(0f, screenH - height));
                Rect panel = new Rect(m_panelX, m_panelY, 580f, height);
                DrawPanel(panel);
                GUI.Label(new Rect(panel.x + 12f, panel.y + 6f, 556f, 24f), L("SprayPaint  (ESC close)", "SprayPaint  (ESC 关闭)"), m_title);
                bool mp = SprayPaintPlugin.CfgMultiplayerEnabled != null && SprayPaintPlugin.CfgMultiplayerEnabled.Value;
                Color oldMpColor = GUI.color;
                GUI.color = mp ? new Color(0.45f, 1f, 0.55f, 1f) : new Color(1f, 0.45f, 0.45f, 1f);
                // Green or red status with the multiplayer key name in brackets.
                GUI.Label(new Rect(panel.x + panel.width - 210f, panel.y + 7f, 198f, 22f), L("Multiplayer: ", "联机功能：") + (mp ? L("ON", "开") : L("OFF", "关")) + "  [" + SprayPaintPlugin.CfgMultiplayerKey.Value + "]", m_small);
                GUI.color = oldMpColor;

                string[] names = IsZh ? s_categoryNamesZh : IsKo ? s_categoryNamesKo : s_categoryNamesEn;
                float tabX = panel.x + 12f;
                // Tabs sit 80 units apart, so seven tabs span 560 of the 580-unit width.
                for (int c = 0; c < names.Length; c++)
                {
                    GUIStyle tabStyle = (c == m_category) ? m_selected : m_small;
                    Rect tabRect = new Rect(tabX, panel.y + 34f, 78f, 22f);
                    string label = (m_tabFocus && c == m_category ? "> " : "") + names[c];
                    GUI.Label(tabRect, label, tabStyle);
                    tabX += 80f;
                }

                string file = SprayPaintPlugin.SelectedImage;
                GUI.Label(new Rect(panel.x + 12f, panel.y + 62f, 556f, 20f), L("Image: ", "图片：") + (string.IsNullOrEmpty(file) ? L("<solid color>", "<纯色>") : file), m_label);
                GUI.Label(new Rect(panel.x + 12f, panel.y + 84f, 556f, 20f), L("Missing: ", "待下载：") + SprayFileTransfer.MissingCount + L("   Transferring: ", "   传输中：") + SprayFileTransfer.PendingCount, m_small);
                GUI.Label(new Rect(panel.x + 12f, panel.y + 104f, 556f, 20f), HintText(), m_small);

                float y = panel.y + 136f;
                // Rows start 136 units below the top, 24 apart, leaving the last 24 units for the
                // key-capture prompt.
                for (int c = 0; c < rows.Length; c++)
                {
                    int row = rows[c];
                    string text;
                    GetRowText(row, out text);
                    GUIStyle style = (row == m_row) ? m_selected : m_label;
                    string prefix = (row == m_row) ? "> " : "  ";
                    GUI.Label(new Rect(panel.x + 12f, y, 556f, 24f), prefix + text, style);
                    y += 24f;
                }
                if (m_rebindRow >= 0)
                {
                    GUI.Label(new Rect(panel.x + 12f, panel.y + height - 24f, 556f, 22f), L("Press new key, ESC cancel...", "按新键，ESC 取消..."), m_selected);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws twelve rows of the browser list from m_browserScroll and, when the highlighted
        /// entry is an image file, a 220-unit preview on the right.
        /// </summary>
        private void DrawBrowser()
        {
            Rect panel = SubmenuPanel(900f, 444f);
            DrawPanel(panel);
            GUI.Label(new Rect(panel.x + 12f, panel.y + 6f, 876f, 24f), L("Choose spray image", "选择喷漆图片"), m_title);
            GUI.Label(new Rect(panel.x + 12f, panel.y + 34f, 876f, 20f), L("Path: ", "路径：") + m_browserPath, m_small);
            float y = panel.y + 60f;
            for (int i = 0; i < BrowserRows; i++)
            {
                int idx = m_browserScroll + i;
                if (idx >= m_browserEntries.Count) break;
                BrowserEntry entry = m_browserEntries[idx];
                GUIStyle style = idx == m_browserIndex ? m_selected : m_label;
                string prefix = idx == m_browserIndex ? "> " : "  ";
                GUI.Label(new Rect(panel.x + 12f, y, 600f, 24f), prefix + entry.Name, style);
                y += 24f;
            }
            if (m_browserIndex >= 0 && m_browserIndex < m_browserEntries.Count)
            {
                BrowserEntry selected = m_browserEntries[m_browserIndex];
                if (!selected.IsDir && SprayFileTransfer.IsImageFile(selected.FullPath))
                {
                    Rect preview = new Rect(panel.x + 640f, panel.y + 64f, 220f, 220f);
                    Texture2D tex = SprayDecalFactory.GetPreviewFile(selected.FullPath);
                    if (tex != null)
                    {
                        GUI.DrawTexture(preview, tex, ScaleMode.ScaleToFit, true);
                    }
                }
            }
            GUI.Label(new Rect(panel.x + 12f, panel.y + 60f + BrowserRows * 24f + 4f, 876f, 20f), L("Up/Down select  Y open/select  ESC back", "↑↓ 选择  Y 打开/选择  Backspace 上一级  ESC 返回"), m_small);
        }

        /// <summary>
        /// Maps settings to a preset: 0 when throttling is off, otherwise 1 to 4 by matching the
        /// incoming chunk count to s_throttleChunks. A chunk count not in the table reads as 2,
        /// Balanced.
        /// </summary>
        private static int CurrentThrottlePreset()
        {
            if (!SprayPaintPlugin.CfgRemoteThrottle.Value)
            {
                return 0;
            }
            int chunks = SprayPaintPlugin.CfgIncomingChunksPerFrame.Value;
            for (int i = 0; i < s_throttleChunks.Length; i++)
            {
                if (s_throttleChunks[i] == chunks)
                {
                    return i + 1;
                }
            }
            return 2;
        }

        private static int NextThrottlePreset(int direction)
        {
            // Five positions with wrap: left from off reaches 4, and right from 4 returns to off.
            return (CurrentThrottlePreset() + direction + 5) % 5;
        }

        /// <summary>
        /// Writes the four per-frame limits of a preset together. Index 0 only turns throttling
        /// off, leaving the previous limits stored.
        /// </summary>
        private static void ApplyThrottlePreset(int index)
        {
            index = Mathf.Clamp(index, 0, 4);
            if (index == 0)
            {
                SprayPaintPlugin.CfgRemoteThrottle.Value = false;
                return;
            }
            int p = index - 1;
            SprayPaintPlugin.CfgRemoteThrottle.Value = true;
            SprayPaintPlugin.CfgIncomingChunksPerFrame.Value = s_throttleChunks[p];
            SprayPaintPlugin.CfgRemoteSpawnPerFrame.Value = s_throttleSpawn[p];
            SprayPaintPlugin.CfgRemotePlaceholderPerFrame.Value = s_throttlePlaceholder[p];
            SprayPaintPlugin.CfgRemoteRespawnPerFrame.Value = s_throttleRespawn[p];
        }

        /// <summary>
        /// Parallel tables with one column per preset 1 to 4; all four keep the same length.
        /// </summary>
        private static readonly int[] s_throttleChunks = new int[] { 16, 32, 64, 128 };
        private static readonly int[] s_throttleSpawn = new int[] { 1, 2, 4, 8 };
        private static readonly int[] s_throttlePlaceholder = new int[] { 1, 2, 4, 8 };
        private static readonly int[] s_throttleRespawn = new int[] { 1, 2, 4, 8 };

        /// <summary>
        /// Names the current throttle preset and lists that preset's table values as
        /// chunks/spawn/placeholder/respawn, for example Balanced (32/2/2/2).
        /// </summary>
        private static string ThrottlePresetName()
        {
            int preset = CurrentThrottlePreset();
            if (preset == 0)
            {
                return L("Off", "关闭");
            }
            int p = preset - 1;
            string name = p == 0 ? L("Smooth", "流畅优先") : p == 1 ? L("Balanced", "平衡") : p == 2 ? L("Responsive", "响应优先") : L("Fastest", "极速显示");
            return name + "  (" + s_throttleChunks[p] + "/" + s_throttleSpawn[p] + "/" + s_throttlePlaceholder[p] + "/" + s_throttleRespawn[p] + ")";
        }

        /// <summary>
        /// Derives the preset from the distance alone: below 0.10 is Loose, below 0.22 Normal,
        /// otherwise Strict. The table distances 0.05, 0.15 and 0.3 fall in those bands, and a
        /// hand-set 0.2 also reads as Normal.
        /// </summary>
        private static int CurrentOverlapPreset()
        {
            if (!SprayPaintPlugin.CfgAvoidOverlap.Value)
            {
                return 0;
            }
            float distance = SprayPaintPlugin.CfgOverlapDistance.Value;
            if (distance < 0.10f)
            {
                return 1;
            }
            if (distance < 0.22f)
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Parallel overlap tables with one column per preset 1 to 3.
        /// </summary>
        private static readonly float[] s_overlapDist = new float[] { 0.05f, 0.15f, 0.3f };
        private static readonly float[] s_overlapSize = new float[] { 0.1f, 0.25f, 0.5f };
        private static readonly float[] s_overlapEdge = new float[] { 0.25f, 0.45f, 0.7f };
        private static readonly float[] s_overlapNormal = new float[] { 0.98f, 0.95f, 0.9f };

        /// <summary>
        /// Writes all four overlap settings for presets 1 to 3; preset 0 only disables overlap
        /// avoidance and keeps the stored values.
        /// </summary>
        private static void ApplyOverlapPreset(int index)
        {
            index = Mathf.Clamp(index, 0, 3);
            SprayPaintPlugin.CfgAvoidOverlap.Value = index > 0;
            if (index == 0)
            {
                return;
            }
            int p = index - 1;
            SprayPaintPlugin.CfgOverlapDistance.Value = s_overlapDist[p];
            SprayPaintPlugin.CfgOverlapSizeRatio.Value = s_overlapSize[p];
            SprayPaintPlugin.CfgOverlapEdgeRatio.Value = s_overlapEdge[p];
            SprayPaintPlugin.CfgOverlapNormalDot.Value = s_overlapNormal[p];
        }

        private static string OverlapPresetName()
        {
            int preset = CurrentOverlapPreset();
            if (preset == 0)
            {
                return L("Off", "关闭");
            }
            switch (preset)
            {
                case 1: return L("Loose", "宽松");
                case 2: return L("Normal", "标准");
                default: return L("Strict", "严格");
            }
        }

        /// <summary>
        /// Preset payloads are pipe-separated with the color second. An empty or too-short payload
        /// gives a dark gray swatch, and an unparsable color gives white.
        /// </summary>
        private static Color GetPresetColorForSlot(int slot, bool pure)
        {
            try
            {
                ConfigEntry<string> entry = PresetEntry(slot, pure);
                if (entry == null || string.IsNullOrEmpty(entry.Value))
                {
                    return new Color(0.22f, 0.22f, 0.22f, 1f);
                }
                string[] parts = entry.Value.Split('|');
                if (parts.Length < 2)
                {
                    return new Color(0.22f, 0.22f, 0.22f, 1f);
                }
                Color color;
                return ColorUtility.TryParseHtmlString(parts[1], out color) ? color : Color.white;
            }
            catch
            {
                return new Color(0.22f, 0.22f, 0.22f, 1f);
            }
        }
        /// <summary>
        /// Grid cells 0 to 5 are Full 1 to 6, and cells 6 to 11 are Pure 1 to 6.
        /// </summary>
        private static string PresetSlotName(int index)
        {
            bool pure = index >= 6;
            int slot = pure ? index - 6 : index;
            return (pure ? L("Pure ", "纯色") : L("Full ", "全")) + (slot + 1);
        }

        /// <summary>
        /// Slots above 4, and negative ones, fall through to the sixth entry.
        /// </summary>
        private static ConfigEntry<string> PresetEntry(int slot, bool pure)
        {
            if (pure)
            {
                switch (slot)
                {
                    case 0: return SprayPaintPlugin.CfgPurePreset1;
                    case 1: return SprayPaintPlugin.CfgPurePreset2;
                    case 2: return SprayPaintPlugin.CfgPurePreset3;
                    case 3: return SprayPaintPlugin.CfgPurePreset4;
                    case 4: return SprayPaintPlugin.CfgPurePreset5;
                    default: return SprayPaintPlugin.CfgPurePreset6;
                }
            }
            switch (slot)
            {
                case 0: return SprayPaintPlugin.CfgFullPreset1;
                case 1: return SprayPaintPlugin.CfgFullPreset2;
                case 2: return SprayPaintPlugin.CfgFullPreset3;
                case 3: return SprayPaintPlugin.CfgFullPreset4;
                case 4: return SprayPaintPlugin.CfgFullPreset5;
                default: return SprayPaintPlugin.CfgFullPreset6;
            }
        }

        /// <summary>
        /// Stores eight pipe-separated fields: image, color, shape, size, opacity, image
        /// brightness, image gamma, lifetime, for example "cat.png|#FF8A00|0|0.28|1|1|1|0". Pure
        /// slots store an empty image, and a "|" in a file name becomes "_" so the field count
        /// stays right. Numbers use the current culture, as does the parsing in ApplyPreset.
        /// </summary>
        private static void SavePreset(int slot, bool pure)
        {
            try
            {
                string image = pure ? "" : (SprayPaintPlugin.CfgImageFile.Value ?? "").Replace("|", "_");
                string payload = image + "|" + SprayPaintPlugin.CfgColor.Value + "|" + SprayPaintPlugin.CfgShape.Value + "|" +
                    SprayPaintPlugin.CfgSize.Value.ToString("0.###") + "|" + SprayPaintPlugin.CfgOpacity.Value.ToString("0.###") + "|" +
                    SprayPaintPlugin.CfgImageBrightness.Value.ToString("0.###") + "|" + SprayPaintPlugin.CfgImageGamma.Value.ToString("0.###") + "|" +
                    SprayPaintPlugin.CfgLifetime.Value.ToString("0.###");
                PresetEntry(slot, pure).Value = payload;
                Save();
            }
            catch
            {
            }
        }

        private static void ClearPreset(int slot, bool pure)
        {
            try
            {
                PresetEntry(slot, pure).Value = "";
                Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Needs at least eight fields. Image and pure mode follow the slot type; a field that
        /// fails to parse leaves that setting unchanged, and shape is clamped to 0..6. Both image
        /// caches are cleared afterwards.
        /// </summary>
        private static void ApplyPreset(int slot, bool pure)
        {
            try
            {
                string value = PresetEntry(slot, pure).Value;
                if (string.IsNullOrEmpty(value)) return;
                string[] parts = value.Split('|');
                if (parts.Length < 8) return;
                SprayPaintPlugin.CfgImageFile.Value = pure ? "" : parts[0];
                SprayPaintPlugin.CfgPureColorMode.Value = pure;
                SprayPaintPlugin.CfgColor.Value = parts[1];
                int shape;
                if (int.TryParse(parts[2], out shape)) SprayPaintPlugin.CfgShape.Value = Mathf.Clamp(shape, 0, 6);
                float f;
                if (float.TryParse(parts[3], out f)) SprayPaintPlugin.CfgSize.Value = f;
                if (float.TryParse(parts[4], out f)) SprayPaintPlugin.CfgOpacity.Value = f;
                if (float.TryParse(parts[5], out f)) SprayPaintPlugin.CfgImageBrightness.Value = f;
                if (float.TryParse(parts[6], out f)) SprayPaintPlugin.CfgImageGamma.Value = f;
                if (float.TryParse(parts[7], out f)) SprayPaintPlugin.CfgLifetime.Value = f;
                SprayDecalFactory.InvalidateStaticImageCache();
                GifDecoder.ClearCache();
                Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// One-line summary: image or "solid", color, shape name and size in meters; empty and
        /// short payloads show their own markers.
        /// </summary>
        private static string PresetSummary(int slot, bool pure)
        {
            try
            {
                string value = PresetEntry(slot, pure).Value;
                if (string.IsNullOrEmpty(value)) return L("<empty>", "<空>");
                string[] parts = value.Split('|');
                if (parts.Length < 8) return L("<invalid>", "<无效>");
                string color = parts[1];
                int shape;
                int.TryParse(parts[2], out shape);
                string image = pure ? L("solid", "纯色") : string.IsNullOrEmpty(parts[0]) ? L("solid", "纯色") : parts[0];
                return image + " | " + color + " | " + ShapeName(shape) + " | " + parts[3] + "m";
            }
            catch
            {
                return L("<invalid>", "<无效>");
            }
        }

        /// <summary>
        /// Channel 0, 1 or 2 of the current color as 0..255; 0 when the color does not parse.
        /// </summary>
        private static int GetColorChannel(int channel)
        {
            Color color;
            if (!ColorUtility.TryParseHtmlString(SprayPaintPlugin.CfgColor.Value, out color))
            {
                return 0;
            }
            float value = channel == 0 ? color.r : channel == 1 ? color.g : color.b;
            return Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);
        }

        /// <summary>
        /// Edits one channel of the current color by 1, or 10 when fast, within 0..255. An
        /// unparsable color starts from white, alpha is forced to 1, and the result is stored as
        /// "#RRGGBB". Example: red at 250 plus a fast step gives 255.
        /// </summary>
        private static void ChangeColorChannel(int row, int direction, bool fast)
        {
            try
            {
                Color color;
                if (!ColorUtility.TryParseHtmlString(SprayPaintPlugin.CfgColor.Value, out color))
                {
                    color = Color.white;
                }
                int channel = row == RowColorR ? 0 : row == RowColorG ? 1 : 2;
                float current = channel == 0 ? color.r : channel == 1 ? color.g : color.b;
                int value = Mathf.Clamp(Mathf.RoundToInt(current * 255f), 0, 255);
                value = Mathf.Clamp(value + direction * (fast ? 10 : 1), 0, 255);
                if (channel == 0)
                {
                    color.r = value / 255f;
                }
                else if (channel == 1)
                {
                    color.g = value / 255f;
                }
                else
                {
                    color.b = value / 255f;
                }
                color.a = 1f;
                SprayPaintPlugin.CfgColor.Value = "#" + ColorUtility.ToHtmlStringRGB(color);
                Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 0 and any unknown number read as Rectangle.
        /// </summary>
        private static string ShapeName(int shape)
        {
            switch (shape)
            {
                case 1: return L("Circle", "圆形");
                case 2: return L("Triangle", "三角形");
                case 3: return L("Diamond", "菱形");
                case 4: return L("Star", "五角星");
                case 5: return L("Arrow", "箭头");
                case 6: return L("Cross", "叉");
                default: return L("Rectangle", "矩形");
            }
        }

        /// <summary>
        /// The key-capture prompt wins over every other hint; four rows have their own hint, and
        /// all others share the navigation help.
        /// </summary>
        private string HintText()
        {
            if (m_rebindRow >= 0)
            {
                return L("Press new key, ESC cancel...", "按新键，ESC 取消...");
            }
            if (m_row == RowPresetPanel)
            {
                return L("Y open preset grid", "Y打开预设网格");
            }
            if (m_row == RowUsePureColor)
            {
                return L("Y use solid color  (settings in Color tab)", "Y使用纯色  （设置在纯色分类）");
            }
            if (m_row == RowColor)
            {
                return L("Y open color palette", "Y打开纯色色板");
            }
            if (m_row == RowFavoriteColor)
            {
                return L("Y toggle favorite color", "Y收藏/取消收藏当前颜色");
            }
            return L("Up tabs  ←→ category  Down back  ↑↓ select  ←→ change/hold to accelerate  Y action", "↑到标签 ←→切分类 ↓返回  ↑↓选择  ←→修改/按住加速  Y执行");
        }

        /// <summary>
        /// Builds each row's text once per frame and reuses it for later GUI events in the same
        /// frame.
        /// </summary>
        private void GetRowText(int row, out string text)
        {
            int frame = Time.frameCount;
            if (frame != m_rowTextFrame)
            {
                m_rowTextFrame = frame;
                m_rowTextCache.Clear();
            }
            if (m_rowTextCache.TryGetValue(row, out text))
            {
                return;
            }
            BuildRowText(row, out text);
            m_rowTextCache[row] = text;
        }

        /// <summary>
        /// Formats one row for the main panel; rows with no case get an empty string.
        /// </summary>
        private void BuildRowText(int row, out string text)
        {
            switch (row)
            {
                case RowReceivedGallery:
                    text = L("[Y] Received images", "[Y] 接收图片图库");
                    break;
                case RowImage:
                    // Shows the selection or a solid-color or none marker, followed by the
                    // [position/total] counter from ImagePosition and ImageTotalCount.
                    text = L("Image: ", "图片：") + (string.IsNullOrEmpty(SprayPaintPlugin.SelectedImage) ? (SprayPaintPlugin.CfgPureColorMode.Value ? L("<solid color>", "<纯色>") : L("<none>", "<未选择>")) : SprayPaintPlugin.SelectedImage) + "  [" + ImagePosition() + "/" + ImageTotalCount() + "]" + L("   [Y open gallery]", "   [Y 打开图库]");
                    break;
                case RowSize:
                    text = L("Size: ", "大小：") + SprayPaintPlugin.CfgSize.Value.ToString("0.00") + " m";
                    break;
                case RowAspect:
                    text = L("Keep aspect: ", "保持比例：") + (SprayPaintPlugin.CfgKeepAspect.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowColor:
                    text = L("Solid color: ", "纯色颜色：") + SprayPaintPlugin.CfgColor.Value + L("   [Y palette]", "   [Y 色板]");
                    break;
                case RowCullEnabled:
                    text = L("Distance culling: ", "距离裁剪：") + (SprayPaintPlugin.CfgCullFarDecals.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowCullDistance:
                    text = L("Cull distance: ", "裁剪距离：") + SprayPaintPlugin.CfgCullDistance.Value.ToString("0") + "m";
                    break;
                case RowDoubleSided:
                    text = L("Back face: ", "双面喷漆：") + (SprayPaintPlugin.CfgDoubleSided.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowShape:
                    text = L("Solid shape: ", "纯色形状：") + ShapeName(SprayPaintPlugin.CfgShape.Value);
                    break;
                case RowPresetPanel:
                    text = L("[Y] Open preset grid (12 slots)", "[Y] 打开预设网格（12 格）");
                    break;
                case RowUsePureColor:
                    text = L("[Y] Solid color: ", "[Y] 纯色模式：") + (SprayPaintPlugin.CfgPureColorMode.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowFavoriteColor:
                    text = L("Favorite color: ", "收藏当前颜色：") + (IsFavoriteColor(SprayPaintPlugin.CfgColor.Value) ? L("YES", "已收藏") : L("NO", "未收藏"));
                    break;
                case RowColorR:
                    text = L("Color R: ", "纯色 R：") + GetColorChannel(0);
                    break;
                case RowColorG:
                    text = L("Color G: ", "纯色 G：") + GetColorChannel(1);
                    break;
                case RowColorB:
                    text = L("Color B: ", "纯色 B：") + GetColorChannel(2);
                    break;
                case RowBrightness:
                    text = L("Brightness: ", "亮度：") + SprayPaintPlugin.CfgImageBrightness.Value.ToString("0.00");
                    break;
                case RowGamma:
                    text = L("Gamma: ", "Gamma：") + SprayPaintPlugin.CfgImageGamma.Value.ToString("0.00");
                    break;
                case RowOpacity:
                    text = L("Opacity: ", "透明度：") + Mathf.RoundToInt(SprayPaintPlugin.CfgOpacity.Value * 100f) + "%";
                    break;
                case RowLifetime:
                    text = L("Lifetime: ", "寿命：") + (SprayPaintPlugin.CfgLifetime.Value <= 0f ? L("permanent", "永久") : SprayPaintPlugin.CfgLifetime.Value + "s");
                    break;
                case RowGroundSingleSided:
                    text = L("Floor one-sided: ", "地面单面：") + (SprayPaintPlugin.CfgGroundSingleSided.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowMaxDecals:
                    text = L("Max decals: ", "最大数量：") + SprayPaintPlugin.CfgMaxDecals.Value;
                    break;
                case RowInterval:
                    text = L("Spray interval: ", "喷漆间隔：") + SprayPaintPlugin.CfgInterval.Value.ToString("0.00") + "s";
                    break;
                case RowRotation:
                    text = L("Random rotation: ", "随机旋转：") + (SprayPaintPlugin.CfgRandomRotation.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowNetwork:
                    text = L("Network send: ", "联机发送：") + (SprayPaintPlugin.CfgNetwork.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowMultiplayerMaster:
                    text = L("Multiplayer toggle key: ", "联机功能键：") + SprayPaintPlugin.CfgMultiplayerKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowAutoDownload:
                    text = L("Auto download: ", "自动下载：") + (SprayPaintPlugin.CfgAutoDownload.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowTransferStatus:
                    text = L("Missing: ", "待下载：") + SprayFileTransfer.MissingCount + L("   Transferring: ", "   传输中：") + SprayFileTransfer.PendingCount;
                    string progress = SprayFileTransfer.ProgressText();
                    if (!string.IsNullOrEmpty(progress))
                    {
                        text = text + "   " + progress;
                    }
                    break;
                case RowServeFiles:
                    text = L("Serve files: ", "允许发送文件：") + (SprayPaintPlugin.CfgServeFiles.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowUploadLimit:
                    text = L("Upload limit: ", "上传限速：") + (SprayPaintPlugin.CfgUploadLimitKB.Value <= 0 ? L("unlimited", "不限速") : SprayPaintPlugin.CfgUploadLimitKB.Value + " KB/s");
                    break;
                case RowPerPlayerUpload:
                    // Adds a note that the per-player setting has no effect while the upload limit
                    // is unlimited.
                    text = L("Per-player upload: ", "每人独立限速：") + (SprayPaintPlugin.CfgPerPlayerUpload.Value ? L("ON", "开") : L("OFF", "关")) + (SprayPaintPlugin.CfgUploadLimitKB.Value <= 0 ? L("  (N/A when unlimited)", "  （不限速时无效）") : "");
                    break;
                case RowRemoteGifBudget:
                    text = L("Remote GIF animations: ", "远程GIF动画上限：") + (SprayPaintPlugin.CfgMaxVisibleRemoteGifs.Value <= 0 ? L("unlimited", "不限制") : SprayPaintPlugin.CfgMaxVisibleRemoteGifs.Value.ToString()) + L("  (current ", "  （当前 ") + SprayDecalFactory.CountRemoteGifs() + ")";
                    break;
                case RowRemoteScale:
                    text = L("Remote image size: ", "联机图片大小：") + (SprayPaintPlugin.CfgRemoteSizeMeters.Value <= 0f ? L("follow sender", "跟随对方") : SprayPaintPlugin.CfgRemoteSizeMeters.Value.ToString("0.##") + "m");
                    break;
                case RowHideRemotePlayers:
                    text = L("Hide specific teammates", "隐藏指定队友") + L("   [Y open]", "   [Y 打开]");
                    break;
                case RowStaticBrightness:
                    text = L("Static brightness: ", "静态图亮度：") + SprayPaintPlugin.CfgStaticBrightness.Value.ToString("0.00");
                    break;
                case RowStaticGamma:
                    text = L("Static gamma: ", "静态图Gamma：") + SprayPaintPlugin.CfgStaticGamma.Value.ToString("0.00");
                    break;
                case RowStaticOpacity:
                    text = L("Static opacity: ", "静态图透明度：") + SprayPaintPlugin.CfgStaticOpacity.Value.ToString("0.00");
                    break;
                case RowGifBrightness:
                    text = L("GIF brightness: ", "GIF亮度：") + SprayPaintPlugin.CfgGifBrightness.Value.ToString("0.00");
                    break;
                case RowGifGamma:
                    text = L("GIF gamma: ", "GIF Gamma：") + SprayPaintPlugin.CfgGifGamma.Value.ToString("0.00");
                    break;
                case RowGifOpacity:
                    text = L("GIF opacity: ", "GIF透明度：") + SprayPaintPlugin.CfgGifOpacity.Value.ToString("0.00");
                    break;
                case RowPureBrightness:
                    text = L("Solid brightness: ", "纯色亮度：") + SprayPaintPlugin.CfgPureBrightness.Value.ToString("0.00");
                    break;
                case RowPureGamma:
                    text = L("Solid gamma: ", "纯色Gamma：") + SprayPaintPlugin.CfgPureGamma.Value.ToString("0.00");
                    break;
                case RowPureOpacity:
                    text = L("Solid opacity: ", "纯色透明度：") + SprayPaintPlugin.CfgPureOpacity.Value.ToString("0.00");
                    break;
                case RowMenuOpacity:
                    text = L("Menu opacity: ", "菜单透明度：") + Mathf.RoundToInt(SprayPaintPlugin.CfgMenuOpacity.Value * 100f) + "%";
                    break;
                case RowMenuX:
                    text = L("Menu X: ", "菜单 X：") + Mathf.RoundToInt(m_panelX) + L("  (←→)", "  (←→)");
                    break;
                case RowMenuY:
                    text = L("Menu Y: ", "菜单 Y：") + Mathf.RoundToInt(m_panelY) + L("  (←→)", "  (←→)");
                    break;
                case RowLanguage:
                    text = L("Language: ", "语言：") + (LanguageCode == "zh" ? "中文" : LanguageCode == "ko" ? "한국어" : "English");
                    break;
                case RowSpraySound:
                    text = L("Spray sound: ", "喷漆音效：") + (SprayPaintPlugin.CfgSpraySound.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowSprayKey:
                    text = L("Spray key: ", "喷漆快捷键：") + SprayPaintPlugin.CfgKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowRequest:
                    text = L("Request key: ", "请求缺图键：") + SprayPaintPlugin.CfgRequestKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowClear:
                    text = L("Clear all fields key: ", "清空联机和本地全场图片键：") + SprayPaintPlugin.CfgClearKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowUndo:
                    text = L("Undo key: ", "撤销键：") + SprayPaintPlugin.CfgUndoKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowClearLocal:
                    text = L("Clear local only key: ", "只清空本地图片键：") + SprayPaintPlugin.CfgClearLocalKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowClearRemote:
                    text = L("Clear multiplayer images key: ", "清除联机图片键：") + SprayPaintPlugin.CfgClearRemoteKey.Value + L("   [Y rebind]", "   [Y 改键]");
                    break;
                case RowResetDefaults:
                    text = L("Reset all settings to defaults", "恢复默认设置");
                    break;
                case RowAvoidOverlap:
                    text = L("Avoid overlap: ", "避免重叠：") + (SprayPaintPlugin.CfgAvoidOverlap.Value ? L("ON", "开") : L("OFF", "关")) + L("  (dist ", "  (距离 ") + SprayPaintPlugin.CfgOverlapDistance.Value.ToString("0.00") + ")";
                    break;
                case RowMaxTexture:
                    text = L("Image max size: ", "图片最大分辨率：") + (SprayPaintPlugin.CfgMaxTextureSize.Value <= 0 ? L("unlimited", "不限制") : SprayPaintPlugin.CfgMaxTextureSize.Value.ToString());
                    break;
                case RowStaticBC7:
                    text = L("Static BC7F: ", "静态图BC7F压缩：") + (SprayPaintPlugin.CfgStaticUseBC7.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowStaticBC7Max:
                    text = L("Static BC7F max size: ", "静态图BC7F最大分辨率：") + SprayPaintPlugin.CfgStaticBC7MaxSize.Value;
                    break;
                case RowAtlasBC7:
                    text = L("GIF atlas BC7F: ", "GIF图集BC7F压缩：") + (SprayPaintPlugin.CfgAtlasUseBC7.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                // Only five flag values have names; any other value, including 255 from the choice
                // list, shows as Default.
                case RowAtlasBC7Quality:
                {
                    string quality = "Default";
                    if (SprayPaintPlugin.CfgAtlasBC7Flags.Value == 128)
                    {
                        quality = "Fastest";
                    }
                    else if (SprayPaintPlugin.CfgAtlasBC7Flags.Value == 176)
                    {
                        quality = "Faster";
                    }
                    else if (SprayPaintPlugin.CfgAtlasBC7Flags.Value == 179)
                    {
                        quality = "Fast";
                    }
                    else if (SprayPaintPlugin.CfgAtlasBC7Flags.Value == 1023)
                    {
                        quality = "PartiallyAnalytical";
                    }
                    else if (SprayPaintPlugin.CfgAtlasBC7Flags.Value == 3967)
                    {
                        quality = "NonAnalytical";
                    }
                    text = L("BC7F quality: ", "BC7F编码质量：") + quality;
                    break;
                }
                case RowAtlasMaxSize:
                    text = L("GIF atlas max size: ", "GIF图集最大分辨率：") + (SprayPaintPlugin.CfgAtlasMaxSize.Value <= 0 ? L("unlimited", "不限制") : SprayPaintPlugin.CfgAtlasMaxSize.Value.ToString());
                    break;
                case RowCompressTransfer:
                    text = L("Compress transfer: ", "传输压缩：") + (SprayPaintPlugin.CfgCompressTransfer.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowReceiveDimension:
                    text = L("Receive max dimension: ", "接收最大尺寸：") + (SprayPaintPlugin.CfgMaxReceiveImageDimension.Value <= 0 ? L("unlimited", "不限制") : SprayPaintPlugin.CfgMaxReceiveImageDimension.Value.ToString());
                    break;
                case RowMaxDownloadMB:
                    text = L("Max download: ", "最大下载：") + SprayPaintPlugin.CfgMaxDownloadMB.Value + " MB";
                    break;
                case RowRemoteSpraySize:
                    text = L("Received spray size: ", "接收喷漆大小：") + (SprayPaintPlugin.CfgRemoteSpraySize.Value <= 0f ? L("sender size", "跟随发送者") : SprayPaintPlugin.CfgRemoteSpraySize.Value.ToString("0.##") + "m");
                    break;
                case RowShowMissingPlaceholder:
                    text = L("Missing placeholder: ", "缺图占位符：") + (SprayPaintPlugin.CfgShowMissingPlaceholder.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowSteamP2P:
                    text = L("Steam P2P transfer: ", "Steam P2P 传输：") + (SprayPaintPlugin.CfgSteamP2P.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowPauseDownload:
                    text = L("Downloads paused: ", "下载暂停：") + (SprayFileTransfer.DownloadsPaused ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowMissingList:
                    text = L("Missing images: ", "缺图列表：") + SprayFileTransfer.MissingCount + L("   [Y open/select]", "   [Y 打开/选择]");
                    break;
                case RowRemoteMaxPerPlayer:
                    text = L("Remote per player: ", "每人远程上限：") + (SprayPaintPlugin.CfgRemoteMaxPerPlayer.Value <= 0 ? L("unlimited", "不限制") : SprayPaintPlugin.CfgRemoteMaxPerPlayer.Value.ToString());
                    break;
                case RowRemoteLifetime:
                    text = L("Remote lifetime: ", "远程消失时间：") + (SprayPaintPlugin.CfgRemoteLifetime.Value <= 0f ? L("permanent", "永久") : SprayPaintPlugin.CfgRemoteLifetime.Value.ToString("0") + "s");
                    break;
                case RowSenderMaxUniqueImages:
                    // 0 is labelled permanent here, as in the lifetime rows.
                    text = L("My image limit: ", "发送端图片上限：") + (SprayPaintPlugin.CfgSenderMaxUniqueImages.Value <= 0 ? L("permanent", "永久") : SprayPaintPlugin.CfgSenderMaxUniqueImages.Value.ToString());
                    break;
                case RowPreferBakedAtlas:
                {
                    int m = SprayPaintPlugin.CfgAtlasMode == null ? 0 : SprayPaintPlugin.CfgAtlasMode.Value;
                    text = L("Baked atlas: ", "接收成品图集：") + (m == 2 ? L("ON", "开") : m == 1 ? L("AUTO 30s", "自动 30秒") : L("OFF", "关"));
                    break;
                }
                // Shows whether transfer is currently allowed as reported by the transfer code,
                // not the stored setting, plus whether this player is the host.
                case RowHostAllowTransfer:
                    text = L("Host transfer permission: ", "房主允许传输：") + (SprayFileTransfer.CanTransfer() ? L("ON", "开") : L("OFF", "关")) + (SNetwork.SNet.IsMaster ? L("  (host)", "  (房主)") : L("  (host only)", "  (仅房主可改)"));
                    break;
                case RowTransferMaxSize:
                    text = L("Transfer max size: ", "传输最大分辨率：") + SprayPaintPlugin.CfgTransferMaxTextureSize.Value;
                    break;
                case RowRemoteThrottle:
                    text = L("Remote throttle: ", "联机限流：") + (SprayPaintPlugin.CfgRemoteThrottle.Value ? L("ON", "开") : L("OFF", "关")) + L("  chunks=", "  分块=") + SprayPaintPlugin.CfgIncomingChunksPerFrame.Value + L(" spawn=", " 生成=") + SprayPaintPlugin.CfgRemoteSpawnPerFrame.Value;
                    break;
                case RowTransferJpegQuality:
                    text = L("Transfer JPEG quality: ", "传输JPEG质量：") + SprayPaintPlugin.CfgTransferJpegQuality.Value + "%";
                    break;
                case RowTransferPngAsJpeg:
                    text = L("Send PNG as JPEG: ", "发送PNG转JPG：") + (SprayPaintPlugin.CfgTransferPngAsJpeg.Value ? L("ON", "开") : L("OFF", "关"));
                    break;
                case RowOverlapDistance:
                    text = L("Overlap distance: ", "重叠距离：") + SprayPaintPlugin.CfgOverlapDistance.Value.ToString("0.00") + " m";
                    break;
                case RowOverlapSizeRatio:
                    text = L("Overlap size ratio: ", "重叠大小比例：") + SprayPaintPlugin.CfgOverlapSizeRatio.Value.ToString("0.00");
                    break;
                case RowOverlapEdgeRatio:
                    text = L("Overlap edge ratio: ", "重叠边缘比例：") + SprayPaintPlugin.CfgOverlapEdgeRatio.Value.ToString("0.00");
                    break;
                case RowOverlapNormal:
                    text = L("Overlap normal similarity: ", "重叠法线相似度：") + SprayPaintPlugin.CfgOverlapNormalDot.Value.ToString("0.00");
                    break;
                case RowRemoteChunks:
                    text = L("Remote throttle: ", "联机限流：") + ThrottlePresetName();
                    break;
                case RowOverlapPreset:
                    text = L("Overlap preset: ", "避免重叠预设：") + OverlapPresetName();
                    break;
                default:
                    text = "";
                    break;
            }
        }
    }
}
