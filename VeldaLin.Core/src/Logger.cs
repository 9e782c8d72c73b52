/*
 * Collects log calls from any thread, filters them by level and a per-account token bucket, and
 * queues them for one background thread. That thread writes each entry to the shared file, the
 * console and the structured subscribers, and also to a character file when the entry's account is
 * bound to one. The account scope travels with the async flow in an AsyncLocal slot and is
 * captured when the entry is built. Files roll over by size into timestamped archives that are
 * pruned to a count. When the bounded queue is full, errors are written on the caller's thread and
 * other entries are counted for a later notice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using VeldaLin.Core.Logging;
using VeldaLin.Platform;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using VeldaLin.Core.Threads;

namespace VeldaLin
{
    /// <summary>Static log facade: <b>level control</b> + asynchronous file + console output.
    /// Output format: <c>[time] [pid] [level] (file:line member) [tag] message</c>, size rollover with archive cleanup.
    /// Exceptions are written along with the originating file / member / line number (obtained from the <see cref="CallerFilePathAttribute"/> family).
    /// When <see cref="RedactCredentials"/> is true (default), <b>before logging to console / file</b> text passes through <see cref="LogRedactor"/>.</summary>
    public static class Logger
    {
        /// <summary>Current process PID (included in the line header ⇒ concurrent bot instances distinguish each other).</summary>
        private static readonly int _pid = Process.GetCurrentProcess().Id;

        /// <summary>Minimum output level. Default INFO. Setting it outputs one line of INFO change notification to the log.</summary>
        private static volatile LogLevel _minimumLevel = LogLevel.INFO;

        /// <summary>Per-instance minimum-level override. -1 = no override (the default <see cref="_minimumLevel"/> governs).</summary>
        private static int _minimumOverride = -1;

        /// <summary>Asynchronous worker that serializes disk and console I/O.</summary>
        private static readonly LogWriter _writer = new LogWriter();

        /// <summary>Single file maximum size (default 10 MB). Excess → rotate to archive and write to a new file.</summary>
        private static long _maxFileSize = 10 * 1024 * 1024;

        /// <summary>Maximum retained archives per file (default 10).</summary>
        private static int _maxArchives = 10;

        /// <summary>Console write format: <see cref="LogConsoleFormat.Human"/> (default) or <see cref="LogConsoleFormat.Json"/> (structured capture destination, one line per entry).</summary>
        private static LogConsoleFormat _consoleFormat = LogConsoleFormat.Human;

        /// <summary>Replaces credentials with <c>***</c> just before outputting console or file (default <c>true</c>).</summary>
        private static bool _redactCredentials = true;

        /// <summary>In-game character tag per account scope.</summary>
        private static readonly ConcurrentDictionary<string, string> _accountTags = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Flood-guard state per account scope.</summary>
        private static readonly ConcurrentDictionary<string, BudgetState> _accountBudgets = new ConcurrentDictionary<string, BudgetState>(StringComparer.Ordinal);

        /// <summary>
        /// Read on every log call. Zero or a negative value turns the flood guard off, because
        /// Enqueue only checks budgets when the rate is above zero.
        /// </summary>
        private static int _accountEntriesPerSecond;

        /// <summary>Account scope of the current async flow.</summary>
        private static readonly AsyncLocal<string> _scopeSlot = new AsyncLocal<string>();

        /// <summary>
        /// Serializes Subscribe and unsubscribe, so two concurrent changes cannot each copy the
        /// same old array and lose one handler.
        /// </summary>
        private static readonly object _subscriberGate = new object();

        /// <summary>
        /// Copy-on-write: the array is replaced, never changed in place, so the writer can iterate
        /// the reference it read without taking the lock.
        /// </summary>
        private static Action<LogRecord>[] _subscribers = new Action<LogRecord>[0];

        /// <summary>
        /// Runs on first use of Logger, so the writer thread exists before any entry can be queued.
        /// </summary>
        static Logger()
        {
            _writer.Start();
        }

        /// <summary>Effective minimum level: the per-instance override when set, otherwise the default level.</summary>
        public static LogLevel MinimumLevel
        {
            get
            {
                // The override is stored as an int so it can be read and written atomically with
                // Volatile. Any negative value means unset, and 0 or above is cast back to a
                // level.
                int value = Volatile.Read(ref _minimumOverride);
                if (value < 0)
                    return _minimumLevel;
                return (LogLevel)value;
            }
            set
            {
                // Changes only the default. While an override is set, the effective level stays
                // the override, and the notice reports that effective value. The notice is
                // filtered again at write time, so it appears only if INFO still passes.
                _minimumLevel = value;
                _writer.Enqueue(new LogEntry(LogLevel.INFO,
                    string.Format("Minimum log level set to {0}", MinimumLevel), null,
                    string.Empty, string.Empty, 0));
            }
        }

        /// <summary>Per-instance minimum level; <see langword="null"/> = no override.</summary>
        public static LogLevel? MinimumLevelOverride
        {
            get
            {
                int value = Volatile.Read(ref _minimumOverride);
                if (value < 0)
                    return null;
                return (LogLevel)value;
            }
            set
            {
                // Null is stored as -1, which both getters read as no override.
                Volatile.Write(ref _minimumOverride, value.HasValue ? (int)value.Value : -1);
                // The format arguments are used out of order: {1} is the override just written (or
                // none) and {0} is the resulting effective minimum.
                _writer.Enqueue(new LogEntry(LogLevel.INFO,
                    string.Format("Log level override set to {1} (effective minimum {0})", MinimumLevel, value?.ToString() ?? "none"), null,
                    string.Empty, string.Empty, 0));
            }
        }

        /// <summary>Single file maximum size in bytes (at least 1 MB).</summary>
        public static long MaxFileSizeBytes
        {
            get => Interlocked.Read(ref _maxFileSize);
            // Values under 1 MB are raised to 1 MB, so 0 or a negative size gives 1048576 bytes.
            // FileSink reads this on every write, so a change takes effect at the next line.
            set => Interlocked.Exchange(ref _maxFileSize, Math.Max(1024 * 1024, value));
        }

        /// <summary>Maximum retained archives per file (at least 1).</summary>
        public static int MaxArchives
        {
            get => Volatile.Read(ref _maxArchives);
            // Zero or negative is raised to 1. PruneArchives reads this at each rotation.
            set => Volatile.Write(ref _maxArchives, Math.Max(1, value));
        }

        /// <summary>Console write format.</summary>
        public static LogConsoleFormat ConsoleFormat
        {
            get => _consoleFormat;
            // ConsoleSink reads this for every entry, so switching formats applies from the next
            // written line.
            set => _consoleFormat = value;
        }

        /// <summary>Whether credentials are replaced with <c>***</c> before output.</summary>
        public static bool RedactCredentials
        {
            get => _redactCredentials;
            // Checked at each output, including subscriber records. Turning it off sends text
            // unchanged.
            set => _redactCredentials = value;
        }

        /// <summary>Stops accepting entries and waits up to <paramref name="timeout"/> for queued lines to be written.</summary>
        public static bool Shutdown(TimeSpan timeout) => _writer.Shutdown(timeout);

        /// <summary>Returns <paramref name="text"/> with credentials replaced with <c>***</c> if <see cref="RedactCredentials"/> is <c>true</c>; otherwise unchanged (no needless string processing when disabled).</summary>
        private static string Redact(string text) => RedactCredentials ? LogRedactor.Redact(text) : text;

        /// <summary>Per-account flood guard: the sustained rate of accepted entries per second **per account scope** (<see langword="0"/> =
        /// off, the default). A scope may burst up to ten seconds' worth; beyond that, further entries of that account are
        /// suppressed and the next accepted entry is preceded by one line counting the dropped lines.</summary>
        /// <example>
        /// <code><![CDATA[
        /// Logger.AccountEntriesPerSecond = 50;                       // accepted entries per second, per account
        /// ]]></code>
        /// </example>
        public static int AccountEntriesPerSecond
        {
            get => _accountEntriesPerSecond;
            set => _accountEntriesPerSecond = value;
        }

        /// <summary>Tags <paramref name="accountKey"/>'s scope with in-game character <paramref name="tag"/>, so that account's
        /// output lines and console attribution name the character. <see langword="null"/> clears the tag (back to the raw key).</summary>
        public static void SetAccountTag(string accountKey, string tag)
        {
            // Empty or null keys are ignored. Storing null rather than removing keeps the key
            // present, and TagFor then returns that null, so lines come out untagged.
            if (!string.IsNullOrEmpty(accountKey))
                _accountTags[accountKey] = tag;     // null clears (treated as untagged on the read side)
        }

        /// <summary>Forgets tag and flood-budget state for <paramref name="accountKey"/>.</summary>
        public static void ForgetAccount(string accountKey)
        {
            if (string.IsNullOrEmpty(accountKey))
                return;
            // Only the tag and the budget go; the character file stays bound until ClearCharacter
            // is called. A later line in the same scope starts with a fresh, full budget.
            _accountTags.TryRemove(accountKey, out _);
            _accountBudgets.TryRemove(accountKey, out _);
        }

        /// <summary>The tag for <paramref name="accountKey"/>, or <see langword="null"/> if untagged.</summary>
        private static string TagFor(string accountKey)
            => accountKey != null && _accountTags.TryGetValue(accountKey, out string t) ? t : null;

        /// <summary>Entries of the log queue that have not been written yet right now. <b>Gauge for the monitoring (metrics) bridge.</b></summary>
        public static int PendingEntries => _writer.PendingCount;

        /// <summary>Cumulative drops of log entries until now. <b>Counter for the monitoring (metrics) bridge.</b></summary>
        public static long DroppedEntries => _writer.DroppedTotal;

        /// <summary>Current caller's account scope. <see langword="null"/> = global stream (no account tag).</summary>
        public static string CurrentAccountKey => _scopeSlot.Value;

        /// <summary>Scope for the current async flow's account. After this, log lines from the flow go to the
        /// account file (once bound) + account-tagged prefix. Allows nesting (the previous scope is restored).</summary>
        public static AccountLogScope BeginAccountScope(string accountKey)
        {
            // AsyncLocal changes flow into tasks started afterward but not back to the caller of
            // an async method, so each flow keeps its own scope.
            var previous = _scopeSlot.Value;
            // Skipping an unchanged write avoids touching the slot when re-entering the same
            // account. Example: Begin("A") then Begin("B") returns a scope that restores "A";
            // disposing the outer one restores null.
            if (!string.Equals(previous, accountKey, StringComparison.Ordinal))
                _scopeSlot.Value = accountKey;
            return new AccountLogScope(previous, accountKey);
        }

        /// <summary>Binds <paramref name="accountKey"/> to its own log file named after <paramref name="characterName"/>.
        /// Skipped under tenant isolation or when either argument is empty.</summary>
        public static void SetCharacter(string accountKey, string characterName)
        {
            // Both arguments must be non-empty. The binding itself happens under the writer's
            // lock.
            if (TenantIsolation.Enforced || string.IsNullOrEmpty(accountKey) || string.IsNullOrEmpty(characterName))
                return;
            _writer.SetCharacter(accountKey, characterName);
        }

        /// <summary>Closes the per-character file of <paramref name="accountKey"/>. No-op for unknown scopes.</summary>
        public static void ClearCharacter(string accountKey)
        {
            if (string.IsNullOrEmpty(accountKey))
                return;
            _writer.ClearCharacter(accountKey);
        }

        /// <summary>Returns whether <paramref name="level"/> passes the current minimum filter.</summary>
        public static bool IsEnabled(LogLevel level)
            => level >= MinimumLevel;

        /// <summary>Subscribes <paramref name="handler"/> to the **structured** output stream (the monitoring bridge path). This
        /// forwards entries that passed the minimum level filter (including flood notices) as <see cref="LogRecord"/>.
        /// Disposing the result unsubscribes.</summary>
        public static IDisposable Subscribe(Action<LogRecord> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            // Builds a copy one element longer and publishes it in a single reference assignment.
            // Subscribing the same handler twice makes it run twice per record.
            lock (_subscriberGate)
            {
                var arr = new Action<LogRecord>[_subscribers.Length + 1];
                Array.Copy(_subscribers, arr, _subscribers.Length);
                arr[arr.Length - 1] = handler;
                _subscribers = arr;
            }
            // Each subscription removes only one occurrence of its handler, so a handler
            // subscribed twice needs both subscriptions disposed.
            return new Subscription(handler);
        }

        /// <summary>Forwards a structured record to subscribers on the writer thread. <b>LogRedactor pass once</b> then
        /// builds LogRecord (subscribers already receive redacted results). 0 subscribers ⇒ immediate return.</summary>
        private static void EmitToSubscribers(LogEntry entry)
        {
            // Reads the array reference once, so a concurrent subscribe or dispose cannot change
            // the list mid-loop.
            var subs = _subscribers;
            if (subs.Length == 0)
                return;
            // The record text is shorter than the file line: time without date, no pid, no member,
            // no account tag, and only the exception type and message with no stack trace.
            string src = string.IsNullOrEmpty(entry.File)
                ? string.Empty
                : FormattableString.Invariant($"{entry.File}:{entry.Line}");
            string msg =
                FormattableString.Invariant($"[{entry.Time:HH:mm:ss.fff}] [{entry.Level}] ({src}) {entry.Text}");
            if (entry.Error != null)
                msg += Environment.NewLine + FormattableString.Invariant($"    {entry.Error.GetType().Name}: {entry.Error.Message}");
            // The account key is passed to the redactor as well as into the record. The record
            // carries the raw key, not the tag.
            var record = new LogRecord(entry.Time, entry.Level, entry.Account,
                RedactCredentials ? LogRedactor.Redact(msg, entry.Account) : msg);
            foreach (var h in subs)
            {
                // One failing subscriber must not leave later subscribers silent.
                try { h(record); }
                catch { }
            }
        }

        // ----- API (caller member / file / line are filled in by the compiler) -----

        /// <summary>TRACE — most detailed diagnostic information.</summary>
        public static void Trace(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => Enqueue(LogLevel.TRACE, text, null, member, file, line);
        /// <summary>DEBUG — packet details, status changes, internal state.</summary>
        public static void Debug(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => Enqueue(LogLevel.DEBUG, text, null, member, file, line);
        /// <summary>INFO — normal progress line.</summary>
        public static void Info(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => Enqueue(LogLevel.INFO, text, null, member, file, line);
        /// <summary>WARNING — recoverable anomaly.</summary>
        public static void Warning(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => Enqueue(LogLevel.WARNING, text, null, member, file, line);
        /// <summary>ERROR without exceptions. With exceptions use the overload below (includes stack trace).</summary>
        public static void Error(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => Enqueue(LogLevel.ERROR, text, null, member, file, line);

        /// <summary>ERROR + exception details.</summary>
        public static void Error(Exception exception, string message = null, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // The message wins over the exception's own message. With both null the text is empty,
            // and a null exception just logs a plain ERROR line.
            string t = message ?? exception?.Message ?? string.Empty;
            Enqueue(LogLevel.ERROR, t, exception, member, file, line);
        }

        /// <summary>FATAL — most severe level.</summary>
        public static void Fatal(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => Enqueue(LogLevel.FATAL, text, null, member, file, line);
        /// <summary>FATAL + exception details.</summary>
        public static void Fatal(Exception exception, string message = null, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // Same text rule as the ERROR overload.
            string t = message ?? exception?.Message ?? string.Empty;
            Enqueue(LogLevel.FATAL, t, exception, member, file, line);
        }

        /// <summary>Filters by level and the per-account flood guard, then queues the entry for the writer. Logging call itself normally non-blocking.</summary>
        private static void Enqueue(LogLevel level, string text, Exception error, string member, string file, int line)
        {
            // The level test comes first, so filtered-out entries spend no flood budget.
            if (level < MinimumLevel)
                return;

            // Per-account flood — an account scope that exhausted its budget is suppressed; the next accepted entry
            // is preceded by one WARNING notice counting the suppressed lines.
            int rate = AccountEntriesPerSecond;
            // Entries outside any account scope are never rate limited.
            string scope = _scopeSlot.Value;
            if (rate > 0 && scope != null)
            {
                // The bucket is created on first use with the rate current at that moment. Later
                // rate changes affect refill and cap but not the starting fill. Example at rate
                // 50: up to 500 lines pass at once, then about 50 per second.
                if (!_accountBudgets.GetOrAdd(scope, _ => new BudgetState(rate)).TryConsume(rate, out long dropped))
                    return;
                // The notice is queued just before the accepted entry, carries the same scope, and
                // does not consume a token itself. Example: 3 lines refused, then one accepted,
                // gives a WARNING reading "3 log lines suppressed…" followed by that line.
                if (dropped > 0)
                    _writer.Enqueue(new LogEntry(LogLevel.WARNING,
                        dropped + " log lines suppressed by the per-account flood guard", null,
                        string.Empty, string.Empty, 0));
            }

            // The LogEntry is built here on the caller's thread, so it captures this flow's
            // account scope and the time of the call.
            _writer.Enqueue(new LogEntry(level, text, error, member, file, line));
        }

        /// <summary>Append indentation by one step to the second line and beyond of multi-line text.</summary>
        private static string Indent(string value) => value.Replace(Environment.NewLine, Environment.NewLine + "    ");

        /// <summary>Token bucket of one account scope: refills at the configured rate, holds up to ten seconds' worth.</summary>
        private sealed class BudgetState
        {
            /// <summary>
            /// Tokens are fractional, so slow rates refill smoothly between calls.
            /// </summary>
            private double _tokens;
            /// <summary>
            /// Counts refusals since the last accepted entry. It is reported and reset on the next
            /// success.
            /// </summary>
            private long _suppressed;
            /// <summary>
            /// Measures time since the previous TryConsume and also serves as the lock object.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();

            public BudgetState(int rate)
            {
                // Starts full, at ten seconds' worth of budget.
                _tokens = rate * 10d;
            }

            /// <summary>Takes one token. On success <paramref name="dropped"/> is the number of entries suppressed since the last success.</summary>
            public bool TryConsume(int rate, out long dropped)
            {
                // Locked because many threads of one account can log at once, and refill, restart
                // and take must happen as one step.
                lock (_clock)
                {
                    // Refill is elapsed seconds times rate, capped at ten seconds' worth. Example:
                    // rate 5, 0.5 tokens left and 0.3 s since the last call gives 0.5 + 1.5 = 2.0
                    // tokens, so this call passes and leaves 1.0.
                    _tokens = Math.Min(rate * 10d, _tokens + _clock.Elapsed.TotalSeconds * rate);
                    _clock.Restart();
                    // Under one whole token the entry is refused and counted. The partial token is
                    // kept for the next refill.
                    if (_tokens < 1d)
                    {
                        _suppressed++;
                        dropped = 0;
                        return false;
                    }
                    _tokens--;
                    dropped = _suppressed;
                    _suppressed = 0;
                    return true;
                }
            }
        }

        /// <summary>Restores the previous account scope on dispose.</summary>
        public struct AccountLogScope : IDisposable
        {
            /// <summary>
            /// The scope to restore and the scope this instance opened. Both are null for a
            /// default-constructed value, which then does nothing on dispose.
            /// </summary>
            private readonly string _previous;
            private readonly string _current;

            internal AccountLogScope(string previous, string current)
            {
                _previous = previous;
                _current = current;
            }

            public void Dispose()
            {
                // Mirrors BeginAccountScope: when the scope was unchanged nothing was written, so
                // nothing is restored.
                if (!string.Equals(_previous, _current, StringComparison.Ordinal))
                    _scopeSlot.Value = _previous;
            }
        }

        /// <summary>Removes its handler from the subscriber list once.</summary>
        private sealed class Subscription : IDisposable
        {
            /// <summary>
            /// Cleared atomically on the first Dispose, so repeated disposes do nothing.
            /// </summary>
            private Action<LogRecord> _handler;

            public Subscription(Action<LogRecord> handler)
            {
                _handler = handler;
            }

            public void Dispose()
            {
                var handler = Interlocked.Exchange(ref _handler, null);
                if (handler == null)
                    return;
                lock (_subscriberGate)
                {
                    // Copies the list, removes the first matching handler and publishes a new
                    // array, keeping the copy-on-write rule the writer relies on.
                    var list = new List<Action<LogRecord>>(_subscribers);
                    list.Remove(handler);
                    _subscribers = list.ToArray();
                }
            }
        }

        /// <summary>One queued log line with its caller metadata.</summary>
        private sealed class LogEntry
        {
            /// <summary>
            /// A null Account sends the entry only to the shared file, console and subscribers,
            /// never to a character file.
            /// </summary>
            public readonly string Account;
            public readonly Exception Error;
            public readonly string File;
            public readonly LogLevel Level;
            public readonly int Line;
            public readonly string Member;
            public readonly string Text;
            public readonly DateTimeOffset Time;

            public LogEntry(LogLevel level, string text, Exception error, string member, string file, int line)
            {
                // Stamped at creation, so queue delay does not change the logged time.
                Time = DateTimeOffset.Now;
                // Read on whichever thread builds the entry. Entries made on the writer thread,
                // such as the overflow notice, have no account.
                Account = _scopeSlot.Value;
                Level = level;
                Text = text;
                Error = error;
                Member = member;
                // Keeps only the name, e.g. /src/Bot/Walker.cs becomes Walker.cs. An empty path
                // becomes null, which every formatter treats as no source.
                File = string.IsNullOrEmpty(file) ? null : Path.GetFileName(file);
                Line = line;
            }
        }

        /// <summary>Background writer: bounded queue, main file, per-character files, console and subscribers.</summary>
        private sealed class LogWriter : IDisposable
        {
            /// <summary>
            /// Names the thread and is reused as the source file name of the overflow notice.
            /// </summary>
            private const string ThreadName = "VeldaLin.Logger";
            /// <summary>
            /// Queue bound; TryAdd fails once this many entries are waiting.
            /// </summary>
            private const int Capacity = 8192;
            /// <summary>Queue depth below which the overflow notice is written.</summary>
            private const int NoticeDepth = 3584;

            private readonly FileSink _mainSink;
            private readonly string _directory;
            /// <summary>
            /// Set to null by Drain, so nothing is printed to the console after shutdown.
            /// </summary>
            private ConsoleSink _console;
            private CancellationTokenSource _cts;
            /// <summary>
            /// Total drops for the metric, never reset.
            /// </summary>
            private long _dropped;
            /// <summary>
            /// Drops since the last overflow notice, split at WARNING. Exchange resets them when
            /// the notice is written.
            /// </summary>
            private long _droppedLow;
            private long _droppedHigh;
            private Thread _thread;
            /// <summary>
            /// Guards _accountSinks only; each FileSink has its own lock for writing.
            /// </summary>
            private readonly object _gate = new object();
            /// <summary>
            /// A bounded FIFO queue: producers add without waiting, and the single writer thread
            /// takes entries in order.
            /// </summary>
            private readonly BlockingCollection<LogEntry> _queue = new BlockingCollection<LogEntry>(new ConcurrentQueue<LogEntry>(), Capacity);
            /// <summary>
            /// Maps an account key to its character file. The writer reads it, and SetCharacter and
            /// ClearCharacter change it, always under _gate.
            /// </summary>
            private readonly Dictionary<string, FileSink> _accountSinks = new Dictionary<string, FileSink>(StringComparer.Ordinal);

            public LogWriter()
            {
                // A failure to create the directory here is ignored; FileSink creates its
                // directory again when it first opens a file.
                _directory = HostPlatform.Current.LogsDirectory;
                try
                {
                    Directory.CreateDirectory(_directory);
                }
                catch
                {
                }
                // The shared file receives every entry, whatever its account.
                _mainSink = new FileSink(Path.Combine(_directory, "VeldaLin.log"), _directory);
                _console = new ConsoleSink();
            }

            public int PendingCount
            {
                get
                {
                    // After the queue is disposed, the count is reported as zero instead of
                    // throwing.
                    try { return _queue.Count; }
                    catch (ObjectDisposedException) { return 0; }
                }
            }

            public long DroppedTotal => Interlocked.Read(ref _dropped);

            /// <summary>
            /// Cancellation ends the consuming loop early, but Run's finally still drains what
            /// remains, so queued lines are written before the sinks close. The join is capped at
            /// two seconds.
            /// </summary>
            public void Dispose()
            {
                _cts?.Cancel();
                _queue.CompleteAdding();
                _thread?.Join(2000);
                _mainSink?.Dispose();
                CloseAccountSinks();
                _cts?.Dispose();
                _queue.Dispose();
            }

            public bool Shutdown(TimeSpan timeout)
            {
                // Later adds throw InvalidOperationException, which Enqueue swallows, so entries
                // logged after this are lost. Returns true if the writer finished draining within
                // the timeout, or if it never started.
                _queue.CompleteAdding();
                return _thread == null || _thread.Join(timeout);
            }

            public void Start()
            {
                // Prevents a second thread; only the static constructor calls this.
                if (_thread != null)
                    return;
                _cts = new CancellationTokenSource();
                // The callback handed to BackgroundWork.Guard writes any failure of Run to
                // System.Diagnostics.Trace.
                _thread = new Thread(BackgroundWork.Guard(Run, ThreadName,
                    (ex, name) => System.Diagnostics.Trace.TraceError("{0} failed: {1}", name, ex)))
                {
                    // A background thread does not keep the process alive, so lines still queued
                    // at exit are lost unless Shutdown is called first.
                    IsBackground = true,
                    Name = ThreadName,
                };
                _thread.Start();
            }

            public void SetCharacter(string accountKey, string characterName)
            {
                lock (_gate)
                {
                    string path;
                    try
                    {
                        // If the sanitized name still cannot form a path, the binding is skipped
                        // and any existing one is kept.
                        path = Path.Combine(_directory, SafeFileName(characterName) + ".log");
                    }
                    catch
                    {
                        return;
                    }
                    if (_accountSinks.TryGetValue(accountKey, out var existing))
                    {
                        // Rebinding to the same file is a no-op. The comparison ignores case, so
                        // Hero and hero reuse the open file.
                        if (string.Equals(existing.FilePath, path, StringComparison.OrdinalIgnoreCase))
                            return;
                        // A different name closes the old file first, so one account writes to at
                        // most one character file.
                        existing.Dispose();
                        _accountSinks.Remove(accountKey);
                    }
                    // Another account still holding the same file gives it up.
                    string staleKey = null;
                    // Example: if A holds Hero.log and B is bound to Hero, A's sink is closed and
                    // A's lines then go only to the shared outputs.
                    foreach (var pair in _accountSinks)
                    {
                        if (string.Equals(pair.Value.FilePath, path, StringComparison.OrdinalIgnoreCase))
                        {
                            staleKey = pair.Key;
                            pair.Value.Dispose();
                            // At most one other account can hold the path, because this step runs
                            // on every binding.
                            break;
                        }
                    }
                    if (staleKey != null)
                        _accountSinks.Remove(staleKey);
                    // The file is opened lazily on the first write, not here.
                    _accountSinks[accountKey] = new FileSink(path, _directory);
                }
            }

            public void ClearCharacter(string accountKey)
            {
                lock (_gate)
                {
                    // Unknown keys are ignored.
                    if (_accountSinks.TryGetValue(accountKey, out var sink))
                    {
                        sink.Dispose();
                        _accountSinks.Remove(accountKey);
                    }
                }
            }

            private void CloseAccountSinks()
            {
                lock (_gate)
                {
                    // Called by Drain and Dispose. Disposing a closed sink returns at once, so
                    // closing twice is harmless.
                    foreach (var sink in _accountSinks.Values)
                        sink.Dispose();
                    _accountSinks.Clear();
                }
            }

            /// <summary>Queues <paramref name="entry"/>. When the queue is full, ERROR and above are written on the calling thread; the rest are counted as dropped.</summary>
            public void Enqueue(LogEntry entry)
            {
                if (entry == null)
                    return;
                // InvalidOperationException, thrown once adding is completed or the queue is
                // disposed, is swallowed, so logging after shutdown is silently discarded.
                try
                {
                    // The depth is read before adding, so it may be slightly stale while other
                    // threads add. LogAdmission decides from the level and this depth whether the
                    // entry is taken at all.
                    int depth = _queue.Count;
                    if (!LogAdmission.Accepts(entry.Level, depth))
                    {
                        CountDrop(entry.Level);
                        return;
                    }
                    // TryAdd without a timeout never waits; false means the queue already holds
                    // Capacity entries.
                    if (_queue.TryAdd(entry))
                        return;
                    // When the queue is full, ERROR and FATAL are written on the calling thread.
                    // They are not lost, but the caller waits for the I/O, and the line can appear
                    // before older queued lines.
                    if (entry.Level >= LogLevel.ERROR)
                    {
                        Write(entry);
                        return;
                    }
                    // Everything else is counted for the next overflow notice.
                    CountDrop(entry.Level);
                }
                catch (InvalidOperationException)
                {
                }
            }

            private void Run()
            {
                // Cancellation comes only from Dispose.
                var token = _cts.Token;
                try
                {
                    // The loop ends when adding is completed and the queue is empty, or throws
                    // when cancelled.
                    foreach (var entry in _queue.GetConsumingEnumerable(token))
                    {
                        Write(entry);
                        // The drop notice waits until the backlog is under NoticeDepth, so it is
                        // not written while the queue is still near full. Counts accumulate until
                        // then.
                        if (_queue.Count < NoticeDepth)
                            FlushDropNotice();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Runs on every exit path, including cancellation, so the remaining entries
                    // still reach disk.
                    Drain();
                }
            }

            private void Drain()
            {
                // TryTake still works after CompleteAdding and stops when the queue is empty.
                while (_queue.TryTake(out var entry))
                    Write(entry);
                FlushDropNotice();
                // Sinks close after the last write. The console is dropped so later writes skip
                // it.
                _mainSink?.Dispose();
                _console = null;
                CloseAccountSinks();
            }

            private void CountDrop(LogLevel level)
            {
                // The total feeds DroppedEntries; the split counters feed the notice.
                Interlocked.Increment(ref _dropped);
                if (level >= LogLevel.WARNING)
                {
                    Interlocked.Increment(ref _droppedHigh);
                    return;
                }
                Interlocked.Increment(ref _droppedLow);
            }

            private void FlushDropNotice()
            {
                // Exchange reads and resets in one step, so each drop is reported once even if
                // CountDrop runs at the same time.
                long low = Interlocked.Exchange(ref _droppedLow, 0L);
                long high = Interlocked.Exchange(ref _droppedHigh, 0L);
                if (low == 0L && high == 0L)
                    return;
                // Built on the writer thread, so it has no account and goes only to the shared
                // outputs. Example: 5 DEBUG and 2 WARNING drops read "5 entries below WARNING and
                // 2 entries of WARNING or above dropped".
                var notice = new LogEntry(LogLevel.WARNING,
                    string.Format("Log queue overflow: {0} entries below WARNING and {1} entries of WARNING or above dropped", low, high),
                    null, "LogWriter", ThreadName, 0);
                // Written directly, bypassing the queue, so it cannot itself be dropped; it is
                // still subject to the level filter.
                Write(notice);
            }

            private void Write(LogEntry entry)
            {
                // The level is checked again at write time, so raising the minimum also discards
                // entries already queued below it.
                if (!IsEnabled(entry.Level))
                    return;
                try
                {
                    // Order is shared file, console, subscribers, then the character file. An
                    // exception from one output skips the ones after it for this entry.
                    _mainSink?.Write(entry);
                    _console?.Write(entry);
                    EmitToSubscribers(entry);
                    if (entry.Account == null)
                        return;
                    FileSink sink;
                    // Only the lookup is locked, so SetCharacter and ClearCharacter never wait on
                    // file I/O.
                    lock (_gate)
                    {
                        _accountSinks.TryGetValue(entry.Account, out sink);
                    }
                    // Entries whose account has no bound character go only to the shared outputs.
                    sink?.Write(entry);
                }
                catch
                {
                }
            }

            private static string SafeFileName(string name)
            {
                // Each invalid file-name character becomes an underscore, e.g. A/B becomes A_B.
                foreach (char c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                return name;
            }
        }

        /// <summary>One log file with size rollover and archive pruning.</summary>
        private sealed class FileSink : IDisposable
        {
            private readonly string _path;
            private readonly string _directory;
            /// <summary>
            /// Bytes in the current file, seeded from its length on open and reset by Close.
            /// </summary>
            private long _size;
            /// <summary>
            /// Lines since the file was opened, used to flush every tenth line.
            /// </summary>
            private int _lines;
            private StreamWriter _stream;
            /// <summary>
            /// Serializes the writer thread with ERROR writes made on caller threads.
            /// </summary>
            private readonly object _gate = new object();
            /// <summary>
            /// Set by Dispose under the gate; a disposed sink writes nothing and never reopens.
            /// </summary>
            private bool _disposed;

            public FileSink(string path, string directory)
            {
                _path = path;
                _directory = directory;
            }

            public string FilePath => _path;

            public void Dispose()
            {
                lock (_gate)
                {
                    _disposed = true;
                    Close();
                }
            }

            public void Write(LogEntry entry)
            {
                // Formatting and redaction happen outside the lock, and redaction covers the
                // exception text too.
                string text = Redact(Format(entry));
                lock (_gate)
                {
                    if (_disposed)
                        return;
                    try
                    {
                        EnsureOpen();
                        _stream.WriteLine(text);
                        _lines++;
                        // The byte count is the UTF-8 size plus the newline's character count,
                        // which equals its bytes for CR and LF. Example: a 100-byte line on
                        // Windows adds 102.
                        _size += Encoding.UTF8.GetByteCount(text) + Environment.NewLine.Length;
                        // AutoFlush is off, so up to nine lines can sit in the buffer until the
                        // next flush or Close.
                        if (_lines % 10 == 0)
                            _stream.Flush();
                        // Checked after the write, so a file can exceed the limit by one line.
                        if (_size >= MaxFileSizeBytes)
                            Rotate();
                    }
                    catch
                    {
                        // Any I/O error closes the stream, and the next write tries to reopen it,
                        // so a passing failure loses only the current line.
                        Close();
                    }
                }
            }

            private void EnsureOpen()
            {
                if (_stream != null)
                    return;
                // Recreates the directory if it has been removed since the last open.
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Opened in append mode with a 4096-byte buffer.
                _stream = new StreamWriter(_path, true, Encoding.UTF8, 4096);
                _stream.AutoFlush = false;
                // Counting from the existing length means a file left by an earlier run keeps its
                // size budget. Example: at a 10 MB limit, a 9.5 MB file rotates after about 0.5 MB
                // more.
                _size = new FileInfo(_path).Length;
            }

            private void Rotate()
            {
                // Closed before the move so the writer releases the file. Close also resets the
                // size, and the next write reopens a new, empty file at the same path.
                Close();
                try
                {
                    // The timestamp format sorts as text in time order, which PruneArchives relies
                    // on. A second rotation in the same millisecond makes the move fail; that
                    // failure is swallowed and the file stays in place.
                    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                    string archive = _path + "." + stamp + ".old";
                    if (File.Exists(_path))
                        File.Move(_path, archive);
                    PruneArchives();
                }
                catch
                {
                }
            }

            private void PruneArchives()
            {
                try
                {
                    string dir = Path.GetDirectoryName(_path);
                    // For VeldaLin.log this gives VeldaLin.log.*.old, matching the names Rotate
                    // produces.
                    string pattern = Path.GetFileNameWithoutExtension(_path) + ".log.*.old";
                    string[] archives = Directory.GetFiles(string.IsNullOrEmpty(dir) ? "." : dir, pattern);
                    // Oldest first. Example: with MaxArchives 10 and 12 archives, the loop deletes
                    // the first two.
                    Array.Sort(archives);
                    for (int i = 0; i < archives.Length - MaxArchives; i++)
                    {
                        try
                        {
                            // A file that cannot be deleted is left and tried again at the next
                            // rotation.
                            File.Delete(archives[i]);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            private void Close()
            {
                // Returns early when already closed, which makes repeated Dispose calls harmless.
                if (_stream == null)
                    return;
                try
                {
                    _stream.Flush();
                    _stream.Dispose();
                }
                catch
                {
                }
                // The counters reset even if flushing failed, so the next open starts clean.
                _stream = null;
                _size = 0L;
                _lines = 0;
            }

            private static string Format(LogEntry entry)
            {
                // Produces [yyyy-MM-dd HH:mm:ss.fff] [pid] [LEVEL] (Walker.cs:42 Move) [Hero]
                // text; the source and tag parts vanish when absent.
                string src = string.IsNullOrEmpty(entry.File)
                    ? string.Empty
                    : string.Format("({0}:{1} {2}) ", entry.File, entry.Line, entry.Member);
                string tag = TagFor(entry.Account);
                string tagText = tag == null ? string.Empty : "[" + tag + "] ";
                string text = FormattableString.Invariant(
                    $"[{entry.Time:yyyy-MM-dd HH:mm:ss.fff}] [{_pid}] [{entry.Level}] {src}{tagText}{entry.Text}");
                // Appends the exception type and message, the indented stack trace, and one level
                // of inner exception type and message.
                if (entry.Error != null)
                {
                    var ex = entry.Error;
                    text = text + Environment.NewLine + "    " + ex.GetType().Name + ": " + ex.Message;
                    if (!string.IsNullOrEmpty(ex.StackTrace))
                        text = text + Environment.NewLine + "    " + Indent(ex.StackTrace);
                    if (ex.InnerException != null)
                        text = text + Environment.NewLine + "    Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                }
                return text;
            }
        }

        /// <summary>Console output: colored human-readable lines or one JSON object per entry.</summary>
        private sealed class ConsoleSink
        {
            /// <summary>
            /// Keeps lines and color changes from different threads from interleaving.
            /// </summary>
            private readonly object _gate = new object();

            public void Write(LogEntry entry)
            {
                // The format is read per entry.
                if (ConsoleFormat == LogConsoleFormat.Json)
                {
                    WriteJson(entry);
                    return;
                }
                // Human console lines show time only, with file:line but no member.
                string src = string.IsNullOrEmpty(entry.File)
                    ? string.Empty
                    : FormattableString.Invariant($"{entry.File}:{entry.Line}");
                string tag = TagFor(entry.Account);
                string tagText = tag == null ? string.Empty : "[" + tag + "] ";
                string text = Redact(FormattableString.Invariant(
                    $"[{entry.Time:HH:mm:ss.fff}] [{_pid}] [{entry.Level}] ({src}) {tagText}{entry.Text}"));
                lock (_gate)
                {
                    // Color set and restore happen inside the lock, and the finally restores the
                    // previous color even if writing throws.
                    var color = ColorFor(entry.Level);
                    var previous = Console.ForegroundColor;
                    try
                    {
                        Console.ForegroundColor = color;
                        Console.WriteLine(text);
                        if (entry.Error != null)
                        {
                            // Exception lines are always red, followed by the stack trace with
                            // each line indented. Inner exceptions are not shown here.
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(Redact("    " + entry.Error.GetType().Name + ": " + entry.Error.Message));
                            if (!string.IsNullOrEmpty(entry.Error.StackTrace))
                                Console.WriteLine(Redact("    " + entry.Error.StackTrace.Replace(Environment.NewLine, Environment.NewLine + "    ")));
                        }
                    }
                    finally
                    {
                        Console.ForegroundColor = previous;
                    }
                }
            }

            private void WriteJson(LogEntry entry)
            {
                // The keys are fixed. Message and exception are redacted separately, and the
                // exception uses ToString, which includes the stack trace and inner exceptions.
                var fields = new Dictionary<string, object>
                {
                    ["time"] = entry.Time.ToString("o", CultureInfo.InvariantCulture),
                    ["level"] = entry.Level.ToString(),
                    ["message"] = Redact(entry.Text),
                };
                if (entry.Account != null)
                    fields["account"] = TagFor(entry.Account) ?? entry.Account;
                if (!string.IsNullOrEmpty(entry.File))
                    fields["source"] = entry.File + ":" + entry.Line.ToString();
                if (entry.Error != null)
                    fields["exception"] = Redact(entry.Error.ToString());
                // Serialization happens outside the lock; only the write is locked, giving one
                // JSON object per line.
                string json = JsonConvert.SerializeObject(fields);
                lock (_gate)
                {
                    Console.WriteLine(json);
                }
            }

            private static ConsoleColor ColorFor(LogLevel level)
            {
                // Levels outside the six known ones print gray.
                switch (level)
                {
                    case LogLevel.TRACE: return ConsoleColor.DarkGray;
                    case LogLevel.DEBUG: return ConsoleColor.Gray;
                    case LogLevel.INFO: return ConsoleColor.White;
                    case LogLevel.WARNING: return ConsoleColor.Yellow;
                    case LogLevel.ERROR: return ConsoleColor.Red;
                    case LogLevel.FATAL: return ConsoleColor.Magenta;
                    default: return ConsoleColor.Gray;
                }
            }
        }
    }
}
