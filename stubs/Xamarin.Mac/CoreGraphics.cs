// Stand-in for Xamarin.Mac's CoreGraphics: geometry values, colors, and a context that keeps what is
// drawn where instead of rendering it.
using System.Collections.Generic;

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(nfloat width, nfloat height)
        {
            this.Width = width;
            this.Height = height;
        }

        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public struct CGRect
    {
        public static readonly CGRect Empty = new CGRect();

        public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public nfloat X { get; set; }
        public nfloat Y { get; set; }
        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public struct CGAffineTransform
    {
        public nfloat xx, yy, x0, y0;

        public static CGAffineTransform MakeIdentity()
        {
            return new CGAffineTransform { xx = 1, yy = 1 };
        }
    }

    public class CGColor
    {
        public CGColor(nfloat red, nfloat green, nfloat blue)
        {
            this.Components = new[] { red, green, blue, (nfloat)1 };
        }

        public nfloat[] Components { get; }
    }

    /// <summary>
    /// Keeps the current transform (a translation and a scale), its saved states, the smoothing
    /// flags and every text drawn with the transform's origin.
    /// </summary>
    public class CGContext
    {
        private readonly Stack<(CGAffineTransform, bool)> saved = new Stack<(CGAffineTransform, bool)>();
        private CGAffineTransform ctm = CGAffineTransform.MakeIdentity();

        public List<(string Text, nfloat X, nfloat Y, CGColor Color, bool Smoothed)> Drawn { get; } = new List<(string, nfloat, nfloat, CGColor, bool)>();

        public CGAffineTransform TextMatrix { get; set; }

        public bool ShouldSmoothFonts { get; private set; }

        /// <summary>
        /// Only the transform and the font-smoothing flag are saved, whereas Core Graphics saves
        /// the whole graphics state, including clip, colors and antialiasing.
        /// </summary>
        public void SaveState() { this.saved.Push((this.ctm, this.ShouldSmoothFonts)); }

        public void RestoreState() { (this.ctm, this.ShouldSmoothFonts) = this.saved.Pop(); }

        public void TranslateCTM(nfloat tx, nfloat ty)
        {
            this.ctm.x0 += tx * this.ctm.xx;
            this.ctm.y0 += ty * this.ctm.yy;
        }

        public void ScaleCTM(nfloat sx, nfloat sy)
        {
            this.ctm.xx *= sx;
            this.ctm.yy *= sy;
        }

        /// <summary>
        /// Antialiasing settings are ignored here, unlike Core Graphics, where they change how
        /// later drawing is rasterized.
        /// </summary>
        public void SetAllowsAntialiasing(bool allows) { }

        public void SetShouldAntialias(bool should) { }

        public void SetAllowsFontSmoothing(bool allows) { }

        public void SetShouldSmoothFonts(bool should) { this.ShouldSmoothFonts = should; }

        internal void DrawText(string text, CGColor color)
        {
            this.Drawn.Add((text, this.ctm.x0, this.ctm.y0, color, this.ShouldSmoothFonts));
        }
    }
}
