/*
 * Stand-in for the hex editor control the packet debugger shows (SubDebugPackets.xaml,
 * assembly=VeldaLin.HexEdit): a plain WPF hex view with only the members the debugger uses. Each
 * line shows an offset, 16 bytes as hex pairs and the same bytes as text. Packet field blocks are
 * drawn behind their bytes (the active field in the theme's highlight colour), the selection over
 * them. Clicking a byte selects it and makes its field active; typing two hex digits edits the
 * selected byte and moves to the next. Edits are kept until SubmitChanges writes them into Stream,
 * which the debugger calls whenever the selection start moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VeldaLin.HexEdit.Core;
using VeldaLin.HexEdit.Core.EventArguments;

namespace VeldaLin.HexEdit
{
    public class HexEditor : UserControl
    {
        private const int BytesPerLine = 16;

        public static readonly DependencyProperty StreamProperty = DependencyProperty.Register(
            nameof(Stream), typeof(Stream), typeof(HexEditor), new PropertyMetadata(null, OnStreamChanged));

        private readonly TextBlock _text = new TextBlock { FontFamily = new FontFamily("Consolas, Courier New"), Padding = new Thickness(4) };
        private readonly Border _border;
        // Edited bytes by position, not yet written into Stream.
        private readonly Dictionary<long, byte> _changes = new Dictionary<long, byte>();
        private byte[] _bytes = Array.Empty<byte>();
        private long _selectionStart = -1;
        private long _selectionStop = -1;
        // The first hex digit typed into the selected byte, or -1.
        private int _typedNibble = -1;
        private int _deferCount;

        public HexEditor()
        {
            Focusable = true;
            _border = new Border
            {
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer
                {
                    Content = _text,
                    Focusable = false,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            };
            Content = _border;
            Draw();
        }

        /// <summary>Raised each time SelectionStart is set, by code or by a click or an edit.</summary>
        public event EventHandler SelectionStartChanged;

        public event EventHandler<ByteEventArgs> BytesModified;

        public event EventHandler ActiveFieldChanged;

        /// <summary>The bytes shown; a new stream drops unsubmitted edits, the selection and the typed digit.</summary>
        public Stream Stream
        {
            get => (Stream)GetValue(StreamProperty);
            set => SetValue(StreamProperty, value);
        }

        public List<CustomBackgroundBlock> CustomBackgroundBlockItems { get; } = new List<CustomBackgroundBlock>();

        public bool AllowCustomBackgroundBlock { get; set; }

        /// <summary>Start of the block that holds the last clicked or given position, or -1.</summary>
        public long ActiveFieldStart { get; private set; } = -1;

        public long Length => _bytes.Length;

        public long SelectionStart
        {
            get => _selectionStart;
            set
            {
                _selectionStart = value;
                _typedNibble = -1;
                RefreshView(false, false);
                SelectionStartChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Last selected byte, inclusive.</summary>
        public long SelectionStop
        {
            get => _selectionStop;
            set { _selectionStop = value; RefreshView(false, false); }
        }

        public void ClearCustomBackgroundBlock()
        {
            CustomBackgroundBlockItems.Clear();
            RefreshView(false, false);
        }

        /// <summary>Drops the field blocks and the active field.</summary>
        public void ClearPacketHighlighting()
        {
            CustomBackgroundBlockItems.Clear();
            SetActiveField(-1);
            RefreshView(false, false);
        }

        /// <summary>
        /// Redraws; refreshData first reads Stream again (unsubmitted edits stay on top). The lines
        /// lay themselves out, so controlResize needs nothing more. Does nothing inside DeferRefresh.
        /// </summary>
        public void RefreshView(bool controlResize, bool refreshData)
        {
            if (_deferCount > 0) return;
            if (refreshData) ReadStream();
            Draw();
        }

        /// <summary>Holds back every refresh until the returned scope is disposed, then refreshes once.</summary>
        public IDisposable DeferRefresh()
        {
            _deferCount++;
            return new RefreshDeferral(this);
        }

        /// <summary>Writes the edited bytes into Stream at their positions.</summary>
        public void SubmitChanges()
        {
            Stream stream = Stream;
            if (stream == null || !stream.CanWrite || !stream.CanSeek) return;
            foreach (var change in _changes)
            {
                stream.Position = change.Key;
                stream.WriteByte(change.Value);
            }
            _changes.Clear();
        }

        public void SetActiveFieldFromPosition(long position)
        {
            var block = CustomBackgroundBlockItems.FirstOrDefault(b => position >= b.StartOffset && position < b.StartOffset + b.Length);
            SetActiveField(block?.StartOffset ?? -1);
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            long position = _selectionStart;
            if (position < 0 || position >= _bytes.Length || e.Text.Length != 1 || !Uri.IsHexDigit(e.Text[0])) return;
            e.Handled = true;

            int digit = Convert.ToInt32(e.Text, 16);
            if (_typedNibble < 0)
            {
                _typedNibble = digit;
                RefreshView(false, false);
                return;
            }

            byte value = (byte)((_typedNibble << 4) | digit);
            _bytes[position] = value;
            _changes[position] = value;
            BytesModified?.Invoke(this, new ByteEventArgs(position));
            // Setting the start again on the last byte still raises SelectionStartChanged, so the
            // edit is submitted there too.
            SelectionStart = Math.Min(position + 1, _bytes.Length - 1);
            SelectionStop = _selectionStart;
        }

        private static void OnStreamChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (HexEditor)d;
            editor._changes.Clear();
            editor._selectionStart = editor._selectionStop = -1;
            editor._typedNibble = -1;
            editor.RefreshView(false, true);
        }

        private void SetActiveField(long start)
        {
            if (ActiveFieldStart == start) return;
            ActiveFieldStart = start;
            RefreshView(false, false);
            ActiveFieldChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ReadStream()
        {
            Stream stream = Stream;
            if (stream == null || !stream.CanRead || !stream.CanSeek)
            {
                _bytes = Array.Empty<byte>();
                return;
            }
            var bytes = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(bytes);
            foreach (var change in _changes.Where(c => c.Key < bytes.Length)) bytes[change.Key] = change.Value;
            _bytes = bytes;
        }

        private void Draw()
        {
            HexEditorTheme theme = HexEditThemeManager.Current;
            _border.BorderBrush = theme.Border;
            _text.Background = theme.Background;
            _text.Foreground = theme.Foreground;
            _text.Inlines.Clear();

            var blockOf = new CustomBackgroundBlock[_bytes.Length];
            if (AllowCustomBackgroundBlock)
            {
                foreach (var block in CustomBackgroundBlockItems)
                    for (long i = Math.Max(0, block.StartOffset); i < Math.Min(block.StartOffset + block.Length, _bytes.Length); i++)
                        blockOf[i] = block;
            }
            long first = Math.Min(_selectionStart, _selectionStop < 0 ? _selectionStart : _selectionStop);
            long last = Math.Max(_selectionStart, _selectionStop);

            for (int line = 0; line < _bytes.Length; line += BytesPerLine)
            {
                if (line > 0) _text.Inlines.Add(new LineBreak());
                bool holdsStart = _selectionStart >= line && _selectionStart < line + BytesPerLine;
                _text.Inlines.Add(new Run(line.ToString("X8") + "  ")
                {
                    Foreground = holdsStart ? theme.OffSetHeaderHighlightForeground : theme.OffSetHeaderForeground
                });

                int end = Math.Min(line + BytesPerLine, _bytes.Length);
                for (int i = line; i < end; i++)
                {
                    bool selected = first >= 0 && i >= first && i <= last;
                    var run = new Run(_bytes[i].ToString("X2") + " ") { Tag = (long)i };
                    if (i == _selectionStart && _typedNibble >= 0)
                    {
                        run.Text = _typedNibble.ToString("X") + "_ ";
                        run.Background = theme.Caret;
                        run.Foreground = theme.Background;
                    }
                    else if (selected)
                    {
                        run.Background = theme.SelectionFirst;
                        run.Foreground = theme.ForegroundContrast;
                    }
                    else if (blockOf[i] != null)
                    {
                        run.Background = blockOf[i].StartOffset == ActiveFieldStart ? theme.HighLight : blockOf[i].Color;
                        run.ToolTip = blockOf[i].Description;
                    }
                    run.MouseLeftButtonDown += Byte_MouseLeftButtonDown;
                    _text.Inlines.Add(run);
                }

                _text.Inlines.Add(new Run(new string(' ', (line + BytesPerLine - end) * 3 + 1)));
                for (int i = line; i < end; i++)
                {
                    char c = _bytes[i] >= 0x20 && _bytes[i] < 0x7F ? (char)_bytes[i] : '.';
                    var run = new Run(c.ToString()) { Foreground = theme.ForegroundSecond };
                    if (first >= 0 && i >= first && i <= last) run.Background = theme.SelectionSecond;
                    _text.Inlines.Add(run);
                }
            }
        }

        private void Byte_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            long position = (long)((Run)sender).Tag;
            Focus();
            SelectionStart = position;
            SelectionStop = position;
            SetActiveFieldFromPosition(position);
            e.Handled = true;
        }

        private sealed class RefreshDeferral : IDisposable
        {
            private HexEditor _editor;

            public RefreshDeferral(HexEditor editor)
            {
                _editor = editor;
            }

            public void Dispose()
            {
                if (_editor == null) return;
                if (--_editor._deferCount == 0) _editor.RefreshView(false, true);
                _editor = null;
            }
        }
    }
}
