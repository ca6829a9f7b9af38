/*
 * Orders System.Drawing colors for sorting through two nested comparers, each reached by a static
 * property that builds a new instance on every access. One sorts by hue, then saturation, then
 * brightness; the other sorts by brightness alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace TalmeVio.View
{
    public abstract class ColorComparer : IComparer<Color>
    {
        class ColorComparer_RGB : ColorComparer
        {
            public override int Compare(Color cx, Color cy)
            {
                // Equal colors return 0 at once, so the hue, saturation and brightness are never
                // computed for them.
                if (cx == cy) return 0;

                float hx = cx.GetHue();
                float hy = cy.GetHue();

                if (hx < hy) return -1;
                if (hx > hy) return 1;

                float sx = cx.GetSaturation();
                float sy = cy.GetSaturation();

                if (sx < sy) return -1;
                if (sx > sy) return 1;

                float bx = cx.GetBrightness();
                float by = cy.GetBrightness();

                if (bx < by) return -1;
                if (bx > by) return 1;

                // Colors that differ, for example only in alpha, but match on all three values
                // still compare as equal.
                return 0;
            }
        }

        class ColorComparer_Brightness : ColorComparer
        {
            public override int Compare(Color cx, Color cy)
            {
                return cx.GetBrightness().CompareTo(cy.GetBrightness());
            }
        }

        public abstract int Compare(Color x, Color y);
        protected ColorComparer() { }

        public static ColorComparer RGB { get { return new ColorComparer_RGB(); } }
        public static ColorComparer Brightness { get { return new ColorComparer_Brightness(); } }
    }
}
