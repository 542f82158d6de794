/*
 * Maps characters and two fixed cells onto an 8×8 texture atlas, and picks random sign words that
 * fit a length limit. Cell turns a cell index into a UV rectangle. IndexOf turns a character into
 * its position in Characters, which is the index passed to Cell. Solid and RingCell name the last
 * two cells.
 */
using UnityEngine;

namespace NeonRain
{
    public static class GlyphAtlas
    {
        public const int Cells = 8;

        public const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789*&-$#!'./";

        public static readonly string[] VerticalWords =
        {
            "BAR", "HOTEL", "MOTEL", "DINER", "PIZZA", "CAFE", "BOOKS", "PAWN", "LIQUOR",
            "TATTOO", "ARCADE", "GARAGE", "DELI", "OPEN", "JAZZ", "BEER", "TAXI", "LOANS",
            "GYM", "BBQ", "TACOS", "DONUTS", "VINYL", "RADIO", "CINEMA", "CASINO",
            "EAT", "DRUGS", "GRILL", "BLUES", "MOVIES", "POOL", "SALOON", "LOUNGE"
        };

        public static readonly string[] BannerWords =
        {
            "OPEN 24 HRS", "BURGERS", "COCKTAILS", "DINER", "LIQUOR STORE", "PIZZA", "ARCADE",
            "VACANCY", "BBQ & BEER", "HOT DOGS", "CHECKS CASHED", "LIVE MUSIC", "DONUTS",
            "MOTEL", "EAT", "BOWLING", "ROCK & ROLL", "COFFEE", "STEAKS", "* OPEN *",
            "PAWN SHOP", "TATTOOS", "ICE COLD BEER", "GAS", "NO VACANCY", "DRIVE IN",
            "FRIED CHICKEN", "PANCAKES", "CAR WASH", "SALOON", "BAIL BONDS", "BOOKS",
            "JAZZ CLUB", "I # NY", "LOTTO", "COLD BEER", "24/7"
        };

        public const int RingCell = 62;
        public const int SolidCell = 63;

        /// <summary>
        /// Row-major layout. For example, index 10 gives col 2 and row 1, so the rect is x 0.252, y
        /// 0.127, with width and height 0.121.
        /// </summary>
        public static Rect Cell(int index)
        {
            float s = 1f / Cells;
            int col = index % Cells;
            int row = index / Cells;
            // Inset slightly so a neighbouring cell can't bleed in.
            return new Rect(col * s + 0.002f, row * s + 0.002f, s - 0.004f, s - 0.004f);
        }

        public static int IndexOf(char c)
        {
            // Returns -1 for any character not in Characters, such as a space, so callers must
            // check before passing the result to Cell.
            return Characters.IndexOf(char.ToUpperInvariant(c));
        }

        public static Rect Solid => Cell(SolidCell);

        /// <summary>Picks a word no longer than maxChars, falling back to a short one.</summary>
        public static string Pick(string[] words, int maxChars, System.Random rng)
        {
            // Makes at most 12 random draws, so a list with few short words can still fall through
            // to the fallback. An empty array throws on the first index.
            for (int tries = 0; tries < 12; tries++)
            {
                var w = words[rng.Next(words.Length)];
                if (w.Length <= maxChars) return w;
            }
            // The fallback word is not taken from the list. For maxChars 2 it gives "EA", and for
            // 1 or less it gives "E".
            return maxChars >= 3 ? "BAR" : "EAT".Substring(0, Mathf.Max(1, maxChars));
        }
    }
}
