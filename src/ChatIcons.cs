/*
 * Draws small white icons from vector descriptions at any pixel size. Each glyph is a list of
 * shape records in Shapes. Get rasterises one with 3 by 3 supersampling through Inside and Hit,
 * then caches the texture per glyph and size. Ink reads the same records to find a glyph's
 * horizontal extent without drawing it. Coverage goes into alpha only, so callers tint the white.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace V2T
{
    /// <summary>
    /// The chat's event icons: white shapes baked into textures (tinted when drawn), cached per
    /// glyph and size.
    /// </summary>
    internal static class ChatIcons
    {
        public enum Glyph
        {
            Down, Skull, Revived, Joined, Left, Stim, Weapon, Part, Bag, Materia, Ammo, Sent,
            Installed, Uninstalled, Shield, Dropped, Destroyed, Ship, Crew,
        }

        // Shapes in a unit square, y down. First number: P polygon (x,y pairs), C disc (cx,cy,r),
        // R ring (cx,cy,r,width), S stroke with round ends (x1,y1,x2,y2,width); + Cut cuts it out.
        private const float P = 0, C = 1, R = 2, S = 3, Cut = 10;

        /// <summary>
        /// Each record is its kind followed by that kind's numbers. Records apply in order: a cut
        /// removes ink laid by earlier records, and a later record can paint over a cut.
        /// </summary>
        private static readonly Dictionary<Glyph, float[][]> Shapes = new Dictionary<Glyph, float[][]>
        {
            [Glyph.Down] = new[] { new[] { S, .5f, .12f, .5f, .6f, .16f }, new[] { P, .2f, .52f, .8f, .52f, .5f, .9f } },
            [Glyph.Skull] = new[] { new[] { C, .5f, .42f, .33f }, new[] { P, .3f, .55f, .7f, .55f, .66f, .88f, .34f, .88f },
                new[] { C + Cut, .37f, .45f, .09f }, new[] { C + Cut, .63f, .45f, .09f } },
            [Glyph.Revived] = new[] { new[] { S, .5f, .18f, .5f, .82f, .2f }, new[] { S, .18f, .5f, .82f, .5f, .2f } },
            [Glyph.Joined] = new[] { new[] { S, .1f, .5f, .55f, .5f, .14f }, new[] { P, .45f, .26f, .72f, .5f, .45f, .74f },
                new[] { S, .86f, .14f, .86f, .86f, .12f } },
            [Glyph.Left] = new[] { new[] { S, .14f, .14f, .14f, .86f, .12f }, new[] { S, .3f, .5f, .75f, .5f, .14f },
                new[] { P, .65f, .26f, .92f, .5f, .65f, .74f } },
            [Glyph.Stim] = new[] { new[] { S, .3f, .7f, .68f, .32f, .2f }, new[] { S, .3f, .7f, .1f, .9f, .05f },
                new[] { S, .62f, .2f, .8f, .38f, .08f }, new[] { S, .74f, .26f, .88f, .12f, .06f } },
            [Glyph.Weapon] = new[] { new[] { P, .08f, .32f, .92f, .32f, .92f, .48f, .5f, .48f, .42f, .82f, .26f, .82f, .3f, .48f, .08f, .48f } },
            [Glyph.Part] = new[] { new[] { C, .5f, .5f, .3f }, new[] { S, .5f, .1f, .5f, .9f, .16f }, new[] { S, .1f, .5f, .9f, .5f, .16f },
                new[] { S, .22f, .22f, .78f, .78f, .16f }, new[] { S, .22f, .78f, .78f, .22f, .16f }, new[] { C + Cut, .5f, .5f, .13f } },
            [Glyph.Bag] = new[] { new[] { P, .22f, .36f, .78f, .36f, .88f, .9f, .12f, .9f }, new[] { R, .5f, .34f, .17f, .08f } },
            [Glyph.Materia] = new[] { new[] { P, .5f, .06f, .82f, .4f, .5f, .94f, .18f, .4f } },
            [Glyph.Ammo] = new[] { new[] { S, .25f, .3f, .25f, .85f, .16f }, new[] { S, .5f, .2f, .5f, .85f, .16f }, new[] { S, .75f, .3f, .75f, .85f, .16f } },
            [Glyph.Sent] = new[] { new[] { P, .08f, .46f, .92f, .1f, .6f, .9f, .48f, .58f } },
            [Glyph.Installed] = new[] { new[] { S, .16f, .52f, .4f, .76f, .14f }, new[] { S, .4f, .76f, .86f, .24f, .14f } },
            [Glyph.Uninstalled] = new[] { new[] { S, .2f, .2f, .8f, .8f, .14f }, new[] { S, .2f, .8f, .8f, .2f, .14f } },
            [Glyph.Shield] = new[] { new[] { P, .5f, .06f, .86f, .2f, .82f, .56f, .5f, .94f, .18f, .56f, .14f, .2f } },
            [Glyph.Dropped] = new[] { new[] { S, .5f, .08f, .5f, .5f, .14f }, new[] { P, .26f, .44f, .74f, .44f, .5f, .72f },
                new[] { S, .14f, .88f, .86f, .88f, .1f } },
            [Glyph.Destroyed] = new[] { new[] { P, .5f, .04f, .6f, .34f, .9f, .22f, .7f, .48f, .96f, .7f, .64f, .68f, .58f, .96f, .44f, .7f,
                .16f, .86f, .28f, .6f, .04f, .44f, .34f, .36f } },
            [Glyph.Ship] = new[] { new[] { P, .5f, .04f, .66f, .5f, .94f, .8f, .6f, .76f, .5f, .96f, .4f, .76f, .06f, .8f, .34f, .5f } },
            [Glyph.Crew] = new[] { new[] { C, .32f, .32f, .14f }, new[] { P, .08f, .9f, .12f, .58f, .52f, .58f, .56f, .9f },
                new[] { C, .7f, .36f, .12f }, new[] { P, .6f, .9f, .6f, .62f, .88f, .62f, .94f, .9f } },
        };

        /// <summary>
        /// Keyed by glyph and pixel size, so each size of a glyph is baked once and then reused.
        /// </summary>
        private static readonly Dictionary<(Glyph, int), Texture2D> Baked = new Dictionary<(Glyph, int), Texture2D>();

        /// <summary>The icon at px by px pixels, white on clear.</summary>
        public static Texture2D Get(Glyph g, int px)
        {
            // A texture that Unity has destroyed compares equal to null, so it is baked again
            // instead of being returned.
            if (Baked.TryGetValue((g, px), out Texture2D cached) && cached != null) return cached;
            float[][] shape = Shapes[g];
            // No mipmaps; bilinear filtering with clamping keeps scaled edges smooth without
            // wrapping pixels in from the opposite border.
            var tex = new Texture2D(px, px, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of the scene and stops it being unloaded along
            // with it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[px * px];
            for (int y = 0; y < px; y++)
                for (int x = 0; x < px; x++)
                {
                    int hits = 0;
                    // Each pixel samples the centres of a 3 by 3 grid of sub-cells, and alpha is
                    // the share of samples inside: 5 of 9 gives 5 * 255 / 9 = 141.
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                            if (Inside(shape, (x + (sx + 0.5f) / 3f) / px, 1f - (y + (sy + 0.5f) / 3f) / px)) hits++;
                    pixels[y * px + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 9));
                }
            tex.SetPixels32(pixels);
            // Uploads the pixels without building mipmaps and leaves the texture readable.
            tex.Apply(false, false);
            Baked[(g, px)] = tex;
            return tex;
        }

        /// <summary>Where the icon's ink starts and ends across, as fractions of its size.</summary>
        public static void Ink(Glyph g, out float left, out float right)
        {
            // Starts inverted, left 1 and right 0, so the first real shape sets both; a glyph of
            // cuts alone would leave them that way.
            left = 1f;
            right = 0f;
            foreach (float[] s in Shapes[g])
            {
                float lo, hi;
                switch (s[0])
                {
                    case P:
                        lo = 1f; hi = 0f;
                        // A polygon's span is its smallest and largest x, which sit at the odd
                        // indices.
                        for (int i = 1; i < s.Length; i += 2) { lo = Math.Min(lo, s[i]); hi = Math.Max(hi, s[i]); }
                        break;
                    case C: lo = s[1] - s[3]; hi = s[1] + s[3]; break;
                    // A ring reaches its radius plus half its width from the centre.
                    case R: lo = s[1] - s[3] - s[4] / 2f; hi = s[1] + s[3] + s[4] / 2f; break;
                    // A stroke's round ends reach half its width past each end point. For Ammo,
                    // strokes at x 0.25 and 0.75 with width 0.16 give left 0.17 and right 0.83.
                    case S: lo = Math.Min(s[1], s[3]) - s[5] / 2f; hi = Math.Max(s[1], s[3]) + s[5] / 2f; break;
                    // Cut records land here and are skipped, since cutting never widens the ink.
                    default: continue;
                }
                // Each span is clamped to the unit square before it widens the result.
                left = Math.Min(left, Math.Max(0f, lo));
                right = Math.Max(right, Math.Min(1f, hi));
            }
        }

        private static bool Inside(float[][] shape, float x, float y)
        {
            bool ink = false;
            foreach (float[] s in shape)
            {
                bool cut = s[0] >= Cut;
                // A point starts blank; additive records are tested only while it has no ink and
                // cuts only while it has some, so every test can only flip the answer, and the
                // last record that flips it decides.
                if (cut ? !ink : ink) continue;
                if (Hit(s, cut ? s[0] - Cut : s[0], x, y)) ink = !cut;
            }
            return ink;
        }

        private static bool Hit(float[] s, float kind, float x, float y)
        {
            switch (kind)
            {
                case C: return Dist(x, y, s[1], s[2]) <= s[3];
                // A ring hits when the point's distance from the centre is within half the width
                // of the radius.
                case R: return Math.Abs(Dist(x, y, s[1], s[2]) - s[3]) <= s[4] / 2f;
                case S:
                {
                    float dx = s[3] - s[1], dy = s[4] - s[2];
                    // Projects the point onto the segment and clamps the parameter to 0 to 1, so
                    // beyond either end the distance is to that end point, which gives the round
                    // caps.
                    float t = Math.Max(0f, Math.Min(1f, ((x - s[1]) * dx + (y - s[2]) * dy) / (dx * dx + dy * dy)));
                    return Dist(x, y, s[1] + t * dx, s[2] + t * dy) <= s[5] / 2f;
                }
                default:
                {
                    bool inside = false;
                    // Even-odd rule: counts edges whose ends straddle y and that a rightward ray
                    // from the point crosses; j starts at the last vertex, so the closing edge is
                    // included.
                    for (int i = 1, j = s.Length - 2; i < s.Length; j = i, i += 2)
                        if (s[i + 1] > y != s[j + 1] > y && x < (s[j] - s[i]) * (y - s[i + 1]) / (s[j + 1] - s[i + 1]) + s[i])
                            inside = !inside;
                    return inside;
                }
            }
        }

        private static float Dist(float x, float y, float px, float py) => (float)Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }
}
