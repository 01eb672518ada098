// Stand-in for Xamarin.Mac's Foundation: attributed strings measured with their font.
using CoreGraphics;
using CoreText;

namespace Foundation
{
    public class NSAttributedString
    {
        public NSAttributedString(string str, CTStringAttributes attributes)
        {
            this.Value = str;
            this.Attributes = attributes;
        }

        internal string Value { get; }

        internal CTStringAttributes Attributes { get; }

        public CGSize Size => new CGSize(this.Attributes.Font.Advance(this.Value), this.Attributes.Font.AscentMetric + this.Attributes.Font.DescentMetric);
    }
}
