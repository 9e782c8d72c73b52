/*
 * Keeps a per-account packet timeline. The socket thread hands each packet to addPacket, which
 * buffers it until an AccountContext arrives or moves it to the dispatcher, where AddPacketCore
 * looks up its definition, labels it, counts it on the rate chart and appends it to a capped,
 * filtered list or to a pause queue. Selecting one entry loads its bytes into the hex editor and
 * walks its format into colored field blocks and pills. Selecting several, in the list or by
 * dragging a time range on the chart, swaps in a statistics panel. Selected or visible packets can
 * be resent or written out as text, PCAP or PCAPNG, and Dispose detaches the static theme event
 * and empties every buffer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VeldaLin.HexEdit.Core.PacketDefinitions;
using VeldaLin.Infrastructure;
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Services;

namespace VeldaLin.Views.Debug
{
    public partial class SubDebugPackets : UserControl, INotifyPropertyChanged, IDisposable
    {
        // ViewModel cap: evict the oldest entry once exceeded.
        private const int MaxPackets = 1000;

        /// <summary>
        /// Setting Context runs OnContextChanged, which starts the one-time initialization; setting
        /// it to null changes nothing there.
        /// </summary>
        public static readonly DependencyProperty ContextProperty =
            DependencyProperty.Register(nameof(Context), typeof(AccountContext), typeof(SubDebugPackets),
                new PropertyMetadata(null, OnContextChanged));

        /// <summary>
        /// Counts every packet accepted by AddPacketCore since the last Clear, including entries
        /// since evicted from the list or still held in the pause queue.
        /// </summary>
        private long _totalCaptured;
        private Packet selectedPacket;
        /// <summary>
        /// Start of the payload in the last highlighted packet, as returned by ComputePayloadOffset
        /// and passed to PacketWalker.Walk.
        /// </summary>
        private long _currentDataStartOffset;
        private MemoryStream packetStream;
        /// <summary>
        /// Set once, just before the pending queue is drained; from then on addPacket no longer
        /// buffers.
        /// </summary>
        private bool _initializedWithContext;
        /// <summary>
        /// When true, AddPacketCore sends new entries to _pausedEntries instead of the list;
        /// btPause_Click toggles it.
        /// </summary>
        private bool PausePackets { get; set; }
        // Advances the rate chart once per second while the control is loaded.
        private readonly System.Windows.Threading.DispatcherTimer _chartTimer;
        // Entries captured while the timeline is paused, capped at MaxPackets.
        private readonly Queue<PacketLogEntry> _pausedEntries = new();
        /// <summary>
        /// Field spans from the last PacketWalker run, kept so ThemeManager_Changed can redraw
        /// blocks and pills in new colors without walking the packet again.
        /// </summary>
        private List<VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldHighlight> _currentHighlights =
            new List<VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldHighlight>();
        // True while a bot is being disposed, so the logging does not touch the torn-down UI.
        private bool _disposed;

        /// <summary>
        /// Bound by the toolbar count; the private setter raises PropertyChanged so the label
        /// follows each increment.
        /// </summary>
        public long TotalCaptured
        {
            get => _totalCaptured;
            private set { _totalCaptured = value; OnPropertyChanged(nameof(TotalCaptured)); }
        }

        /// <summary>
        /// Source list in arrival order, held to at most MaxPackets entries by AppendEntry; the
        /// list box sees it only through VisiblePackets.
        /// </summary>
        public ObservableCollection<PacketLogEntry> Packets { get; } = new ObservableCollection<PacketLogEntry>();

        /// <summary>
        /// One pill per non-empty field of the selected packet, rebuilt by BuildFieldPills.
        /// </summary>
        public ObservableCollection<FieldPill> FieldPills { get; } = new ObservableCollection<FieldPill>();

        // Packets received before the control is fully initialized with an AccountContext.
        // This prevents NullReferenceException when accessing Context in AddPacketCore.
        private readonly System.Collections.Generic.Queue<Packet> _pendingPackets = new();

        /// <summary>
        /// Shown in the single-packet bar and used by Resend; a multi-selection leaves it
        /// unchanged, and an empty or data-less selection sets it to null.
        /// </summary>
        public Packet SelectedPacket
        {
            get => selectedPacket;
            set { selectedPacket = value; OnPropertyChanged(nameof(SelectedPacket)); }
        }

        /// <summary>
        /// Assigning a different stream disposes the previous one, so a stream must not be used
        /// after it has been swapped out; assigning the same instance again does not dispose it.
        /// </summary>
        public MemoryStream PacketStream
        {
            get => packetStream;
            set { if (packetStream != value) packetStream?.Dispose(); packetStream = value; OnPropertyChanged(nameof(PacketStream)); }
        }

        /// <summary>
        /// Filtered view over Packets; MatchesTimelineFilters decides membership and Refresh
        /// reapplies it when a filter combo box changes.
        /// </summary>
        public ICollectionView VisiblePackets { get; }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// This window needs the per-bot AccountContext, but a control that is opened from XAML cannot
        /// receive constructor parameters for its root control. It is passed as a dependency property,
        /// so the timeline works with the bot that owns it instead of globals.
        /// </summary>
        public AccountContext Context
        {
            get => (AccountContext)GetValue(ContextProperty);
            set => SetValue(ContextProperty, value);
        }

        /// <summary>
        /// Only a non-null AccountContext triggers initialization, and the flag in
        /// TryInitializeWithContext turns later reassignments into no-ops.
        /// </summary>
        private static void OnContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is AccountContext && d is SubDebugPackets view)
            {
                view.TryInitializeWithContext();
            }
        }

        /// <summary>
        /// Runs once, when Context first becomes non-null. Assigning DataContext here is what makes
        /// every binding in the XAML live, so nothing is shown before a context arrives.
        /// </summary>
        private void TryInitializeWithContext()
        {
            if (_initializedWithContext) return;
            _initializedWithContext = true;

            DataContext = this; // exposes Packets + SelectedPacket to the packet-sidebar bindings in XAML

            // Drain packets that may have arrived before we were fully initialised (thread-safe).
            Queue<Packet> drained;
            // The queue is copied and emptied under the lock and processed outside it, so
            // AddPacketCore never runs while holding the lock the socket thread also takes.
            lock (_pendingPackets) { drained = new Queue<Packet>(_pendingPackets); _pendingPackets.Clear(); }
            while (drained.Count > 0) AddPacketCore(drained.Dequeue());
        }

        /// <summary>
        /// VisiblePackets and its filter exist before InitializeComponent. The combo boxes raise
        /// SelectionChanged while the tree is built, and the null-conditionals in the filter and
        /// its handler cope with controls that are not yet created.
        /// </summary>
        public SubDebugPackets()
        {
            this.VisiblePackets = new ListCollectionView(Packets);
            this.VisiblePackets.Filter = MatchesTimelineFilters;

            InitializeComponent();

            // Wire the hex editor's active-field-changed event to the local handler (highlights FieldPills).
            this.hxEditor.ActiveFieldChanged += hxEditor_ActiveFieldChanged;
            // ThemeManager.Changed is static, so this subscription keeps the control reachable
            // until Dispose removes it.
            ThemeManager.Changed += ThemeManager_Changed;

            this.rateChart.RangeSelected += RateChart_RangeSelected;
            // Created here but started only on Loaded and stopped on Unloaded, so the chart does
            // not tick while the control is off screen.
            this._chartTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            this._chartTimer.Tick += (_, _) => this.rateChart.Tick();
            this.Loaded += (_, _) => this._chartTimer.Start();
            this.Unloaded += (_, _) => this._chartTimer.Stop();
        }

        /// <summary>
        /// Direction index 0 is All, 1 Sent, 2 Received; traffic index 0 is all, 1 keeps only
        /// non-bot packets, 2 only bot-to-bot ones. For example, Received with Bot keeps only
        /// incoming bot-to-bot packets. If a combo box does not exist yet its index reads as 0 and
        /// passes everything.
        /// </summary>
        private bool MatchesTimelineFilters(object item)
        {
            var entry = (PacketLogEntry)item;
            var direction = this.cbDirection?.SelectedIndex ?? 0;
            // Direction 1 rejects any entry that was not sent; direction 2 rejects any entry that
            // was.
            if (direction > 0 && (direction == 1 ? !entry.IsSent : entry.IsSent))
            {
                return false;
            }

            var traffic = this.cbTraffic?.SelectedIndex ?? 0;
            if (traffic == 2) return entry.Packet.IsBotToBotPacket;
            if (traffic > 0) return !entry.Packet.IsBotToBotPacket;
            return true;
        }

        private void TimelineFilter_Changed(object sender, SelectionChangedEventArgs e) => this.VisiblePackets?.Refresh();

        /// <summary>
        /// Scrolls to the last item of the filtered view, so a new packet hidden by the filters
        /// leaves the view on the newest visible one.
        /// </summary>
        private void ScrollToLatestVisiblePacket()
        {
            if (lbPackets.Items.Count <= 0) return;
            lbPackets.ScrollIntoView(lbPackets.Items[lbPackets.Items.Count - 1]);
        }

        /// <summary>
        /// Block and pill colors are taken from the theme when they are built, so both are rebuilt
        /// from the stored highlights; nothing happens unless a packet with highlights is selected.
        /// </summary>
        private void ThemeManager_Changed(object? sender, EventArgs e)
        {
            // Re-apply packet highlights with the new theme colors
            if (SelectedPacket?.Data == null || _currentHighlights == null || _currentHighlights.Count == 0) return;
            this.hxEditor.ClearCustomBackgroundBlock();
            this.hxEditor.CustomBackgroundBlockItems.AddRange(
                VeldaLin.HexEdit.Core.PacketDefinitions.PacketHighlightService.BuildBlocks(_currentHighlights, 0));
            this.hxEditor.AllowCustomBackgroundBlock = true;
            FieldPills.Clear();
            BuildFieldPills(_currentHighlights, SelectedPacket.Data);
            this.hxEditor.RefreshView(true, true);
        }

        /// <summary>
        /// Entry point from the socket thread. Before initialization, packets are queued under a
        /// lock. Afterwards each packet runs on the UI dispatcher, directly if already on it, or
        /// else queued with BeginInvoke so the socket thread does not wait.
        /// </summary>
        public void addPacket(Packet packet)
        {
            if (_disposed) return; // logging is not safe once the bot is being torn down

            if (!_initializedWithContext)
            {
                // Control not yet fully initialised: buffer packets for later drain.
                // This prevents NullReferenceException when Context is accessed before
                // TryInitializeWithContext sets it (window close / bot shutdown timing).
                // The flag is read again under the lock the drain takes, so a packet is never
                // queued after the drain.
                lock (_pendingPackets) { if (!_initializedWithContext) { _pendingPackets.Enqueue(packet); return; } }
            }

            // Called from the socket thread; the UI is only updated on the dispatcher.
            if (Application.Current.Dispatcher.CheckAccess())
                AddPacketCore(packet);
            else
                Application.Current.Dispatcher.BeginInvoke(new Action(() => AddPacketCore(packet)));
        }

        /// <summary>
        /// Packets shorter than three bytes are dropped, because the opcode is read at index 2.
        /// Example label: an outgoing game-server packet with opcode 0x1F whose definition label is
        /// X becomes "GS ↑ 0x1F : X"; without a definition it ends in "Unknown".
        /// </summary>
        private void AddPacketCore(Packet packet)
        {
            if (_disposed || Context == null || packet.Data == null || packet.Data.Length < 3) return;

            var packetInfo = FindPacketInfo(packet);
            // The packet's own login-server flag wins; when it is null, the account's current
            // stage decides. FindPacketInfo and ComputePayloadOffset use the same rule, so all
            // three pick the same table.
            var isLoginServer = packet.IsLoginServerPacket ?? Context.IsLoginServerStage;
            // Info and Label are stored on the packet itself, where the hex view, Resend and the
            // text export read them.
            packet.Info = packetInfo;
            var label = $"{(packet.IsBotToBotPacket ? "BOT" : isLoginServer ? "LS" : "GS")} {(packet is IncomingPacket ? "↓" : "↑")} 0x{packet.Data[2]:X2} : {packetInfo?.Label ?? "Unknown"}";
            packet.Label = label;
            var isSent = packet is OutgoingPacket;
            var entry = new PacketLogEntry(packet, isSent, label);

            // The chart counts every packet; the timeline only renders the loaded tail.
            this.rateChart.Record(packet.Time, isSent);
            this.TotalCaptured++;

            if (this.PausePackets)
            {
                _pausedEntries.Enqueue(entry);
                while (_pausedEntries.Count > MaxPackets) _pausedEntries.Dequeue();
                return;
            }

            AppendEntry(entry);
            ScrollToLatestVisiblePacket();
        }

        private void AppendEntry(PacketLogEntry entry)
        {
            this.Packets.Add(entry);
            // Removes the oldest entry once the list holds more than MaxPackets, so the list never
            // keeps more than MaxPackets entries.
            if (this.Packets.Count > MaxPackets) this.Packets.RemoveAt(0);
            UpdateCacheRange();
        }

        // The cached range is what the timeline holds, not everything that ever flowed.
        private void UpdateCacheRange()
        {
            // An empty list clears the chart's cache range; otherwise the range runs from the
            // first to the last entry's time, in list order.
            if (this.Packets.Count == 0) { this.rateChart.SetCacheRange(null, null); return; }
            this.rateChart.SetCacheRange(this.Packets[0].Packet.Time, this.Packets[this.Packets.Count - 1].Packet.Time);
        }

        /// <summary>
        /// Set while the chart rebuilds the list selection, so Packet_Selected ignores each
        /// intermediate change.
        /// </summary>
        private bool _suppressSelectionEvents;
        // True while the selection change comes from the rate chart's rubber band, so the rubber band is kept.
        private bool _selectingFromChart;

        // Select packets in the timeline strip by dragging a time range on the chart.
        // Uses the same multi-select stats panel as shift-click in the list.
        private void RateChart_RangeSelected(DateTime from, DateTime to)
        {
            _selectingFromChart = true;
            try
            {
                _suppressSelectionEvents = true;

                PacketLogEntry? first = null;
                try
                {
                    this.lbPackets.SelectedItems.Clear();
                    foreach (PacketLogEntry entry in this.VisiblePackets)
                    {
                        var t = entry.Packet.Time;
                        if (t < from || t >= to) continue;
                        this.lbPackets.SelectedItems.Add(entry);
                        first ??= entry;
                    }
                }
                finally
                {
                    _suppressSelectionEvents = false;
                }

                // Drives exactly one refresh into the multi-select stats path.
                Packet_Selected(this.lbPackets, null!);
                // Brings the earliest matching entry into view; no scroll when the range held
                // nothing.
                if (first != null) this.lbPackets.ScrollIntoView(first);
            }
            finally
            {
                _selectingFromChart = false;
            }
        }

        /// <summary>
        /// More than one selected item shows the statistics layout. Otherwise the single-packet
        /// layout is shown with hex bytes and highlights. An empty selection, or an entry without
        /// data, clears the hex view, pills and highlights instead.
        /// </summary>
        private void Packet_Selected(object sender, SelectionChangedEventArgs e)
        {
            // Ignore the intermediate SelectionChanged events raised while the chart rebuilds the selection.
            if (_suppressSelectionEvents) return;

            // A selection made in the list drops the chart's rubber band; one driven by the chart
            // keeps it.
            if (!_selectingFromChart) this.rateChart.ClearSelection();

            if (lbPackets.SelectedItems.Count > 1)
            {
                UpdateMultiSelectStats();
                return;
            }

            // Restore single-packet view if coming from multi-select
            ShowSinglePacketView();

            if (lbPackets.SelectedItem is PacketLogEntry packet && packet.Packet?.Data != null && packet.Packet.Data.Length > 0)
            {
                SelectedPacket = packet.Packet;
                // Defer the hex refresh so the stream swap does not trigger synchronous refreshes
                using (hxEditor.DeferRefresh())
                {
                    // MemoryStream(byte[]) wraps Data without copying, so anything written through
                    // this stream changes the selected packet's own bytes; the setter disposes the
                    // previous stream.
                    PacketStream = new MemoryStream(packet.Packet.Data);
                    ApplyPacketHighlighting(packet.Packet);
                }
            }
            else
            {
                SelectedPacket = null;
                FieldPills.Clear();
                _currentHighlights.Clear();
                using (hxEditor.DeferRefresh())
                {
                    PacketStream = null;
                    hxEditor.ClearPacketHighlighting();
                }
            }
        }

        private void ShowSinglePacketView()
        {
            // statsPanel and hxEditor share grid row 3, so exactly one of the two layouts is
            // visible at a time.
            this.singlePacketBar.Visibility = Visibility.Visible;
            this.multiStatsBar.Visibility = Visibility.Collapsed;
            this.fieldPillsScroll.Visibility = Visibility.Visible;
            this.hxEditor.Visibility = Visibility.Visible;
            this.statsPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowMultiStatsView()
        {
            // Counterpart of ShowSinglePacketView: hides the hex editor, pills and Resend bar, and
            // shows the export buttons and stats grid.
            this.singlePacketBar.Visibility = Visibility.Collapsed;
            this.multiStatsBar.Visibility = Visibility.Visible;
            this.fieldPillsScroll.Visibility = Visibility.Collapsed;
            this.hxEditor.Visibility = Visibility.Collapsed;
            this.statsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Works on the selection sorted by time. Example: 10 packets spanning 2.5 s and totalling
        /// 5,000 bytes give 4.0 pkts/s and 2,000 B/s, shown as "2.0 KB/s", with an average of 500
        /// bytes.
        /// </summary>
        private void UpdateMultiSelectStats()
        {
            ShowMultiStatsView();

            var entries = lbPackets.SelectedItems.Cast<PacketLogEntry>().OrderBy(e => e.Packet.Time).ToList();
            if (entries.Count == 0) return;

            var packets = entries.Select(e => e.Packet).ToList();
            var incoming = packets.Where(p => p is IncomingPacket).ToList();
            var outgoing = packets.Where(p => p is OutgoingPacket).ToList();

            var firstTime = packets.First().Time;
            var lastTime = packets.Last().Time;
            // Zero when every selected packet has the same timestamp, in which case both rates
            // show 0.
            var duration = (lastTime - firstTime).TotalSeconds;

            var sizes = packets.Select(p => p.Data?.Length ?? 0).ToList();
            var totalBytes = sizes.Sum();
            var avgSize = sizes.Count > 0 ? (double)totalBytes / sizes.Count : 0;
            var minSize = sizes.Count > 0 ? sizes.Min() : 0;
            var maxSize = sizes.Count > 0 ? sizes.Max() : 0;

            // Distinct opcode bytes from index 2, sorted ascending and listed as "0x.." values;
            // "N/A" when none.
            var opcodes = packets
                .Where(p => p.Data != null && p.Data.Length > 2)
                .Select(p => (int)p.Data[2])
                .Distinct()
                .OrderBy(b => b)
                .ToList();

            var packetRate = duration > 0 ? packets.Count / duration : 0;
            var dataRate = duration > 0 ? totalBytes / duration : 0;

            // Single-line summary for chart overlay
            statsSummaryLabel.Text =
                $"{packets.Count} packets, {FormatBytes(totalBytes)}, {FormatBytes(avgSize)} avg";

            statTimeRange.Text = $"{firstTime:HH:mm:ss.ffffff}  ->  {lastTime:HH:mm:ss.ffffff}";
            // Under one second the duration is shown in milliseconds, so 0.25 s reads "250.000
            // ms".
            statDuration.Text = duration >= 1 ? $"{duration:F3} s" : $"{(lastTime - firstTime).TotalMilliseconds:F3} ms";
            statTotalPackets.Text = packets.Count.ToString("N0");
            // sizes is index-aligned with packets, so filtering sizes by the packet at the same
            // index sums bytes per direction.
            statServerPackets.Text = $"{incoming.Count:N0}  ({sizes.Where((s, i) => packets[i] is IncomingPacket).Sum():N0} bytes)";
            statClientPackets.Text = $"{outgoing.Count:N0}  ({sizes.Where((s, i) => packets[i] is OutgoingPacket).Sum():N0} bytes)";
            statTotalBytes.Text = totalBytes.ToString("N0");
            statAvgSize.Text = $"{avgSize:F1} bytes";
            statMinSize.Text = $"{minSize:N0} bytes";
            statMaxSize.Text = $"{maxSize:N0} bytes";
            statPacketRate.Text = $"{packetRate:F1} pkts/s";
            statDataRate.Text = $"{FormatBytes(dataRate)}/s";
            statOpcodes.Text = opcodes.Count > 0
                ? string.Join(", ", opcodes.Select(b => $"0x{b:X2}"))
                : "N/A";
        }

        /// <summary>
        /// Uses 1024-based units: 1,536 bytes give "1.5 KB", 1,048,576 give "1.0 MB", and anything
        /// under 1024 shows as whole bytes.
        /// </summary>
        private static string FormatBytes(double bytes)
        {
            if (bytes < 1024) return $"{bytes:F0} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024:F1} KB";
            return $"{bytes / (1024 * 1024):F1} MB";
        }

        /// <summary>
        /// Builds highlights from the format string of the definition found at capture. With no
        /// definition, no format, or no parsed fields, highlighting is cleared and no pills are
        /// shown.
        /// </summary>
        private void ApplyPacketHighlighting(Packet packet)
        {
            FieldPills.Clear();

            var info = packet.Info;
            if (info == null || string.IsNullOrEmpty(info.Format))
            {
                // No format available — clear any existing highlights (important for reused MemoryStream)
                _currentHighlights.Clear();
                this.hxEditor.ClearPacketHighlighting();
                return;
            }

            var fields = VeldaLin.HexEdit.Core.PacketDefinitions.PacketDefinitionParser.ParseFormat(info.Format);
            if (fields.Count == 0)
            {
                _currentHighlights.Clear();
                this.hxEditor.ClearPacketHighlighting();
                return;
            }

            // Opcode comes from index 2; the label falls back to "Unknown" when the definition has
            // none.
            var def = new VeldaLin.HexEdit.Core.PacketDefinitions.PacketDefinition
            {
                Opcode = packet.Data!.Length > 2 ? packet.Data[2] : (byte)0,
                Name = info.Label ?? "Unknown"
            };
            foreach (var f in fields) def.Fields.Add(f);

            // Walk the fields from the payload offset; the drawn background blocks use file offsets.
            _currentDataStartOffset = ComputePayloadOffset(packet);
            // The walk starts at the payload offset, so fields line up after the opcode and any
            // sub-opcode instead of at the packet start.
            _currentHighlights = VeldaLin.HexEdit.Core.PacketDefinitions.PacketWalker.Walk(def, packet.Data, (int)_currentDataStartOffset);

            this.hxEditor.ClearPacketHighlighting();
            this.hxEditor.CustomBackgroundBlockItems.AddRange(
                PacketHighlightService.BuildBlocks(_currentHighlights, 0));
            this.hxEditor.AllowCustomBackgroundBlock = true;

            BuildFieldPills(_currentHighlights, packet.Data);
            this.hxEditor.RefreshView(true, true);
        }

        /// <summary>
        /// Colors cycle through the theme palette in field order, counting only non-empty fields:
        /// with five colors, the sixth drawn field reuses the first. Each pill keeps a closure over
        /// data and its highlight, so Copy value reads the full text later instead of the shortened
        /// preview.
        /// </summary>
        private void BuildFieldPills(List<VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldHighlight> highlights, byte[] data)
        {
            int colorIndex = 0;
            var colors = VeldaLin.HexEdit.Core.HexEditThemeManager.Current.PacketPillColors;
            foreach (var h in highlights)
            {
                if (h.Length <= 0) continue;

                var fieldName = string.IsNullOrEmpty(h.Name) ? h.Type.ToString() : h.Name;
                var color = colors[colorIndex % colors.Length];
                colorIndex++;
                // For a bot-to-bot packet, a field named "Json" is decoded straight from its bytes
                // as UTF-8, uncut, for both preview and copy.
                var isJsonField = (SelectedPacket?.IsBotToBotPacket ?? false) && h.Name == "Json";
                Func<string?> readFullValue = isJsonField
                    ? (() => System.Text.Encoding.UTF8.GetString(data, (int)h.Offset, (int)h.Length))
                    : (() => PacketFieldValue.Read(data, h));
                var value = isJsonField
                    ? readFullValue()
                    : ReadPillValue(data, h);

                // Type name after name: e.g. "X [Int32]"
                this.FieldPills.Add(new FieldPill
                {
                    Name = $"{fieldName} [{h.Type}]",
                    Value = value,
                    Color = color,
                    Offset = h.Offset,
                    Length = h.Length,
                    ReadFullValue = readFullValue,
                });
            }
        }

        // Reads the short pill preview for a field.
        private static string ReadPillValue(byte[] data, VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldHighlight h)
        {
            // Byte fields longer than 32 bytes show only their length, for example "40 bytes".
            if (h.Type == VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldType.Bytes && h.Length > 32)
                return $"{h.Length} bytes";

            if (h.Type is VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldType.Position or VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldType.LookPosition)
                return null!; // multi-line, not suitable for pill preview

            var text = PacketFieldValue.Read(data, h);
            if (text is null) return null!;

            // Eight-byte doubles are re-read from data and shown with four decimals instead of the
            // text from PacketFieldValue.
            if (h.Type == VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldType.Double && h.Length == 8)
                return BitConverter.ToDouble(data, (int)h.Offset).ToString("F4");
            // Strings over 50 characters are cut to 50 followed by "...".
            if (h.Type == VeldaLin.HexEdit.Core.PacketDefinitions.PacketFieldType.String && text.Length > 50)
                return text.Substring(0, 50) + "...";
            return text;
        }

        // Offset of the payload after the opcode and any sub-opcode that identifies the packet.
        private int ComputePayloadOffset(Packet packet)
        {
            if (packet.IsBotToBotPacket) return Math.Min(3, packet.Data!.Length);

            byte[] data = packet.Data!;
            if (data.Length < 3) return data.Length;

            Dictionary<string, PacketInfo> packets = (packet.IsLoginServerPacket ?? Context.IsLoginServerStage)
                ? (packet is IncomingPacket ? Vars.PacketsLSServer : Vars.PacketsLSClient)
                : (packet is IncomingPacket ? Vars.PacketsGSServer : Vars.PacketsGSClient);

            int index = 2;
            string key = $"{Utils.ReadC(data, ref index):X2}";
            if (packets.ContainsKey(key)) return index;
            if (index + 2 <= data.Length)
            {
                int sub = Utils.ReadH(data, ref index);
                // Swaps the two bytes of the 16-bit value before building the key: 0x0123 becomes
                // 0x2301, giving a key such as "D02301" for opcode 0xD0.
                sub = ((sub << 8) | (sub >> 8)) & 0xFFFF;
                key += $"{sub:X4}";
                if (packets.ContainsKey(key)) return index;
            }
            if (index + 1 <= data.Length) { Utils.ReadC(data, ref index); return index; }
            return index;
        }

        /// <summary>
        /// Only outgoing packets are resent. Bot-to-bot ones are rebuilt from Data minus its first
        /// two bytes and broadcast. Others are cloned, put on the account's send queue and passed
        /// to AddPacketCore, so the copy gets its own label and timeline entry. Received packets
        /// are ignored.
        /// </summary>
        private void btResend_Click(object sender, RoutedEventArgs e)
        {
            if (this.SelectedPacket == null) return;

            if (this.SelectedPacket is OutgoingPacket)
            {
                if (this.SelectedPacket.IsBotToBotPacket)
                {
                    Context.Connection.SendBroadcast(
                        Packet.Create(this.SelectedPacket.Data.Skip(2).ToArray(), false)
                    );
                }
                else
                {
                    Packet resender = this.SelectedPacket.Clone();
                    Context.sendQueue.AddSafe(resender);
                    AddPacketCore(resender);
                }
            }
        }

        private void cbDimUncached_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against the handler running before the chart field is assigned.
            if (this.rateChart == null) return;
            this.rateChart.DimUncached = this.cbDimUncached.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Empties the list, pause queue, counter, chart and hex stream; the pre-initialization
        /// queue is left as it is. Removing every entry also empties the list selection.
        /// </summary>
        private void btClear_Click(object sender, RoutedEventArgs e)
        {
            this.Packets.Clear();
            _pausedEntries.Clear();
            this.TotalCaptured = 0;
            this.rateChart.SetCacheRange(null, null);
            this.rateChart.Clear();
            this.SelectedPacket = null;
            this.PacketStream = null;
        }

        private void btPause_Click(object sender, RoutedEventArgs e)
        {
            // On resume, queued entries are replayed through AppendEntry in arrival order, so the
            // MaxPackets cap evicts the oldest as they go in.
            PausePackets = !PausePackets;
            if (!PausePackets)
            {
                while (_pausedEntries.Count > 0) AppendEntry(_pausedEntries.Dequeue());
                ScrollToLatestVisiblePacket();
            }

            // Icon, text and tooltip describe what the next click does.
            iconPause.Symbol = PausePackets ? Wpf.Ui.Controls.SymbolRegular.Play24 : Wpf.Ui.Controls.SymbolRegular.Pause24;
            tbPauseText.Text = PausePackets ? "Resume" : "Pause";
            btPause.ToolTip = PausePackets ? "Show new packets again" : "Freeze the timeline (the chart keeps counting)";
        }

        /// <summary>
        /// With more than one selected entry, exports those in selection order; otherwise every
        /// entry passing the current filters, in list order, so a single selection exports the
        /// whole view. Write failures are only logged.
        /// </summary>
        private void btExport_Click(object sender, RoutedEventArgs e)
        {
            var packets = lbPackets.SelectedItems.Count > 1
                ? lbPackets.SelectedItems.Cast<PacketLogEntry>().Select(entry => entry.Packet).ToList()
                : this.VisiblePackets.Cast<PacketLogEntry>().Select(entry => entry.Packet).ToList();

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Packets_{Context?.User?.Name ?? "unknown"}_{DateTime.Now:yyyyMMdd-HHmmss}",
                DefaultExt = ".txt",
                Filter = "Text files (.txt)|*.txt"
            };
            if (WindowFocusHelper.ShowDialog(dlg, Context?.OwnerWindow).GetValueOrDefault())
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("VeldaLin Packet Export");
                    sb.AppendLine("======================");
                    sb.AppendLine($"Account: {Context?.User?.Name ?? "unknown"}");
                    sb.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"Total packets: {packets.Count}");
                    sb.AppendLine();

                    for (int i = 0; i < packets.Count; i++)
                    {
                        var p = packets[i];
                        // Bot-to-bot packets are tagged "BOT", everything else "Server
                        // connection", followed by Received or Sent.
                        var channel = p.IsBotToBotPacket ? "BOT " : "Server connection ";
                        var direction = p is IncomingPacket ? "Received" : "Sent";
                        var hex = ToHexUpper(p.Data);
                        sb.AppendLine($"#{i + 1} [{p.Time:HH:mm:ss.ffffff}] {channel}{direction}");
                        sb.AppendLine($"  {p.Label}");
                        sb.AppendLine($"  {hex}");
                        sb.AppendLine();
                    }

                    File.WriteAllText(dlg.FileName, sb.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Error($"Export failed: {ex.Message}\n{ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Exports only the selection, sorted by time, and returns before any dialog when nothing
        /// is selected; packets without data are skipped.
        /// </summary>
        private void btExportPcap_Click(object sender, RoutedEventArgs e)
        {
            List<PacketLogEntry> entries = lbPackets.SelectedItems.Cast<PacketLogEntry>()
                .OrderBy(entry => entry.Packet.Time).ToList();
            if (entries.Count == 0) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Packets_{Context?.User?.Name ?? "unknown"}_{DateTime.Now:yyyyMMdd-HHmmss}",
                DefaultExt = ".pcap",
                Filter = "PCAP files (.pcap)|*.pcap"
            };
            if (!WindowFocusHelper.ShowDialog(dlg, Context?.OwnerWindow).GetValueOrDefault()) return;

            try
            {
                using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write);
                using var writer = new BinaryWriter(fs);

                // Global header (24 bytes, little-endian)
                WritePcapGlobalHeader(writer);

                // Per-packet: DLT_USER0 (147) - pure TCP payload, no fake TCP/IP headers
                foreach (var entry in entries)
                {
                    var p = entry.Packet;
                    var data = p.Data;
                    if (data == null || data.Length == 0) continue;

                    var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    TimeSpan elapsed = p.Time.ToUniversalTime() - epoch;
                    // Whole seconds since the Unix epoch in UTC, truncated to 32 bits. The
                    // microsecond part is total microseconds modulo 1,000,000, so a time 0.25 s
                    // past a second gives 250000.
                    uint sec = (uint)elapsed.TotalSeconds;
                    uint usec = (uint)((ulong)(elapsed.TotalMilliseconds * 1000) % 1000000);

                    WritePcapPacket(writer, sec, usec, data);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"PCAP export failed: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Uses the same selection and ordering rule as the PCAP export, with the file layout
        /// written by WritePcapng.
        /// </summary>
        private void btExportPcapng_Click(object sender, RoutedEventArgs e)
        {
            List<PacketLogEntry> entries = lbPackets.SelectedItems.Cast<PacketLogEntry>()
                .OrderBy(entry => entry.Packet.Time).ToList();
            if (entries.Count == 0) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Packets_{Context?.User?.Name ?? "unknown"}_{DateTime.Now:yyyyMMdd-HHmmss}",
                DefaultExt = ".pcapng",
                Filter = "PCAPNG files (.pcapng)|*.pcapng"
            };
            if (!WindowFocusHelper.ShowDialog(dlg, Context?.OwnerWindow).GetValueOrDefault()) return;

            try
            {
                using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write);
                using var writer = new BinaryWriter(fs);
                WritePcapng(writer, entries);
            }
            catch (Exception ex)
            {
                Logger.Error($"PCAPNG export failed: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Writes 24 bytes, little-endian as BinaryWriter always is: magic number, version 2.4,
        /// time zone 0, accuracy 0, snapshot length 65535 and link type 147. Each writer.Write(0)
        /// writes a four-byte int.
        /// </summary>
        private static void WritePcapGlobalHeader(BinaryWriter writer)
        {
            writer.Write(0xA1B2C3D4u); writer.Write((ushort)2); writer.Write((ushort)4);
            writer.Write(0); writer.Write(0); writer.Write(65535u); writer.Write(147);
        }

        private static void WritePcapPacket(BinaryWriter writer, uint sec, uint usec, byte[] data)
        {
            // Record header of seconds, microseconds, and captured and original length, both set
            // to the full data length, followed by the raw bytes.
            writer.Write(sec); writer.Write(usec);
            writer.Write((uint)data.Length); writer.Write((uint)data.Length);
            writer.Write(data);
        }

        /// <summary>
        /// Writes everything through WritePcapngBlock: a section header (byte-order magic
        /// 0x1A2B3C4D, version 1.0, section length -1 for unknown), an interface block with link
        /// type 147 and name and description options, then one packet block per entry. Timestamps
        /// are microseconds since the Unix epoch in UTC, and entries without data are skipped.
        /// </summary>
        private static void WritePcapng(BinaryWriter writer, List<PacketLogEntry> entries)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Section Header Block: byte-order magic, version 1.0, section length -1
            WritePcapngBlock(writer, 0x0A0D0D0A, new byte[] { 0x4D, 0x3C, 0x2B, 0x1A, 0x01, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });

            // Interface options: if_name + if_description
            byte[] ifNameVal = Encoding.ASCII.GetBytes("VeldaLin Capture" + '\0');
            byte[] ifDescVal = Encoding.ASCII.GetBytes("Lineage II High Five" + '\0');
            var idbOpts = new List<byte>();
            AddPcapngOpt(idbOpts, 0x0002, ifNameVal);
            AddPcapngOpt(idbOpts, 0x0003, ifDescVal);
            AddPcapngOpt(idbOpts, 0x0000, new byte[0]);
            // Each option already pads itself, so this padding adds nothing for these options.
            idbOpts = new List<byte>(PadPcapng(idbOpts));

            // Interface Description Block (DLT_USER0 = 147): link type, reserved, snap length
            var idbData = new List<byte>();
            idbData.AddRange(BitConverter.GetBytes((ushort)147));
            idbData.AddRange(BitConverter.GetBytes((ushort)0));
            idbData.AddRange(BitConverter.GetBytes((uint)65536));
            idbData.AddRange(idbOpts);
            WritePcapngBlock(writer, 0x00000001, idbData.ToArray());

            // Enhanced Packet Blocks
            foreach (var entry in entries)
            {
                var p = entry.Packet;
                var data = p.Data;
                if (data == null || data.Length == 0) continue;

                TimeSpan ts = p.Time.ToUniversalTime() - epoch;
                ulong usec = (ulong)ts.Ticks / 10;

                // Packet block body: interface 0, the 64-bit microsecond timestamp as its high and
                // low halves, captured and original length set to the data length, then the data
                // padded to four bytes.
                var body = new List<byte>();
                body.AddRange(BitConverter.GetBytes(0));
                body.AddRange(BitConverter.GetBytes((uint)(usec >> 32)));
                body.AddRange(BitConverter.GetBytes((uint)usec));
                body.AddRange(BitConverter.GetBytes((uint)data.Length));
                body.AddRange(BitConverter.GetBytes((uint)data.Length));
                body.AddRange(data);
                body = new List<byte>(PadPcapng(body));
                WritePcapngBlock(writer, 0x00000006, body.ToArray());
            }
        }

        /// <summary>
        /// Block length counts 12 bytes for the type and both length copies, plus the body rounded
        /// up to four: a 5-byte body gives 17, rounded to 20, with 3 zero bytes. A null body yields
        /// a bare 12-byte block. The length is written both before and after the body.
        /// </summary>
        private static void WritePcapngBlock(BinaryWriter writer, uint blockType, byte[]? body)
        {
            if (body == null)
            {
                writer.Write(blockType);
                writer.Write((uint)12);
                writer.Write((uint)12);
                return;
            }
            uint blockLength = (uint)(12 + body.Length);
            blockLength = (blockLength + 3) / 4 * 4;
            writer.Write(blockType);
            writer.Write(blockLength);
            if (body.Length > 0) writer.Write(body);
            int padding = (int)((blockLength - 12) - body.Length);
            for (int i = 0; i < padding; i++) writer.Write((byte)0);
            writer.Write(blockLength);
        }

        /// <summary>
        /// Writes a two-byte code, a two-byte unpadded value length, the value, then zero bytes up
        /// to a multiple of four. The 16-byte name string needs no padding; the 21-byte description
        /// gets 3 bytes.
        /// </summary>
        private static void AddPcapngOpt(List<byte> target, ushort code, byte[] value)
        {
            target.AddRange(BitConverter.GetBytes(code));
            target.AddRange(BitConverter.GetBytes((ushort)value.Length));
            target.AddRange(value);
            int pad = (4 - value.Length % 4) % 4;
            for (int j = 0; j < pad; j++) target.Add(0);
        }

        /// <summary>
        /// Pads the passed list itself before copying it, so a 10-byte list gains 2 zero bytes.
        /// </summary>
        private static byte[] PadPcapng(List<byte> data)
        {
            int pad = (4 - data.Count % 4) % 4;
            if (pad > 0) data.AddRange(new byte[pad]);
            return data.ToArray();
        }

        /// <summary>
        /// Uppercase pairs separated by single spaces, for example 0A FF; null or empty input gives
        /// an empty string.
        /// </summary>
        private static string ToHexUpper(byte[]? data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            var sb = new StringBuilder(data.Length * 3);
            foreach (var b in data) sb.AppendFormat("{0:X2} ", b);
            return sb.ToString().TrimEnd();
        }

        private void hxEditor_SelectionStartChanged(object sender, System.EventArgs e)
        {
            // Also runs when FieldPill_MouseDown sets SelectionStart.
            this.hxEditor.SubmitChanges();
        }

        private void hxEditor_BytesModified(object sender, VeldaLin.HexEdit.Core.EventArguments.ByteEventArgs e)
        {
        }

        // ActiveFieldChanged handler: updates FieldPill highlights.
        private void hxEditor_ActiveFieldChanged(object sender, System.EventArgs e)
        {
            // A negative start means no active field and clears every pill; otherwise the pills
            // that start at that offset are marked, which draws their white border through the
            // template trigger.
            long activeStart = hxEditor.ActiveFieldStart;
            foreach (var pill in FieldPills)
                pill.IsActive = activeStart >= 0 && pill.Offset == activeStart;
        }

        /// <summary>
        /// Selects the field's bytes inclusively: a pill at offset 7 with length 4 selects 7
        /// through 10. Pills whose offset is outside the loaded stream are ignored.
        /// </summary>
        private void FieldPill_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.Border border && border.DataContext is FieldPill pill)
            {
                if (pill.Offset >= 0 && pill.Offset < hxEditor.Length)
                {
                    hxEditor.SelectionStart = pill.Offset;
                    hxEditor.SelectionStop = pill.Offset + pill.Length - 1;
                    hxEditor.SetActiveFieldFromPosition(pill.Offset);
                    hxEditor.Focus();
                }
            }
        }

        /// <summary>
        /// Copies the full value from the pill's closure rather than the preview; a null value
        /// copies nothing. Passing true to SetDataObject keeps the text on the clipboard after the
        /// process exits. ExternalException, thrown when the clipboard cannot be opened, is logged
        /// at debug level.
        /// </summary>
        private void CopyFieldValue_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not FieldPill pill)
                return;

            var text = pill.ReadFullValue?.Invoke();
            if (text is null)
                return;

            try
            {
                Clipboard.SetDataObject(text, true);
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                Logger.Debug($"Could not copy the packet field value: {ex.Message}");
            }
        }

        /// <summary>
        /// Bot packets are looked up in BotPacketDefinitions by opcode. Others pick one of four
        /// tables by login or game server and by direction, then try longer and longer keys: opcode
        /// as two hex digits, then with the byte-swapped 16-bit sub-opcode as four digits, then
        /// with one more byte as two digits. The first match wins, and null means none matched.
        /// </summary>
        private PacketInfo? FindPacketInfo(Packet packet)
        {
            if (packet.IsBotToBotPacket)
            {
                return BotPacketDefinitions.GetInfo(packet.Data[2]);
            }

            Dictionary<string, PacketInfo> packets;
            if (packet.IsLoginServerPacket ?? Context.IsLoginServerStage)
            {
                packets = (packet is IncomingPacket) ? Vars.PacketsLSServer : Vars.PacketsLSClient;
            }
            else
            {
                packets = (packet is IncomingPacket) ? Vars.PacketsGSServer : Vars.PacketsGSClient;
            }

            int index = 2;
            string code = $"{Utils.ReadC(packet.Data, ref index):X2}";
            if (packets.ContainsKey(code)) return packets[code];

            if (index + 2 <= packet.Data.Length)
            {
                // Sub-opcode is byte-swapped before the lookup.
                int subOpcode = Utils.ReadH(packet.Data, ref index);
                subOpcode = ((subOpcode << 8) | (subOpcode >> 8)) & 0xFFFF;
                code += $"{subOpcode:X4}";
                if (packets.ContainsKey(code)) return packets[code];
            }

            if (index + 1 <= packet.Data.Length)
            {
                // Adds two more hex digits, so "D02301" becomes for example "D0230105".
                int subOpcode = Utils.ReadC(packet.Data, ref index);
                code += $"{subOpcode:X2}";
                if (packets.ContainsKey(code)) return packets[code];
            }

            return null;
        }

        /// <summary>
        /// Tears the tab down with the bot (tab close / bot removal). Detaches this window<br/>
        /// from the bot's long-lived services so it can be garbage collected, and clears<br/>
        /// the buffered packets.<br/>
        /// </summary>
        public void Dispose()
        {
            // _disposed is set first, so AddPacketCore calls already queued on the dispatcher
            // return early; a second call does nothing. Setting Context to null goes through
            // OnContextChanged, which ignores null, and clearing PropertyChanged drops the binding
            // listeners.
            if (_disposed) return;
            _disposed = true;

            ThemeManager.Changed -= ThemeManager_Changed;
            _chartTimer.Stop();
            rateChart.RangeSelected -= RateChart_RangeSelected;

            lbPackets.SelectedItems.Clear();
            Packets.Clear();
            lock (_pendingPackets) { _pendingPackets.Clear(); }
            _pausedEntries.Clear();
            TotalCaptured = 0;
            rateChart.Clear();
            rateChart.SetCacheRange(null, null);
            FieldPills.Clear();
            _currentHighlights.Clear();
            hxEditor.ClearCustomBackgroundBlock();
            SelectedPacket = null;
            PacketStream = null;
            DataContext = null;
            Context = null!;
            PropertyChanged = null;
        }
    }
}
