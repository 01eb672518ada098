// Stand-in for Xamarin.Mac's CoreText: a font whose metrics and advances follow from its size (a
// fixed-pitch model), string attributes, and a line that draws its text into a CGContext.
using System;
using CoreGraphics;
using Foundation;

namespace CoreText
{
    public class CTFont
    {
        public CTFont(string name, nfloat size)
        {
            this.Size = size;
        }

        public nfloat Size { get; }
        public nfloat AscentMetric => this.Size * 0.8f;
        public nfloat DescentMetric => this.Size * 0.2f;
        public nfloat CapHeightMetric => this.Size * 0.7f;
        public nfloat XHeightMetric => this.Size * 0.5f;
        public CGRect BoundingBox => new CGRect(0, -this.DescentMetric, this.Size, this.AscentMetric + this.DescentMetric);

        /// <summary>
        /// Every character advances by six tenths of the size.
        /// </summary>
        internal nfloat Advance(string text) => text.Length * this.Size * 0.6f;
    }

    public class CTStringAttributes
    {
        public CTFont Font { get; set; }
        public CGColor ForegroundColor { get; set; }
    }

    public class CTLine : IDisposable
    {
        private readonly NSAttributedString text;

        public CTLine(NSAttributedString value)
        {
            this.text = value;
        }

        public void Draw(CGContext context)
        {
            context.DrawText(this.text.Value, this.text.Attributes.ForegroundColor);
        }

        public void Dispose()
        {
        }
    }
}
