// Stand-in for the outside outline-text control (namespace OutlineText), which no package registry serves.
// A small working replacement with only what Window1.AddFlowingMessage uses: it builds the text's geometry,
// measures to the text's size and draws it filled with Fill and outlined with Stroke.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OutlineText
{
    public class OutlineTextControl : FrameworkElement
    {
        private Geometry textGeometry;

        public string Text { get; set; }
        public bool Bold { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double FontSize { get; set; } = 12;
        public ushort StrokeThickness { get; set; }

        // 0 (low) to 1 (high): how finely the outline is flattened
        public double Quality { get; set; }

        public void CreateText()
        {
            FormattedText formatted = new FormattedText(
                Text ?? "",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                FontSize,
                Fill,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double tolerance = 1.0 - 0.99 * Quality;
            textGeometry = formatted.BuildGeometry(new Point(StrokeThickness, StrokeThickness))
                .GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (textGeometry == null || textGeometry.IsEmpty())
            {
                return new Size(0, 0);
            }
            Rect bounds = textGeometry.Bounds;
            return new Size(bounds.Right + StrokeThickness, bounds.Bottom + StrokeThickness);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (textGeometry == null)
            {
                return;
            }
            if (StrokeThickness > 0 && Stroke != null)
            {
                drawingContext.DrawGeometry(null, new Pen(Stroke, StrokeThickness * 2) { LineJoin = PenLineJoin.Round }, textGeometry);
            }
            drawingContext.DrawGeometry(Fill, null, textGeometry);
        }
    }
}
