/*
 * Drives the process-wide Logger end to end: level filtering, per-character files, secret masking,
 * size rollover, a per-account flood guard and the JSON console format. Entries reach files and
 * subscribers through a writer, so each test calls Settle before it reads a file or counts
 * records. Every test tags its lines with a fresh GUID, so lines that other tests write to the
 * shared file never match. Settings a test changes apply to the whole process, so they are set
 * back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VeldaLin.Core.Logging;
using VeldaLin.Platform;
using VeldaLin.Tests.Accounts;
using Xunit;

namespace VeldaLin.Tests.Core
{
    // Logger is process-wide, so every test that logs or changes its settings runs in this collection.
    [CollectionDefinition("Logger", DisableParallelization = true)]
    public class LoggerCollection { }

    [Collection("Logger")]
    public class LoggerTests
    {
        /// <summary>
        /// The shared file and the character files are read from the platform's logs directory.
        /// </summary>
        private static readonly string Dir = HostPlatform.Current.LogsDirectory;

        // Logs ten FATAL lines and waits until the writer has handled them: the shared file flushes
        // every tenth line, so by then every earlier line is on disk.
        private static void Settle()
        {
            // The GUID lets the subscriber count only these ten records and ignore anything else
            // being logged.
            string id = Guid.NewGuid().ToString("N");
            int seen = 0;
            using var done = new ManualResetEventSlim();
            using (Logger.Subscribe(r => { if (r.Message.Contains(id) && Interlocked.Increment(ref seen) == 10) done.Set(); }))
            {
                for (int i = 0; i < 10; i++)
                    Logger.Fatal(id);
                // The ten-second bound makes a stalled writer fail the test instead of hanging it.
                Assert.True(done.Wait(10000));
            }
        }

        private static string Read(string name)
        {
            // ReadWrite and Delete sharing lets the file be opened while another handle is still
            // writing to it.
            using var stream = new FileStream(Path.Combine(Dir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void EntriesAtOrAboveTheMinimumReachTheSharedFileAndTheirCharacterFile()
        {
            string id = Guid.NewGuid().ToString("N"), key = "acct-" + id;
            // With INFO as the minimum, the Debug line must be missing from both files.
            Logger.MinimumLevel = LogLevel.INFO;
            using (Logger.BeginAccountScope(key))
            {
                // Binding the account key to a character name sends the scope's entries to a file
                // named after it; the '/' shows up as '_' in the name read below.
                Logger.SetCharacter(key, "Hero/" + id);
                Logger.Debug(id + " debug");
                Logger.Info(id + " info");
                // Through the adapter, the exception's message is added after a colon, giving
                // "warn: boom".
                LoggerAdapter.Instance.Log(LogLevel.WARNING, id + " warn", new InvalidOperationException("boom"));
            }
            // Logged after the scope ends, so it reaches the shared file only.
            Logger.Error(id + " global");
            Settle();
            Logger.ClearCharacter(key);

            string shared = Read("VeldaLin.log"), own = Read("Hero_" + id + ".log");
            Assert.Contains(id + " info", shared);
            Assert.Contains(id + " warn: boom", shared);
            Assert.Contains(id + " global", shared);
            Assert.DoesNotContain(id + " debug", shared);
            Assert.Contains(id + " warn: boom", own);
            Assert.DoesNotContain(id + " global", own);
            Assert.DoesNotContain(id + " debug", own);
            File.Delete(Path.Combine(Dir, "Hero_" + id + ".log"));
        }

        [Fact]
        public void ARegisteredSecretNeverReachesTheFile()
        {
            string id = Guid.NewGuid().ToString("N"), secret = "pw-" + id;
            // Registered without a scope, the secret is masked in every entry.
            LogRedactor.AddSecret(secret);
            Logger.Warning(id + " login with " + secret);
            Settle();

            string shared = Read("VeldaLin.log");
            Assert.Contains(id + " login with ***", shared);
            Assert.DoesNotContain(secret, shared);
        }

        [Fact]
        public async Task AnAccountsPasswordIsMaskedInItsLogScopeOnceItIsLoaded()
        {
            string id = Guid.NewGuid().ToString("N"), secret = "pw-" + id;
            // TestHost's Network hook sets the password while the account loads; the account's
            // UniqueId then names the scope the password is masked in.
            var service = new AccountService(new AccountRegistry(), new TestHost { Network = o => o.Password = secret }, new EventBus());
            AccountRuntime account = await service.LoadAsync(null);
            using (Logger.BeginAccountScope(account.UniqueId))
                Logger.Warning(id + " login with " + secret);
            Settle();

            Assert.Contains(id + " login with ***", Read("VeldaLin.log"));
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public void RolloverKeepsMaxArchivesFiles()
        {
            string id = Guid.NewGuid().ToString("N"), key = "roll-" + id, name = "Roll_" + id;
            string line = new string('x', 100 * 1024);
            var console = Console.Out;
            // Keeps these 45 large lines off the real console.
            Console.SetOut(TextWriter.Null);
            Logger.MaxFileSizeBytes = 0;    // raised to the 1 MiB minimum
            Logger.MaxArchives = 2;
            try
            {
                using (Logger.BeginAccountScope(key))
                {
                    Logger.SetCharacter(key, name);
                    for (int i = 0; i < 45; i++)    // 4.5 MB: four rollovers
                        Logger.Info(line);
                }
                Settle();
                Logger.ClearCharacter(key);
                // Four rollovers made four archives, and MaxArchives = 2 leaves two of them.
                Assert.Equal(2, Directory.GetFiles(Dir, name + ".log.*.old").Length);
            }
            finally
            {
                // Sets the size and archive limits back to 10 MiB and 10 for the tests that
                // follow.
                Logger.MaxFileSizeBytes = 10 * 1024 * 1024;
                Logger.MaxArchives = 10;
                Console.SetOut(console);
                foreach (var file in Directory.GetFiles(Dir, name + ".log*"))
                    File.Delete(file);
            }
        }

        [Fact]
        public void TheFloodGuardSuppressesAnAccountBeyondItsBurstAndCountsTheDrops()
        {
            string key = "flood-" + Guid.NewGuid().ToString("N");
            var lines = new List<string>();
            // Keeps only this account's records; the lock guards the list in case records arrive
            // on another thread.
            using (Logger.Subscribe(r => { if (r.Account == key) lock (lines) lines.Add(r.Message); }))
            {
                Logger.AccountEntriesPerSecond = 1;     // a burst of ten, then one a second
                try
                {
                    using (Logger.BeginAccountScope(key))
                    {
                        for (int i = 0; i < 13; i++)
                            Logger.Info("line " + i);
                        // Waiting past one second allows one more entry, so "after" gets through.
                        Thread.Sleep(1100);
                        Logger.Info("after");
                    }
                }
                finally
                {
                    Logger.AccountEntriesPerSecond = 0;
                }
                Settle();
            }
            // Ten burst lines, one summary of the three dropped lines, then "after": 12 records.
            Assert.Equal(12, lines.Count);
            Assert.Contains("3 log lines suppressed", lines[10]);
            Assert.EndsWith("after", lines[11]);
        }

        [Fact]
        public void JsonConsoleFormatWritesOneObjectPerEntry()
        {
            string id = Guid.NewGuid().ToString("N");
            var console = Console.Out;
            var capture = new StringWriter();
            Console.SetOut(capture);
            // Console output goes to a StringWriter so each line can be parsed.
            Logger.ConsoleFormat = LogConsoleFormat.Json;
            try
            {
                using (Logger.BeginAccountScope("json-" + id))
                    Logger.Warning(id);
                Settle();
            }
            finally
            {
                Logger.ConsoleFormat = LogConsoleFormat.Human;
                Console.SetOut(console);
            }
            // Single requires the entry to sit on one line, so each entry is one JSON object on
            // one line.
            var entry = JObject.Parse(capture.ToString().Split('\n').Single(l => l.Contains(id)));
            Assert.Equal(("WARNING", id, "json-" + id), ((string)entry["level"], (string)entry["message"], (string)entry["account"]));
            // The source starts with the calling file's name and a colon, so it points at this
            // test and not at the logger.
            Assert.StartsWith("LoggerTests.cs:", (string)entry["source"]);
        }
    }
}
