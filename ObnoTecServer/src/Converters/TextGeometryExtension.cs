/*
 * Turns a string into vector outline geometry when XAML is loaded. The properties set in markup
 * choose the text and font, and ProvideValue lays the text out with WPF's FormattedText and
 * returns a Geometry rather than a string.
 */
namespace ObnoTecServer.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Markup;
    using System.Windows.Media;

    public class TextGeometryExtension : MarkupExtension
    {
        /// <summary>
        /// Marks Text as the positional argument, so markup can pass the text directly without
        /// naming the property.
        /// </summary>
        [ConstructorArgument("Text")]
        public String Text
        {
            get;
            set;
        }

        public Int32 FontSize
        {
            get;
            set;
        }

        public FontWeight FontWeight
        {
            get;
            set;
        }

        public String FontFamily
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults apply whenever markup leaves a property unset; the string constructor keeps
        /// them by chaining here.
        /// </summary>
        public TextGeometryExtension()
        {
            Text = "";
            FontSize = 16;
            FontWeight = FontWeights.Normal;
            FontFamily = "Tahoma";
        }

        public TextGeometryExtension(String text) : this()
        {
            Text = text ?? "";
        }

        public override Object ProvideValue(IServiceProvider serviceProvider)
        {
            var typeface = new Typeface(new FontFamily(FontFamily), FontStyles.Normal, FontWeight, FontStretches.Normal);
            // FontSize is the em size in device-independent units, and pixels-per-DIP is fixed at
            // 1.
            var formattedText = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Brushes.Black, 1d);
            return formattedText.BuildGeometry(new Point());
        }
    }
}
