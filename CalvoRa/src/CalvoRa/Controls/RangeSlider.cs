using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvoRa.Controls
{
    /// <summary>
    /// A horizontal slider with two thumbs that select the range from <see cref="LowerValue"/> to
    /// <see cref="UpperValue"/> between <see cref="Minimum"/> and <see cref="Maximum"/>.
    /// </summary>
    public class RangeSlider : Control
    {
        /// <summary>
        /// What a mouse wheel step over the slider asks for: which thumb moves, and by how much time.
        /// </summary>
        public struct MouseWheelParams
        {
            public MouseWheelParams(bool isLeftSliderThumb, TimeSpan deltaTime)
            {
                IsLeftSliderThumb = isLeftSliderThumb;
                DeltaTime = deltaTime;
            }

            public bool IsLeftSliderThumb { get; }
            public TimeSpan DeltaTime { get; }
        }

        /// <summary>
        /// Each thumb also reserves one ThumbWidth lane at one end of the track.
        /// </summary>
        private const double ThumbWidth = 10;
        private const double ThumbHeight = 18;
        private const double TrackHeight = 4;

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty UpperValueProperty = DependencyProperty.Register("UpperValue", typeof(double), typeof(RangeSlider), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly Thumb lowerThumb;
        private readonly Thumb upperThumb;

        /// <summary>
        /// Raised for each wheel step over the slider, in place of the routed wheel event. The
        /// thumb nearer the mouse is the one that moves, by one second per step.
        /// </summary>
        public new event Action<MouseWheelParams> MouseWheel;

        public RangeSlider()
        {
            // The slider draws itself and arranges its thumbs; no theme template is applied.
            OverridesDefaultStyle = true;
            lowerThumb = CreateThumb();
            // The lower value stays between Minimum and UpperValue. SetCurrentValue keeps existing
            // bindings and two-way updates in place.
            lowerThumb.DragDelta += (s, e) => SetCurrentValue(LowerValueProperty, Clamp(LowerValue + ToValueDelta(e.HorizontalChange), Minimum, UpperValue));
            upperThumb = CreateThumb();
            // The upper value stays between LowerValue and Maximum, so the thumbs cannot cross.
            upperThumb.DragDelta += (s, e) => SetCurrentValue(UpperValueProperty, Clamp(UpperValue + ToValueDelta(e.HorizontalChange), LowerValue, Maximum));
            // The thumbs are visual children only; VisualChildrenCount and GetVisualChild must
            // list exactly these two.
            AddVisualChild(lowerThumb);
            AddVisualChild(upperThumb);
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double UpperValue
        {
            get { return (double)GetValue(UpperValueProperty); }
            set { SetValue(UpperValueProperty, value); }
        }

        private static Thumb CreateThumb()
        {
            return new Thumb { Width = ThumbWidth, Height = ThumbHeight, Cursor = Cursors.SizeWE };
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// The width the thumbs travel: each thumb keeps its own lane, so they never overlap.
        /// </summary>
        private double TravelWidth => Math.Max(0, ActualWidth - (2 * ThumbWidth));

        private double ToValueDelta(double pixels)
        {
            // With ActualWidth 220, travel is 200 px; for a range from 0 to 100, a 20 px drag
            // gives 20 / 200 * 100 = 10.
            return TravelWidth > 0 ? pixels / TravelWidth * (Maximum - Minimum) : 0;
        }

        private double ToOffset(double value)
        {
            double span = Maximum - Minimum;
            // Values outside the range are pinned to the ends, and an empty or inverted range puts
            // every value at 0.
            return span > 0 ? Clamp((value - Minimum) / span, 0, 1) * TravelWidth : 0;
        }

        private double LowerThumbLeft => ToOffset(LowerValue);

        /// <summary>
        /// The upper thumb is shifted by one thumb width. With equal values the thumbs sit side by
        /// side, for example at 50 and 60 px.
        /// </summary>
        private double UpperThumbLeft => ThumbWidth + ToOffset(UpperValue);

        protected override int VisualChildrenCount => 2;

        protected override Visual GetVisualChild(int index)
        {
            switch (index)
            {
                case 0: return lowerThumb;
                case 1: return upperThumb;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            lowerThumb.Measure(constraint);
            upperThumb.Measure(constraint);
            // Under unlimited width the slider asks only for room for both thumbs, 20 px.
            return new Size(double.IsInfinity(constraint.Width) ? 2 * ThumbWidth : constraint.Width, ThumbHeight);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Thumbs are centred vertically; a box shorter than a thumb pins them to the top.
            double top = Math.Max(0, (arrangeBounds.Height - ThumbHeight) / 2);
            lowerThumb.Arrange(new Rect(LowerThumbLeft, top, ThumbWidth, ThumbHeight));
            upperThumb.Arrange(new Rect(UpperThumbLeft, top, ThumbWidth, ThumbHeight));
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double top = (ActualHeight - TrackHeight) / 2;
            drawingContext.DrawRectangle(Brushes.LightGray, null, new Rect(0, top, ActualWidth, TrackHeight));

            var rangeBrush = TryFindResource("AccentColorBrush") as Brush ?? Brushes.SteelBlue;
            // The range bar runs between the inner edges of the two thumbs; equal values give a
            // zero width.
            double rangeLeft = LowerThumbLeft + ThumbWidth;
            drawingContext.DrawRectangle(rangeBrush, null, new Rect(rangeLeft, top, Math.Max(0, UpperThumbLeft - rangeLeft), TrackHeight));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            double x = e.GetPosition(this).X;
            double lowerCenter = LowerThumbLeft + (ThumbWidth / 2);
            double upperCenter = UpperThumbLeft + (ThumbWidth / 2);
            // On a tie, such as the mouse exactly between both centres, the lower thumb is chosen.
            bool isLeft = Math.Abs(x - lowerCenter) <= Math.Abs(x - upperCenter);

            // Only the sign of Delta counts, so one wheel event always means one second. Marking
            // it handled keeps the wheel from reaching a parent that scrolls.
            MouseWheel?.Invoke(new MouseWheelParams(isLeft, TimeSpan.FromSeconds(e.Delta < 0 ? -1 : +1)));
            e.Handled = true;
        }
    }
}
