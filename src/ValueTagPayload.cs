using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace IxreLix
{
    public class ValueTagPayload
    {
        public string _identifier;
        public string _value;
        public string _fullValue;
        public string _type;
        public ITrackingSpan _tagSpan;
        public int _width;
        public int _whitespace_width;

        public ValueTagPayload(string identifier, string value, string fullValue, string type, int num_trailing_spaces, ITrackingSpan tagSpan)
        {
            _identifier = identifier;
            _value = value;
            _fullValue = fullValue;
            _type = type;
            _tagSpan = tagSpan;

            //We need to know exactly how much space is taken by the value since we don't want to overlap any other values. To do so we
            //measure the value's text in the test font & scale it for the screen's DPI.
            string text = "V" + value.Replace("\n", "\\n") + "V";
            int trimmedLength = System.Windows.Forms.TextRenderer.MeasureText("VV", _testFont).Width;
            _width = System.Windows.Forms.TextRenderer.MeasureText(text, _testFont).Width - trimmedLength;
            double dpiScaling = dpi.M11;
            // Turns device pixels into device-independent units. At M11 = 1.5, 150 → 100, +15 →
            // 115, ×0.9 → 103.
            _width = (int)(_width / dpiScaling);
            _width += 15; // Add some padding for borders
            _width = (int)(_width * 0.9);
            // Six units are allowed for each trailing space.
            _whitespace_width = num_trailing_spaces * 6;
        }

        /// <summary>
        /// MainWindow must already be connected to a presentation source when this type is first
        /// used, or the type initializer throws.
        /// </summary>
        private static System.Windows.Media.Matrix dpi = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice;
        private static System.Drawing.Font _testFont = new System.Drawing.Font("Consolas", 12, System.Drawing.FontStyle.Regular);
    }
}
