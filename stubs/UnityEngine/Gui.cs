// Stand-in for Unity's immediate-mode GUI (written for Neon Rain from how its scripts call it; not Unity's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace UnityEngine
{
    /// <summary>
    /// Only mouse, layout, repaint and used events exist here, while Unity also has key, scroll,
    /// drag and other event types.
    /// </summary>
    public enum EventType { MouseDown, MouseUp, MouseMove, Repaint, Layout, Used }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    // The name is the font family asked of the system; a missing family falls back to the default font.
    public class Font : Object { }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
            richText = other.richText; font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>
        /// Measures the bare text only, because this style has no padding to add as Unity's
        /// CalcSize does.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var t = TextLayout.Build(this, content?.text, Color.white);
            return new Vector2(t.Width, t.Height);
        }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (GuiDriver.recording == null || string.IsNullOrEmpty(text)) return;
            var t = TextLayout.Build(style, text, color);
            float[] f = { 0f, 0.5f, 1f };
            int a = (int)style.alignment;
            float ox = position.x, oy = position.y + f[a / 3] * (position.height - t.Height);
            var runs = new TextLayout.Run[t.Runs.Count];
            for (int i = 0; i < runs.Length; i++)
            {
                var r = t.Runs[i];
                r.X += ox + f[a % 3] * (position.width - t.LineWidths[r.Line]);
                r.Y += oy;
                runs[i] = r;
            }
            GuiDriver.recording.Add(new GuiCmd { M = GuiDriver.ToSk(matrix), Runs = runs });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (GuiDriver.recording == null || image == null) return;
            var c = color;
            var cmd = new GuiCmd { M = GuiDriver.ToSk(matrix), Dest = new SKRect(position.x, position.y, position.xMax, position.yMax),
                Tint = new SKColor(GuiDriver.Byte(c.r), GuiDriver.Byte(c.g), GuiDriver.Byte(c.b), GuiDriver.Byte(c.a)) };
            if (image != Texture2D.whiteTexture)   // the white texture is a plain box of GUI.color
            {
                cmd.Image = image.Snapshot();
                if (cmd.Image == null) return;
                cmd.Sampling = image.filterMode == FilterMode.Point ? new SKSamplingOptions(SKFilterMode.Nearest)
                    : new SKSamplingOptions(SKFilterMode.Linear, image.filterMode == FilterMode.Trilinear ? SKMipmapMode.Linear : SKMipmapMode.None);
            }
            GuiDriver.recording.Add(cmd);
        }
    }

    public static class GUIUtility
    {
        // Rotates what follows clockwise on screen (y points down) about pivotPoint, given in the current GUI space.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float rad = angle * (MathF.PI / 180f), c = MathF.Cos(rad), s = MathF.Sin(rad);
            float px = pivotPoint.x, py = pivotPoint.y;
            var r = new Matrix4x4
            {
                m00 = c, m01 = -s, m10 = s, m11 = c, m22 = 1f, m33 = 1f,
                m03 = px - c * px + s * py, m13 = py - s * px - c * py
            };
            GUI.matrix = GUI.matrix * r;
        }
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        internal Vector2 screenPosition;

        // The pointer in the space of the GUI.matrix in effect when it is read.
        public Vector2 mousePosition
        {
            get
            {
                if (!GuiDriver.ToSk(GUI.matrix).TryInvert(out var inv)) return screenPosition;
                var p = inv.MapPoint(screenPosition.x, screenPosition.y);
                return new Vector2(p.X, p.Y);
            }
        }

        public void Use() => type = EventType.Used;
    }

    // One recorded draw: a texture (or a plain box when Image is null) or placed text runs, under a GUI matrix.
    internal sealed class GuiCmd
    {
        public SKMatrix M;
        public SKImage Image;
        public SKSamplingOptions Sampling;
        public SKRect Dest;
        public SKColor Tint;
        public TextLayout.Run[] Runs;

        public void Draw(SKCanvas canvas, SKPaint paint)
        {
            canvas.SetMatrix(M);
            if (Runs != null)
            {
                foreach (var r in Runs)
                {
                    paint.Color = r.Color;
                    canvas.DrawText(r.Text, r.X, r.Y, SKTextAlign.Left, r.Font, paint);
                }
                return;
            }
            paint.Color = Tint;
            if (Image == null) { canvas.DrawRect(Dest, paint); return; }
            // Tint multiplies the texture: white paint carrying the alpha, a colour matrix for the rest.
            paint.Color = SKColors.White;
            using var filter = SKColorFilter.CreateColorMatrix(new[]
            {
                Tint.Red / 255f, 0, 0, 0, 0, 0, Tint.Green / 255f, 0, 0, 0,
                0, 0, Tint.Blue / 255f, 0, 0, 0, 0, 0, Tint.Alpha / 255f, 0
            });
            paint.ColorFilter = filter;
            canvas.DrawImage(Image, Dest, Sampling, paint);
            paint.ColorFilter = null;
        }
    }

    // Text laid out in runs of one font and colour; positions relative to the block's top-left.
    internal sealed class TextLayout
    {
        internal struct Run
        {
            public string Text;
            public SKFont Font;
            public SKColor Color;
            public float X, Y;
            public int Line;
        }

        public readonly List<Run> Runs = new List<Run>();
        public readonly List<float> LineWidths = new List<float>();
        public float Width, Height;

        const string DefaultFamily = "DejaVu Sans";
        static readonly Dictionary<(string, bool, bool), SKTypeface> faces = new Dictionary<(string, bool, bool), SKTypeface>();
        static readonly Dictionary<(SKTypeface, int, bool, bool), SKFont> fonts = new Dictionary<(SKTypeface, int, bool, bool), SKFont>();
        static readonly Dictionary<(int, bool, bool), SKTypeface> fallbacks = new Dictionary<(int, bool, bool), SKTypeface>();

        static SKFontStyle Style(bool bold, bool italic) =>
            new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

        static SKTypeface Face(string family, bool bold, bool italic)
        {
            var key = (family ?? "", bold, italic);
            if (!faces.TryGetValue(key, out var tf))
            {
                tf = family != null ? SKFontManager.Default.MatchFamily(family, Style(bold, italic)) : null;
                faces[key] = tf ??= SKTypeface.FromFamilyName(DefaultFamily, Style(bold, italic)) ?? SKTypeface.Default;
            }
            return tf;
        }

        static SKFont GetFont(SKTypeface tf, int size, bool bold, bool italic)
        {
            var key = (tf, size, bold, italic);
            if (!fonts.TryGetValue(key, out var f))
            {
                // Synthesise the style when the family has no bold or italic face.
                fonts[key] = f = new SKFont(tf, size)
                {
                    Subpixel = true, Edging = SKFontEdging.Antialias,
                    Embolden = bold && tf.FontStyle.Weight < (int)SKFontStyleWeight.SemiBold,
                    SkewX = italic && tf.FontStyle.Slant == SKFontStyleSlant.Upright ? -0.22f : 0f
                };
            }
            return f;
        }

        static Line NewLine(SKFont f) => new Line { Ascent = -f.Metrics.Ascent, Height = LineHeight(f) };
        static float LineHeight(SKFont f) { var m = f.Metrics; return m.Descent - m.Ascent + m.Leading; }

        sealed class Line { public float Width, Ascent, Height; }

        public static TextLayout Build(GUIStyle style, string text, Color tint)
        {
            var t = new TextLayout();
            text ??= "";
            string family = style.font != null && !string.IsNullOrEmpty(style.font.name) ? style.font.name : null;
            int baseSize = style.fontSize > 0 ? style.fontSize : 14;
            bool bold = style.fontStyle == FontStyle.Bold || style.fontStyle == FontStyle.BoldAndItalic;
            bool italic = style.fontStyle == FontStyle.Italic || style.fontStyle == FontStyle.BoldAndItalic;
            var sizes = new Stack<int>();
            var colors = new Stack<Color>();
            int bolds = 0, italics = 0;
            var baseFont = GetFont(Face(family, bold, italic), baseSize, bold, italic);
            var lines = new List<Line> { NewLine(baseFont) };
            var sb = new StringBuilder();

            void Flush()
            {
                if (sb.Length == 0) return;
                bool b = bold || bolds > 0, i = italic || italics > 0;
                int size = sizes.Count > 0 ? sizes.Peek() : baseSize;
                var primary = GetFont(Face(family, b, i), size, b, i);
                var c = colors.Count > 0 ? colors.Peek() : style.normal.textColor;
                var col = new SKColor(GuiDriver.Byte(c.r * tint.r), GuiDriver.Byte(c.g * tint.g), GuiDriver.Byte(c.b * tint.b), GuiDriver.Byte(c.a * tint.a));
                string s = sb.ToString();
                sb.Clear();
                if (primary.ContainsGlyphs(s)) { t.Add(lines, s, primary, col); return; }
                // Characters the font lacks come from a system font that has them.
                int start = 0;
                SKFont cur = null;
                for (int k = 0; k < s.Length; k += char.IsSurrogatePair(s, k) ? 2 : 1)
                {
                    int cp = char.ConvertToUtf32(s, k);
                    var f = primary.ContainsGlyph(cp) ? primary : GetFont(Fallback(cp, b, i) ?? primary.Typeface, size, b, i);
                    if (cur != null && f != cur) { t.Add(lines, s.Substring(start, k - start), cur, col); start = k; }
                    cur = f;
                }
                t.Add(lines, s.Substring(start), cur, col);
            }

            for (int k = 0; k < text.Length; k++)
            {
                char ch = text[k];
                if (ch == '\n')
                {
                    Flush();
                    lines.Add(NewLine(baseFont));
                    continue;
                }
                int end = ch == '<' && style.richText ? text.IndexOf('>', k) : -1;
                if (end > k)
                {
                    string tag = text.Substring(k + 1, end - k - 1);
                    bool close = tag.StartsWith("/");
                    string name = (close ? tag.Substring(1) : tag).Split('=')[0].Trim().ToLowerInvariant();
                    string arg = tag.Contains('=') ? tag.Substring(tag.IndexOf('=') + 1).Trim().Trim('"') : null;
                    bool ok = true;
                    int n = 0;
                    Color c = default;
                    if (close) ok = name == "b" ? bolds > 0 : name == "i" ? italics > 0 : name == "size" ? sizes.Count > 0 : name == "color" && colors.Count > 0;
                    else if (name == "size") ok = int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0;
                    else if (name == "color") ok = ParseColor(arg, out c);
                    else ok = (name == "b" || name == "i") && arg == null;
                    if (ok)
                    {
                        Flush();
                        if (name == "b") bolds += close ? -1 : 1;
                        else if (name == "i") italics += close ? -1 : 1;
                        else if (name == "size") { if (close) sizes.Pop(); else sizes.Push(n); }
                        else if (close) colors.Pop();
                        else colors.Push(c);
                        k = end;
                        continue;
                    }
                }
                sb.Append(ch);
            }
            Flush();

            // Lines stack downwards; each run sits on its line's baseline.
            float top = 0f;
            foreach (var l in lines)
            {
                t.LineWidths.Add(l.Width);
                t.Width = Math.Max(t.Width, l.Width);
                for (int i = 0; i < t.Runs.Count; i++)
                    if (t.Runs[i].Line == t.LineWidths.Count - 1) { var r = t.Runs[i]; r.Y = top + l.Ascent; t.Runs[i] = r; }
                top += l.Height;
            }
            t.Height = top;
            return t;
        }

        void Add(List<Line> lines, string s, SKFont font, SKColor col)
        {
            var l = lines[lines.Count - 1];
            Runs.Add(new Run { Text = s, Font = font, Color = col, X = l.Width, Line = lines.Count - 1 });
            l.Width += font.MeasureText(s);
            l.Ascent = Math.Max(l.Ascent, -font.Metrics.Ascent);
            l.Height = Math.Max(l.Height, LineHeight(font));
        }

        static SKTypeface Fallback(int cp, bool bold, bool italic)
        {
            var key = (cp, bold, italic);
            if (!fallbacks.TryGetValue(key, out var tf))
                fallbacks[key] = tf = SKFontManager.Default.MatchCharacter(DefaultFamily, Style(bold, italic), null, cp);
            return tf;
        }

        static bool ParseColor(string s, out Color c)
        {
            c = default;
            if (s == null) return false;
            s = s.Trim();
            // Only these seven colour names are known here. Other names that Unity's rich text
            // accepts, such as orange or purple, fail, and the tag is then drawn as text.
            switch (s.ToLowerInvariant())
            {
                case "white": c = Color.white; return true;
                case "black": c = Color.black; return true;
                case "red": c = new Color(1f, 0f, 0f); return true;
                case "green": c = new Color(0f, 0.5f, 0f); return true;
                case "blue": c = new Color(0f, 0f, 1f); return true;
                case "yellow": c = new Color(1f, 0.92f, 0.016f); return true;
                case "cyan": c = Color.cyan; return true;
            }
            if (!s.StartsWith("#") || (s.Length != 7 && s.Length != 9)
                || !uint.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 7) v = v << 8 | 0xFF;
            c = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    internal static class GuiDriver
    {
        internal sealed class Layer
        {
            public int Depth, Order;
            public List<GuiCmd> Commands;
        }

        static readonly Queue<Vector2> clicks = new Queue<Vector2>();
        static Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        static Vector2 mouse;
        internal static List<GuiCmd> recording;          // non-null while a Repaint pass records

        // The last Repaint's display list, in drawing order: highest depth first, creation order within a depth.
        internal static List<Layer> Layers { get; private set; } = new List<Layer>();

        public static void QueueClick(float x, float y)
        {
            lock (clicks) clicks.Enqueue(new Vector2(x, y));
        }

        public static void RunFrame(List<MonoBehaviour> targets)
        {
            // Lowest depth (as left by the previous frame) gets events first; creation order breaks ties.
            var order = targets.Select((b, i) => (b, i)).OrderBy(t => depths.TryGetValue(t.b, out int d) ? d : 0).ToList();
            while (true)
            {
                Vector2 click;
                lock (clicks)
                {
                    if (clicks.Count == 0) break;
                    click = clicks.Dequeue();
                }
                mouse = click;
                // Pointer movement reaches scripts only as part of a click: each queued click
                // sends MouseMove, MouseDown and MouseUp back to back at one point, unlike Unity,
                // where movement, press and release arrive as separate input.
                foreach (var type in new[] { EventType.MouseMove, EventType.MouseDown, EventType.MouseUp })
                {
                    Pass(order, EventType.Layout, null);
                    Pass(order, type, null);
                }
            }
            Pass(order, EventType.Layout, null);
            var layers = new List<Layer>();
            Pass(order, EventType.Repaint, layers);
            Layers = layers.OrderByDescending(l => l.Depth).ThenBy(l => l.Order).ToList();
            Event.current = null;
            var live = new HashSet<MonoBehaviour>(targets);
            foreach (var b in depths.Keys.Where(b => !live.Contains(b)).ToList()) depths.Remove(b);
        }

        static void Pass(List<(MonoBehaviour b, int i)> order, EventType type, List<Layer> layers)
        {
            var e = new Event { type = type, screenPosition = mouse };
            foreach (var (b, i) in order)
            {
                if (!b || !b.isActiveAndEnabled) continue;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.depth = 0;
                Event.current = e;
                if (layers != null) recording = new List<GuiCmd>();
                Engine.Call(b, "OnGUI");
                depths[b] = GUI.depth;
                if (layers != null) layers.Add(new Layer { Depth = GUI.depth, Order = i, Commands = recording });
                recording = null;
            }
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.depth = 0;
        }

        internal static SKMatrix ToSk(Matrix4x4 m) => new SKMatrix(m.m00, m.m01, m.m03, m.m10, m.m11, m.m13, m.m30, m.m31, m.m33);

        internal static byte Byte(float v) => (byte)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
    }
}
