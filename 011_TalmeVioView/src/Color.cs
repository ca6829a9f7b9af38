    /*
     * Converts System.Drawing.Color to and from two hue-based models, each held in a small
     * immutable struct. The HSV path uses hue in degrees from Color.GetHue, with saturation and
     * value from 0 to 1. The HSL path measures hue in sixths of a turn, so each model must go back
     * through its own ToRGB overload. Alpha is not carried into either model, and every result is
     * opaque.
     */
    using System.Drawing;
    using System;

    namespace TalmeVio.View
    {
        public struct HSLColor
        {
            double _h;
            double _s;
            double _l;

            public HSLColor(double h, double s, double l)
            {
                this._h = h;
                this._s = s;
                this._l = l;
            }

            public double H { get { return _h; } }

            public double S { get { return _s; } }

            public double L { get { return _l; } }
        }

        public struct HSVColor
        {
            double _h;
            double _s;
            double _v;

            public HSVColor(double h, double s, double v)
            {
                _h = h;
                _s = s;
                _v = v;
            }

            public double H { get { return _h; } }

            public double S { get { return _s; } }

            public double V { get { return _v; } }
        }

        public static class HueColorTranslator
        {
            /// <summary>
            /// Value is the largest channel divided by 255, and saturation is 1 minus min over max;
            /// hue comes straight from Color.GetHue in degrees.
            /// </summary>
            public static HSVColor ToHSV(this Color color)
            {
                int max = Math.Max(color.R, Math.Max(color.G, color.B));
                int min = Math.Min(color.R, Math.Min(color.G, color.B));

                double h = color.GetHue();
                // Black has max 0, so saturation is set to 0 instead of computing 0 divided by 0.
                double s = (max == 0) ? 0d : 1d - (1d * min / max);
                double v = max / 255d;

                return new HSVColor(h, s, v);
            }

            /// <summary>
            /// Hue divided by 60 picks one of six sectors and f is the position inside it; p, q and
            /// t are the low, falling and rising channels scaled to 0–255. Example: green (H=120,
            /// S=1, V=1) gives hi=2, f=0, p=0, t=0, so case 2 returns (0, 255, 0).
            /// </summary>
            public static Color ToRGB(this HSVColor color)
            {
                double H = color.H;
                double V = color.V;
                double S = color.S;

                // C# % keeps the sign of the dividend, so a hue in [-60, 0) gives hi = -1, which
                // is handled as sector 5; lower hues reach the default branch and return
                // Color.Empty.
                int hi = Convert.ToInt32(Math.Floor(H / 60)) % 6;
                double f = H / 60f - Math.Floor(H / 60f);

                double valueDouble = V * 255f;

                int v = Convert.ToInt32(valueDouble);
                int p = Convert.ToInt32(valueDouble * (1 - S));
                int q = Convert.ToInt32(valueDouble * (1 - f * S));
                int t = Convert.ToInt32(valueDouble * (1 - (1 - f) * S));

                switch (hi)
                {
                    case 0:
                    case 6:
                        return Color.FromArgb(255, v, t, p);
                    case 1:
                        return Color.FromArgb(255, q, v, p);
                    case 2:
                        return Color.FromArgb(255, p, v, t);
                    case 3:
                        return Color.FromArgb(255, p, q, v);
                    case 4:
                        return Color.FromArgb(255, t, p, v);
                    case -1:
                    case 5:
                        return Color.FromArgb(255, v, p, q);

                    default:
                        return Color.Empty;

                }
            }

            /// <summary>
            /// Hue is measured in sixths of a turn, not degrees. The red-max case gives
            /// (g-b)/delta, the green case adds 2 and the blue case adds 4, so the result runs from
            /// -1 to 5. Only the HSL ToRGB overload reads it back.
            /// </summary>
            public static HSLColor ToHSL(this Color color)
            {
                double r = ((double)color.R / 255);
                double g = ((double)color.G / 255);
                double b = ((double)color.B / 255);

                double min = Math.Min(Math.Min(r, g), b);
                double max = Math.Max(Math.Max(r, g), b);

                double delta = max - min;
                double h = 0;
                double s = 0;
                double l = (double)((max + min) / 2);

                if (delta != 0)
                {
                    if (l < 0.5)
                    {
                        s = (double)(delta / (max + min));
                    }
                    else
                    {
                        s = (double)(delta / (2 - max - min));
                    }

                    if (r == max) { h = (g - b) / delta; }
                    else if (g == max) { h = 2 + (b - r) / delta; }
                    else if (b == max) { h = 4 + (r - g) / delta; }
                }

                return new HSLColor(h, s, l);
            }

            /// <summary>
            /// Example: pure red from ToHSL is (0, 1, 0.5), which gives t2 = 1 and t1 = 0.
            /// ColorCalc maps red's offset 1/3 to 1, green's 0 to 0, and blue's -1/3 (wrapped to
            /// 2/3) to 0, so the result is (255, 0, 0).
            /// </summary>
            public static Color ToRGB(this HSLColor color)
            {
                byte r, g, b;
                if (color.S == 0)
                {
                    r = (byte)Math.Round(color.L * 255d);
                    g = (byte)Math.Round(color.L * 255d);
                    b = (byte)Math.Round(color.L * 255d);
                }
                else
                {
                    double t1, t2;
                    double th = (color.H / 6.0);

                    if (color.L < 0.5)
                    {
                        t2 = color.L * (1d + color.S);
                    }
                    else
                    {
                        t2 = (color.L + color.S) - (color.L * color.S);
                    }
                    t1 = 2d * color.L - t2;

                    double tr = th + (1.0 / 3.0);
                    double tg = th;
                    double tb = th - (1.0 / 3.0);

                    tr = ColorCalc(tr, t1, t2);
                    tg = ColorCalc(tg, t1, t2);
                    tb = ColorCalc(tb, t1, t2);
                    r = (byte)Math.Round(tr * 255d);
                    g = (byte)Math.Round(tg * 255d);
                    b = (byte)Math.Round(tb * 255d);
                }

                return Color.FromArgb((int)r, (int)g, (int)b);
            }

            /// <summary>
            /// Computes one channel as a ramp over one turn. c is wrapped into 0–1 by a single
            /// step, then rises from t1 to t2 over the first sixth, holds at t2 until one half,
            /// falls back to t1 by two thirds and stays at t1 after that.
            /// </summary>
            private static double ColorCalc(double c, double t1, double t2)
            {
                if (c < 0) c += 1d;
                if (c > 1) c -= 1d;
                if (6.0 * c < 1.0) return t1 + (t2 - t1) * 6.0 * c;
                if (2.0 * c < 1.0) return t2;
                if (3.0 * c < 2.0) return t1 + (t2 - t1) * ((2.0 / 3.0) - c) * 6.0;
                return t1;
            }
        }
    }
