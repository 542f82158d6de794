/*
 * Static helpers for drawing in immediate-mode GUI, meant to be called during OnGUI. Derive caches
 * copies of styles keyed by the source style and the requested overrides, so each combination is
 * built once and then shared. Text and Glow draw a label in several tinted passes, and Bar and Box
 * fill rectangles with the built-in white texture tinted by GUI.color.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>Immediate-mode GUI helpers: cached derived styles, the display
    /// font, shadowed and glowing text, bars and boxes.</summary>
    public static class NeonGui
    {
        private static readonly Dictionary<(GUIStyle, int, int, int, int), GUIStyle> derived = new();
        private static Font display;
        /// <summary>
        /// Loaded from Resources on first use and cached; if the load returns null, it is tried
        /// again on the next access.
        /// </summary>
        public static Font Display => display != null ? display : (display = Resources.Load<Font>("Fonts/Audiowide-Regular"));

        public static GUIStyle Derive(GUIStyle source, int fontSize = 0, TextAnchor? align = null,
                                      FontStyle? fontStyle = null, bool? rich = null)
        {
            // Unset options become -1 in the key, and a fontSize of 0 or less applies no size
            // override.
            var key = (source, fontSize, align == null ? -1 : (int)align, fontStyle == null ? -1 : (int)fontStyle,
                       rich == null ? -1 : rich.Value ? 1 : 0);
            // The cached style is shared, so changing it (as Text and Glow do with textColor)
            // affects every caller with the same key.
            if (derived.TryGetValue(key, out var s)) return s;
            s = new GUIStyle(source);
            if (fontSize > 0) s.fontSize = fontSize;
            if (align != null) s.alignment = align.Value;
            if (fontStyle != null) s.fontStyle = fontStyle.Value;
            if (rich != null) s.richText = rich.Value;
            return derived[key] = s;
        }

        /// <summary>
        /// Sets the font on the given style itself and returns that same style.
        /// </summary>
        public static GUIStyle WithDisplayFont(GUIStyle style)
        { style.font = Display; return style; }

        public static string FormatTime(float t)
        {
            // Negative times clamp to zero and rounding to whole milliseconds comes first; e.g.
            // 83.4567 s gives 83457 ms, shown as 01:23.457.
            long ms = (long)Math.Round(Mathf.Max(0f, t) * 1000d);

            return $"{ms / 60000:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
        }

        public static void Text(Rect r, string s, GUIStyle style, Color c)
        {
            // If the passed style has no font, the display font is set on that style itself.
            if (style.font == null) style.font = Display;
            // The shadow pass draws 60% black, offset 2 right and 3 down; the style is left with
            // textColor set to c.
            style.normal.textColor = new Color(0, 0, 0, 0.6f);
            GUI.Label(new Rect(r.x + 2, r.y + 3, r.width, r.height), s, style);
            style.normal.textColor = c;
            GUI.Label(r, s, style);
        }

        public static void Glow(Rect r, string s, GUIStyle style, Color c)
        {
            if (style.font == null) style.font = Display;
            var glow = new Color(c.r, c.g, c.b, 0.18f);
            style.normal.textColor = glow;
            // Eight copies at 45° steps on a 4-pixel circle, each at 0.18 alpha, are stacked under
            // the main label.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                GUI.Label(new Rect(r.x + Mathf.Cos(a) * 4f, r.y + Mathf.Sin(a) * 4f, r.width, r.height), s, style);
            }
            style.normal.textColor = c;
            GUI.Label(r, s, style);
        }

        public static void Bar(Rect r, float v, Color c)
        {
            Box(r, new Color(1, 1, 1, 0.08f));
            // v is clamped to 0..1 so the fill stays inside r; a faint band 4 pixels taller on
            // each side matches the fill width.
            Box(new Rect(r.x, r.y, r.width * Mathf.Clamp01(v), r.height), c);
            Box(new Rect(r.x, r.y - 4, r.width * Mathf.Clamp01(v), r.height + 8), new Color(c.r, c.g, c.b, 0.15f));
        }

        public static void Box(Rect r, Color c)
        {
            var old = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
