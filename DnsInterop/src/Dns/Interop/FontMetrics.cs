using System;
using CoreGraphics;
using CoreText;
using Foundation;

namespace Dns.Interop
{
    public class FontMetrics
    {
        private nfloat descent;
        private nfloat capHeight;
        private nfloat xHeight;
        private nfloat leading;
        private nfloat boundingHeight;
        private nfloat sampleWidth;
        private CTFont font;
        private CTStringAttributes attributes;
        private static bool smoothingEnabled;

        public CGColor Color
        {
            get
            {
                return this.color;
            }
            set
            {
                this.color = value;
            }
        }

        /// <summary>
        /// يحصل على أو يحدد الارتفاع الهابط.
        /// 
        /// مصدر: نقطة الأساس (أسفل)
        /// نهاية: إلى أدنى شريحة (لأسفل)
        /// النوع: قياس مسافة
        /// </summary>
        public nfloat Descent
        {
            get
            {
                return this.descent;
            }
            private set
            {
                this.descent = value;
            }
        }

        /// <summary>
        /// يحصل على أو يحدد الارتفاع غطاء.
        /// 
        /// مصدر: خط الأساس (أسفل)
        /// نهاية: إلى أعلى علامة قعبة (أعلى: قيمة موجبة)
        /// النوع: قياس مسافة
        /// </summary>
        public nfloat CapHeight
        {
            get
            {
                return this.capHeight;
            }
            private set
            {
                this.capHeight = value;
            }
        }

        /// <summary>
        /// يحصل على أو يحدد الارتفاع الطولي (المعروف أيضاً باسم الارتفاع س).
        /// 
        /// source: The baseline (bottom)
        /// end: To the highest xHeight point (top: positive value)
        /// type: distance measurement
        /// </summary>
        public nfloat XHeight
        {
            get
            {
                return this.xHeight;
            }
            private set
            {
                this.xHeight = value;
            }
        }

        /// <summary>
        /// يحصل على أو يحدد ارتفاع ASCII عبر الأحرف الكبيرة والصغيرة
        /// 
        /// source: lowest descender
        /// end: highest ascender
        /// type: distance measurement
        /// </summary>
        public nfloat Leading
        {
            get
            {
                return this.leading;
            }
            private set
            {
                this.leading = value;
            }
        }

        public nfloat BoundingHeight
        {
            get
            {
                return this.boundingHeight;
            }
            private set
            {
                this.boundingHeight = value;
            }
        }

        public nfloat SampleWidth
        {
            get
            {
                return this.sampleWidth;
            }
            private set
            {
                this.sampleWidth = value;
            }
        }

        public static bool SmoothingEnabled
        {
            get
            {
                return FontMetrics.smoothingEnabled;
            }
            set
            {
                FontMetrics.smoothingEnabled = value;
            }
        }

        private CGColor color = new CGColor(0, 0, 0);

        public FontMetrics(CTFont font)
        {
            this.font = font;
            this.Descent = this.font.DescentMetric;
            this.CapHeight = this.font.CapHeightMetric;
            this.XHeight = this.font.XHeightMetric;
            // Leading is the span from the descender to the ascender, and Abs takes the descent's
            // size whatever sign DescentMetric has. For example, ascent 9 and descent 3 or -3 give 12.
            this.Leading = this.font.AscentMetric + System.NMath.Abs(this.font.DescentMetric);
            this.BoundingHeight = this.font.BoundingBox.Height;
            // The attributes take the color as it is at construction time; DrawTextWithOffset
            // later overwrites ForegroundColor each time it draws.
            this.attributes = new CTStringAttributes
            {
                Font = this.font,
                ForegroundColor = this.Color
            };
            // SampleWidth is measured once here, so it does not follow later changes to the
            // attributes.
            this.SampleWidth = this.MeasureSize(Messages.d()).Width;
        }

        public CGSize MeasureSize(string text)
        {
            return new NSAttributedString(text, this.attributes).Size;
        }

        public nfloat MeasureWidth(string text)
        {
            return this.MeasureSize(text).Width;
        }

        public double MeasureWidthAsDouble(string text)
        {
            return this.MeasureSize(text).Width;
        }

        public void DrawRightAligned(CGContext context, string text, nfloat x, nfloat y, CGColor color = null)
        {
            // By default the baseline is shifted down by XHeight, so y refers to the top of the
            // lowercase letters rather than the baseline.
            this.DrawRightAligned(context, text, x, y, this.XHeight, color);
        }

        public void DrawRightAligned(CGContext context, string text, nfloat x, nfloat y, nfloat offset, CGColor color = null)
        {
            nfloat width = this.MeasureSize(text).Width;
            // The measured width is subtracted from x so that the text ends at x. For example,
            // text 40 wide drawn at x = 100 starts at 60.
            this.DrawTextWithOffset(context, text, x - width, y, offset, color);
        }

        public void DrawText(CGContext context, string text, nfloat x, nfloat y, CGColor color = null)
        {
            this.DrawTextWithOffset(context, text, x, y, this.XHeight, color);
        }

        public void DrawTextWithOffset(CGContext context, string text, nfloat x, nfloat y, nfloat offset, CGColor color = null)
        {
            context.SaveState();
            // The offset is applied before the flip, so it moves the origin down in a y-down
            // context.
            context.TranslateCTM(x, y + offset);
            // Flipping y turns the upside-down text of a y-down context upright; the text matrix
            // is then reset so that no earlier text transform carries over.
            context.ScaleCTM(1, -1);
            context.TextMatrix = CGAffineTransform.MakeIdentity();
            // This writes into the shared attributes, so the last color used stays in effect for
            // later MeasureSize calls too.
            this.attributes.ForegroundColor = (color ?? this.Color);
            NSAttributedString s = new NSAttributedString(text, this.attributes);
            // The smoothing flags are only ever switched on, and RestoreState below undoes them
            // for the caller.
            if (FontMetrics.SmoothingEnabled)
            {
                context.SetAllowsAntialiasing(true);
                context.SetShouldAntialias(true);
                context.SetAllowsFontSmoothing(true);
                context.SetShouldSmoothFonts(true);
            }
            using (CTLine line = new CTLine(s))
            {
                line.Draw(context);
            }
            context.RestoreState();
        }
    }
}
