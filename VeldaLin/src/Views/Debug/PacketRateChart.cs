/*
 * Packets per second of the last minute, as stacked bars (received below, sent above) with the
 * newest second at the right; Tick moves the minute on once a second. SetCacheRange tells which
 * span the packet list still holds, and DimUncached greys the seconds outside it. Dragging across
 * the chart marks a time range and raises RangeSelected with its start and end; a click without a
 * drag clears the mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VeldaLin.Views.Debug
{
    /// <summary>
    /// Keeps packet counts in a dictionary keyed by whole second since DateTime's start, and draws
    /// the sixty seconds that end at _endSecond, which Record and Tick only move forward. Record
    /// adds one to a second's received or sent slot, and Tick drops the seconds that have left the
    /// window. The mouse handlers turn x positions into times with TimeOf, and OnRender turns the
    /// selected times back into x with XOf, so a selection keeps its times as the window moves.
    /// </summary>
    public class PacketRateChart : FrameworkElement
    {
        private const int Seconds = 60;
        private static readonly Brush ReceivedBrush = Frozen(Color.FromRgb(0x46, 0x82, 0xB4));
        private static readonly Brush SentBrush = Frozen(Color.FromRgb(0xE0, 0x8A, 0x2E));
        private static readonly Brush SelectionBrush = Frozen(Color.FromArgb(0x50, 0x64, 0x95, 0xED));

        // Counts by second (DateTime ticks / TicksPerSecond): received, sent.
        private readonly Dictionary<long, int[]> _counts = new Dictionary<long, int[]>();
        /// <summary>
        /// Starts at the current second, so an empty chart already shows the last minute before the
        /// first Tick.
        /// </summary>
        private long _endSecond = SecondOf(DateTime.Now);
        private DateTime? _cacheFrom, _cacheTo;
        private DateTime? _selectFrom, _selectTo;
        private bool _dimUncached;

        public event Action<DateTime, DateTime> RangeSelected;

        public bool DimUncached
        {
            get => _dimUncached;
            set { _dimUncached = value; InvalidateVisual(); }
        }

        public void Tick()
        {
            // Math.Max stops a clock that moved back from pulling the window backwards. Keys at or
            // below _endSecond - 60 lie before the window's first second (_endSecond - 59) and are
            // removed; ToList copies them first because the dictionary cannot change while its
            // keys are enumerated.
            _endSecond = Math.Max(_endSecond, SecondOf(DateTime.Now));
            foreach (long second in _counts.Keys.Where(s => s <= _endSecond - Seconds).ToList())
                _counts.Remove(second);
            InvalidateVisual();
        }

        public void Record(DateTime time, bool isSent)
        {
            long second = SecondOf(time);
            // A second gets its two-slot array on its first packet: slot 0 counts received packets
            // and slot 1 counts sent ones.
            if (!_counts.TryGetValue(second, out int[] count))
                _counts[second] = count = new int[2];
            count[isSent ? 1 : 0]++;
            // A packet later than the newest second seen moves the window forward to it.
            _endSecond = Math.Max(_endSecond, second);
            InvalidateVisual();
        }

        /// <summary>Null for both: the list holds nothing.</summary>
        public void SetCacheRange(DateTime? from, DateTime? to)
        {
            _cacheFrom = from;
            _cacheTo = to;
            InvalidateVisual();
        }

        public void Clear()
        {
            _counts.Clear();
            ClearSelection();
        }

        public void ClearSelection()
        {
            _selectFrom = _selectTo = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight, bar = width / Seconds;
            // Transparent, not null: the whole area takes the mouse.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            // Example: with _endSecond 1000 the window covers seconds 941 to 1000, drawn left to
            // right as i = 0 to 59.
            long first = _endSecond - Seconds + 1;
            // The bar scale is the busiest second's total in the window, and at least 1.
            // DefaultIfEmpty gives 0 for an empty window, so Max does not throw. Example: totals 3
            // and 12 give max 12, and a second with 6 fills half the height.
            int max = Math.Max(1, _counts.Where(c => c.Key >= first).Select(c => c.Value[0] + c.Value[1]).DefaultIfEmpty().Max());
            for (int i = 0; i < Seconds; i++)
            {
                if (!_counts.TryGetValue(first + i, out int[] count))
                    continue;
                DateTime start = new DateTime((first + i) * TimeSpan.TicksPerSecond);
                // A second counts as cached when its one-second span overlaps the list's range,
                // and none counts as cached when no range is set.
                bool cached = _cacheFrom.HasValue && start.AddSeconds(1) > _cacheFrom.Value && start <= _cacheTo.Value;
                // PushOpacity and the Pop below must pair, so both test the same condition.
                if (_dimUncached && !cached)
                    dc.PushOpacity(0.3);
                // Received bars stand on the bottom edge, and sent bars are stacked on top of
                // them.
                double received = count[0] * height / max, sent = count[1] * height / max;
                // Each bar is one pixel narrower than its slot to leave a gap, but is at least 1
                // wide.
                dc.DrawRectangle(ReceivedBrush, null, new Rect(i * bar, height - received, Math.Max(1, bar - 1), received));
                dc.DrawRectangle(SentBrush, null, new Rect(i * bar, height - received - sent, Math.Max(1, bar - 1), sent));
                if (_dimUncached && !cached)
                    dc.Pop();
            }
            if (_selectFrom.HasValue)
            {
                double x1 = XOf(_selectFrom.Value), x2 = XOf(_selectTo.Value);
                dc.DrawRectangle(SelectionBrush, null, new Rect(Math.Min(x1, x2), 0, Math.Abs(x2 - x1), height));
            }
            // The label gives the scale, the count that a full-height bar stands for.
            dc.DrawText(new FormattedText(max + "/s", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"),
                10, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(2, 0));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A press starts a zero-width selection and captures the mouse, so moves and a release
            // outside the chart still arrive here.
            _selectFrom = _selectTo = TimeOf(e.GetPosition(this).X);
            CaptureMouse();
            InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!IsMouseCaptured)
                return;
            _selectTo = TimeOf(e.GetPosition(this).X);
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!IsMouseCaptured)
                return;
            ReleaseMouseCapture();
            _selectTo = TimeOf(e.GetPosition(this).X);
            // The ends are ordered, so a drag to the left gives the same range as a drag to the
            // right.
            DateTime from = _selectFrom.Value < _selectTo.Value ? _selectFrom.Value : _selectTo.Value;
            DateTime to = _selectFrom.Value < _selectTo.Value ? _selectTo.Value : _selectFrom.Value;
            // Under a tenth of a bar is a click.
            if ((to - from).TotalSeconds < 0.1)
                ClearSelection();
            else
                RangeSelected?.Invoke(from, to);
        }

        private DateTime TimeOf(double x)
        {
            // x is clamped to the chart and mapped onto 60 seconds from the window's first second.
            // Math.Max(1, …) avoids dividing by zero before layout. Example: on a 600-wide chart,
            // x = 150 falls 15 seconds after the window start.
            double seconds = Math.Max(0, Math.Min(ActualWidth, x)) / Math.Max(1, ActualWidth) * Seconds;
            return new DateTime((_endSecond - Seconds + 1) * TimeSpan.TicksPerSecond).AddSeconds(seconds);
        }

        private double XOf(DateTime time)
        {
            // The inverse of TimeOf, clamped so a time outside the window pins the selection to an
            // edge.
            double seconds = (time - new DateTime((_endSecond - Seconds + 1) * TimeSpan.TicksPerSecond)).TotalSeconds;
            return Math.Max(0, Math.Min(ActualWidth, seconds * ActualWidth / Seconds));
        }

        private static long SecondOf(DateTime time) => time.Ticks / TimeSpan.TicksPerSecond;

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Frozen brushes cannot change and can be shared by every chart.
            brush.Freeze();
            return brush;
        }
    }
}
