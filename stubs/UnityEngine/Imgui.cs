// Stand-in for Unity's IMGUI (GUI, GUISkin, GUIStyle, Event, Font): nothing drawn, the Repaint pass is recorded.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2
    }

    public partial class Event
    {
        public static Event current { get; set; }

        public EventType type { get; private set; }
        public KeyCode keyCode { get; private set; }

        internal Event(EventType type, KeyCode keyCode)
        {
            this.type = type;
            this.keyCode = keyCode;
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public partial class Font : Object
    {
        // No OS fonts here: the font keeps the first name asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var font = new Font();
            font.name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            return font;
        }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            font = other.font;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static partial class GUI
    {
        private static GUISkin s_skin;
        private static bool s_record;
        private static List<string> s_drawn = new List<string>();

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // One skin for the whole run, so it is there inside and outside OnGUI.
        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    s_skin = new GUISkin();
                }
                return s_skin;
            }
        }

        // Called by EngineHost before each OnGUI pass; only the recorded (Repaint) pass keeps what is drawn.
        internal static void BeginPass(bool record)
        {
            color = new Color(1f, 1f, 1f, 1f);
            matrix = Matrix4x4.identity;
            s_record = record;
            s_drawn = new List<string>();
        }

        // What this pass drew (empty unless it was recorded).
        internal static List<string> EndPass()
        {
            s_record = false;
            return s_drawn;
        }

        /// <summary>
        /// The style argument is ignored here, unlike Unity, which lays out and renders the text
        /// with it. Only the transformed rect and the text are recorded. GUI.color, which tints
        /// Unity's drawing, does not appear in the record.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (s_record)
            {
                s_drawn.Add("label " + Place(position) + " \"" + (text ?? "").Replace("\n", "\\n") + "\"");
            }
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// alphaBlend is ignored in this stub, unlike Unity, which uses it to choose blended
        /// drawing. ScaleToFit letterboxes as Unity does: a 200x100 texture in a 100x100 rect is
        /// recorded as 100x50, moved down by 25.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!s_record || image == null)
            {
                return;
            }
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0 && position.height > 0)
            {
                // The largest rect of the texture's aspect that fits, centred.
                float aspect = (float)image.width / image.height;
                if (position.width / position.height > aspect)
                {
                    float w = position.height * aspect;
                    position = new Rect(position.x + (position.width - w) * 0.5f, position.y, w, position.height);
                }
                else
                {
                    float h = position.width / aspect;
                    position = new Rect(position.x, position.y + (position.height - h) * 0.5f, position.width, h);
                }
            }
            string format = image is Texture2D tex ? tex.format.ToString() : image.GetType().Name;
            s_drawn.Add("texture " + Place(position) + " " + image.width + "x" + image.height + " " + format + " \"" + image.name + "\"");
        }

        private static string Place(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x, r.y, 0f));
            Vector3 b = matrix.MultiplyPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            return Num(a.x) + "," + Num(a.y) + "," + Num(b.x - a.x) + "," + Num(b.y - a.y);
        }

        private static string Num(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
