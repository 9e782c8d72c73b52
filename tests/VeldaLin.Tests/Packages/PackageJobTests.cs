/*
 * The jobs of the package library, each through its public classes against a repository that
 * PackageRepository publishes and a loopback server serves.
 */
namespace VeldaLin.Tests.Packages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using VeldaLin.Packages;
    using Xunit;

    public class PackageJobTests
    {
        /// <summary>
        /// The first tile is 5000 repeated characters and the second only a few bytes, so a publish
        /// stores the first gzip-packed and the second unpacked.
        /// </summary>
        static readonly (string, string)[] Maps1 = { ("Maps/20_18.jpg", new string('m', 5000)), ("Maps/20_19.jpg", "tile 19") };
        static readonly (string, string)[] Geodata1 = { ("Geodata/20_18.l2j", "geo") };

        [Fact]
        public async Task CatalogIsTrustedOnlyWhenSignedByATrustedKeyAndUnchanged()
        {
            var key = TestRepository.Key;
            var signed = SignedCatalog.Sign(new Catalog { Sequence = 3 }, key);
            // Verify with the matching public key returns the catalog that was signed.
            Assert.Equal(3, SignedCatalog.Verify(signed, key.PublicPart()).Sequence);

            // This key has the same key id but different key material, so a check that went by id
            // alone would accept it.
            var stranger = SigningKey.Generate(key.KeyId);
            var envelope = PackageJson.Read<SignedCatalog>(signed);
            // Changes the sequence 3 to 4 inside the signed bytes but keeps the old signature,
            // which Verify must reject.
            envelope.Catalog = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(envelope.Catalog).Replace("3", "4"));
            Assert.Throws<InvalidDataException>(() => SignedCatalog.Verify(PackageJson.WriteBytes(envelope), key.PublicPart()));

            // Over the network: a repository signed by another key, and a catalog older than one seen.
            using (var foreign = new TestRepository(stranger))
            {
                foreign.Publish("maps-h5", "maps", "1.0.0", Maps1);
                // Fetching a catalog signed by a key that is not in the trusted list fails with
                // IOException.
                await Assert.ThrowsAsync<IOException>(() => foreign.Downloader().FetchCatalogAsync(new[] { key.PublicPart() }));
            }
            using (var repo = new TestRepository())
            {
                repo.Publish("maps-h5", "maps", "1.0.0", Maps1);
                // The first publish gives sequence 1; passing 2 as the last sequence seen makes
                // the fetch refuse that catalog as older.
                Assert.Equal(1, (await repo.Downloader().FetchCatalogAsync(new[] { key.PublicPart() })).Sequence);
                await Assert.ThrowsAsync<IOException>(() => repo.Downloader().FetchCatalogAsync(new[] { key.PublicPart() }, 2));
            }
        }

        [Fact]
        public void RepositoryPublishesBlocksRemovesAndVerifies()
        {
            using (var repo = new TestRepository())
            {
                // Version "1" is stored as "1.0.0", as the next publish's PreviousVersion shows.
                var first = repo.Publish("maps-h5", "maps", "1", Maps1);
                Assert.Equal(new[] { "Maps/20_18.jpg", "Maps/20_19.jpg" }, first.Added);
                Assert.Equal("gzip", first.Manifest.Files[0].Packed);
                Assert.Null(first.Manifest.Files[1].Packed);
                // The same file set is refused even under a new version, and the same package id
                // cannot change its type to geodata.
                Assert.Throws<InvalidDataException>(() => repo.Publish("maps-h5", "maps", "1.1.0", Maps1));
                Assert.Throws<InvalidDataException>(() => repo.Publish("maps-h5", "geodata", "1.1.0", Geodata1));

                // Compared with 1.0.0, 20_18 has new content, 21_18 is new and 20_19 is no longer
                // there.
                var second = repo.Publish("maps-h5", "maps", "1.1.0", new[] { ("Maps/20_18.jpg", "new"), ("Maps/21_18.jpg", "added") });
                Assert.Equal("1.0.0", second.PreviousVersion);
                Assert.Equal(new[] { "Maps/21_18.jpg" }, second.Added);
                Assert.Equal(new[] { "Maps/20_18.jpg" }, second.Changed);
                Assert.Single(second.Removed);
                Assert.Throws<InvalidDataException>(() => repo.Publish("maps-h5", "maps", "1.0.5", Geodata1));

                // ">=1.1.0" covers 1.1.0, so FindBlock returns this block with its reason.
                repo.Repository.Block("maps-h5", ">=1.1.0", "broken");
                Assert.Equal("broken", repo.Repository.LoadCatalog().FindBlock("maps-h5", "1.1.0").Reason);
                Assert.Throws<InvalidDataException>(() => repo.Repository.Block("nothing", "*", "no such package"));
                // Removing 1.1.0 without allowLatest is refused; 1.0.0 is removed with allowLatest
                // and returned, which leaves only 1.1.0 in the catalog.
                Assert.Throws<InvalidDataException>(() => repo.Repository.Remove("maps-h5", "1.1.0"));
                Assert.Equal("1.0.0", repo.Repository.Remove("maps-h5", "1.0.0", allowLatest: true).Version);
                Assert.Equal(new[] { "1.1.0" }, repo.Repository.LoadCatalog().Packages.Select(p => p.Version));

                Assert.Empty(repo.Repository.Verify());
                // Overwrites the stored blob of the changed tile, so its content no longer matches
                // the hash in the manifest.
                var blob = Path.Combine(repo.Folder, second.Manifest.Files[0].BlobPath);
                File.WriteAllText(blob, "nex");
                Assert.Contains(repo.Repository.Verify(), p => p.EndsWith("wrong hash"));
            }
        }

        /// <summary>
        /// Builds an app file set in which the exe text changes with each version, the dll stays
        /// the same and the data file is named after the version, so an update has to replace, keep
        /// and swap files.
        /// </summary>
        static (string, string)[] App(string version) => new[] { ("VeldaLin.exe", "exe " + version), ("VeldaLin.dll", "dll"), ("Data/" + version + ".db", version) };

        [Fact]
        public async Task AppUpdateOffersTheNewestUnblockedVersion()
        {
            using (var repo = new TestRepository())
            {
                foreach (var version in new[] { "1.0.0", "1.1.0", "1.2.0" })
                    repo.Publish(AppUpdate.PackageId, "app", version, App(version));
                var update = repo.Update();
                // From 1.0.0 the newest published version, 1.2.0, is offered; at 1.2.0 there is
                // nothing to offer.
                Assert.Equal("1.2.0", (await update.CheckAsync("1.0.0", TestRepository.Environment)).Version);
                Assert.Null(await update.CheckAsync("1.2.0", TestRepository.Environment));

                repo.Repository.Block(AppUpdate.PackageId, "=1.2.0", "broken");
                var offer = await update.CheckAsync("1.0.0", TestRepository.Environment);
                Assert.Equal("1.1.0", offer.Version);
                // Nothing is installed under repo.App in this test, so all three files of 1.1.0
                // have to be downloaded.
                Assert.Equal(3, offer.Plan.Download.Count);
            }
        }

        [Fact]
        public async Task AppUpdateIsStagedAppliedAndRolledBack()
        {
            using (var repo = new TestRepository())
            {
                repo.Publish(AppUpdate.PackageId, "app", "1.0.0", App("1.0.0"));
                repo.Publish(AppUpdate.PackageId, "app", "1.1.0", App("1.1.0"));
                TestRepository.Write(repo.App, App("1.0.0"));
                var update = repo.Update();

                var offer = await update.CheckAsync("1.0.0", TestRepository.Environment);
                Assert.Equal(2, offer.Plan.Download.Count);   // the unchanged dll is adopted, not fetched
                // Downloading only stages the update as pending; the installed exe stays at 1.0.0
                // until ApplyPending runs.
                await update.DownloadAsync(offer);
                Assert.Equal(PendingKind.Update, update.ReadPending().Kind);
                Assert.Equal("exe 1.0.0", repo.Read("VeldaLin.exe"));
                update.DiscardPending();
                Assert.Null(update.ReadPending());

                await update.DownloadAsync(offer);
                // Applying puts the 1.1.0 files in place, deletes the data file that 1.1.0 no
                // longer has, clears the pending state and records 1.0.0 as the version to roll
                // back to.
                var applied = update.ApplyPending();
                Assert.True(applied.Success, applied.Error);
                Assert.Equal("exe 1.1.0", repo.Read("VeldaLin.exe"));
                Assert.Null(repo.Read("Data/1.0.0.db"));
                Assert.Null(update.ReadPending());
                Assert.Equal("1.0.0", update.PreviousVersion());

                // A rollback is also recorded as pending and takes effect only on ApplyPending,
                // which restores the 1.0.0 files, data file included.
                update.RequestRollback();
                Assert.Equal(PendingKind.Rollback, update.ReadPending().Kind);
                Assert.True(update.ApplyPending().Success);
                Assert.Equal("exe 1.0.0", repo.Read("VeldaLin.exe"));
                Assert.Equal("1.0.0", repo.Read("Data/1.0.0.db"));
                Assert.Null(repo.Read("Data/1.1.0.db"));
            }
        }

        [Fact]
        public async Task AdoptedPackagesLeaveTheAppsFilesToTheAppAndItStillUpdates()
        {
            using (var repo = new TestRepository())
            {
                // These two files are part of every app version and are also published as packages
                // of their own.
                var shared = new[] { ("Packages/renderer-godot/1.0.0/viewer.pck", "pck"), ("Plugins/alpha/main.js", "js") };
                foreach (var version in new[] { "1.0.0", "1.1.0" })
                    repo.Publish(AppUpdate.PackageId, "app", version, App(version).Concat(shared).ToArray());
                TestRepository.Write(repo.App, App("1.0.0").Concat(shared).ToArray());
                var update = repo.Update();
                await update.CheckAsync("1.0.0", TestRepository.Environment);

                var installer = new PackageInstaller(repo.App);
                // Registers the renderer package as installed, so the installer state also lists a
                // file that the app ships.
                installer.Register(installer.Examine(new[] { repo.Publish("renderer-godot", "renderer3d", "1.0.0", new[] { shared[0] }).Manifest }).Package);
                repo.Publish("alpha", "plugin", "1.0.0", new[] { shared[1] });
                var setup = repo.Setup();
                // Planning the alpha plugin, whose only file the app already ships, is refused
                // with InvalidDataException.
                await Assert.ThrowsAsync<InvalidDataException>(async () => await setup.PlanAsync((await setup.FindPluginsAsync(TestRepository.Environment))[0]));

                // The app update is still offered and still applies with those shared files
                // present.
                var offer = await update.CheckAsync("1.0.0", TestRepository.Environment);
                Assert.Equal("1.1.0", offer.Version);
                await update.DownloadAsync(offer);
                Assert.True(update.ApplyPending().Success);
            }
        }

        // Also the README's example: publish content, serve it, check and install it with ContentSetup.
        [Fact]
        public async Task ContentIsFoundInstalledAndReported()
        {
            using (var repo = new TestRepository())
            {
                repo.Publish(RequiredContent.Maps, PackageTypes.Maps, "1.0.0", Maps1);
                repo.Publish(RequiredContent.Geodata, PackageTypes.Geodata, "1.0.0", Geodata1);
                // Nothing is installed yet, so both required content ids are reported missing, in
                // this order.
                Assert.Equal(new[] { RequiredContent.Maps, RequiredContent.Geodata }, RequiredContent.Missing(repo.App));

                var setup = repo.Setup();
                var states = await setup.CheckContentAsync(TestRepository.Environment);
                Assert.All(states, s => Assert.Equal(ContentStatus.NotInstalled, s.Status));

                var progress = new LastProgress();
                // Finds a catalog entry for each missing id and installs them one after another,
                // reporting into the same progress object.
                foreach (var entry in await setup.FindAsync(RequiredContent.Missing(repo.App), TestRepository.Environment))
                    await setup.InstallAsync(entry, progress);
                // The last report is complete, with every byte received.
                Assert.Equal(progress.Last.Total, progress.Last.Received);
                Assert.Equal(1, progress.Last.FilesDone);
                Assert.Empty(RequiredContent.Missing(repo.App));
                // The installed tile matches the published 5000 characters.
                Assert.Equal(new string('m', 5000), repo.Read("Maps/20_18.jpg"));
                Assert.Equal("1.0.0", setup.InstalledVersion(RequiredContent.Maps));

                repo.Publish(RequiredContent.Maps, PackageTypes.Maps, "1.1.0", new[] { ("Maps/20_18.jpg", "new") });
                states = await setup.CheckContentAsync(TestRepository.Environment);
                // Only maps has a newer version, and both still report 1.0.0 as installed because
                // checking does not install anything.
                Assert.Equal(new[] { ContentStatus.UpdateAvailable, ContentStatus.UpToDate }, states.Select(s => s.Status));
                Assert.All(states, s => Assert.Equal("1.0.0", s.InstalledVersion));
            }
        }

        [Fact]
        public async Task PluginsAreOfferedPlannedInstalledAndRemoved()
        {
            using (var repo = new TestRepository())
            {
                // The "veldalin" range is checked against the test environment: ">=1.0.0" passes,
                // while ">=9.0.0" makes the second plugin incompatible.
                repo.Publish("hello", "plugin", "1.0.0", new[] { ("Plugins/hello/main.js", "ours"), ("Plugins/hello/plugin.json", "{}") },
                    new Dictionary<string, string> { ["veldalin"] = ">=1.0.0" });
                repo.Publish("later", "plugin", "1.0.0", new[] { ("Plugins/later/main.js", "x") },
                    new Dictionary<string, string> { ["veldalin"] = ">=9.0.0" });
                // Local files: a main.js that differs from the package's, and a config.json that
                // the package does not have.
                TestRepository.Write(repo.App, ("Plugins/hello/main.js", "mine"), ("Plugins/hello/config.json", "settings"));
                var setup = repo.Setup();

                var offers = await setup.FindPluginsAsync(TestRepository.Environment);
                Assert.Equal(new[] { true, false }, offers.Select(o => o.Compatible));
                // An incompatible offer cannot be planned.
                await Assert.ThrowsAsync<InvalidOperationException>(() => setup.PlanAsync(offers[1]));

                var plan = await setup.PlanAsync(offers[0]);
                // Only main.js conflicts; config.json is not part of the package.
                Assert.Equal(new[] { "Plugins/hello/main.js" }, plan.Conflicts);
                // Cancel installs nothing, not even the file that has no conflict.
                await setup.InstallAsync(plan, ConflictChoice.Cancel);
                Assert.Null(repo.Read("Plugins/hello/plugin.json"));
                // Keep installs the files from the package that don't conflict but leaves the
                // local main.js as it is.
                await setup.InstallAsync(plan, ConflictChoice.Keep);
                Assert.Equal("mine", repo.Read("Plugins/hello/main.js"));
                Assert.Equal("{}", repo.Read("Plugins/hello/plugin.json"));
                // A fresh plan installed with Overwrite replaces main.js with the package's
                // version.
                await setup.InstallAsync(await setup.PlanAsync(offers[0]), ConflictChoice.Overwrite);
                Assert.Equal("ours", repo.Read("Plugins/hello/main.js"));

                // Removal returns a backup path under Packages/backup/hello/ and deletes the
                // package's files, keeps config.json, which is not one of them, and removes hello
                // from the installer state.
                var backup = new PackageInstaller(repo.App).RemovePlugin("hello", "Plugins/hello");
                Assert.StartsWith("Packages/backup/hello/", backup);
                Assert.Null(repo.Read("Plugins/hello/main.js"));
                Assert.Equal("settings", repo.Read("Plugins/hello/config.json"));
                Assert.Null(new PackageInstaller(repo.App).LoadState().Find("hello"));
            }
        }

        [Fact]
        public async Task InterruptedInstallIsRolledBackByRecover()
        {
            using (var repo = new TestRepository())
            {
                repo.Publish(RequiredContent.Maps, PackageTypes.Maps, "1.0.0", Maps1);
                var setup = repo.Setup();
                await setup.InstallAsync((await setup.FindAsync(new[] { RequiredContent.Maps }, TestRepository.Environment))[0]);
                repo.Publish(RequiredContent.Maps, PackageTypes.Maps, "1.1.0", new[] { ("Maps/20_18.jpg", "new 18"), ("Maps/20_19.jpg", "new 19") });

                var downloader = repo.Downloader();
                var installer = new PackageInstaller(repo.App);
                // NewestCompatible picks 1.1.0, the upgrade over the installed 1.0.0.
                var entry = (await downloader.FetchCatalogAsync(new[] { TestRepository.Key.PublicPart() })).NewestCompatible(RequiredContent.Maps, TestRepository.Environment);
                var plan = installer.Plan(await downloader.FetchManifestAsync(entry));
                // The files are downloaded into this manifest's staging folder before Apply.
                await downloader.DownloadAsync(plan.Download, installer.StagingFolder(plan.Manifest));
                // The hook throws after the first operation, so Apply stops part of the way
                // through, with 20_18 already replaced.
                installer.AfterOperation = done => { if (done == 1) throw new PackageInstaller.SimulatedCrash(); };
                Assert.Throws<PackageInstaller.SimulatedCrash>(() => installer.Apply(plan, ConflictChoice.Overwrite));
                Assert.Equal("new 18", repo.Read("Maps/20_18.jpg"));

                // A new installer rolls the interrupted install back, restoring the 1.0.0 files
                // and the recorded version.
                new PackageInstaller(repo.App).Recover();
                Assert.Equal(new string('m', 5000), repo.Read("Maps/20_18.jpg"));
                Assert.Equal("tile 19", repo.Read("Maps/20_19.jpg"));
                Assert.Equal("1.0.0", setup.InstalledVersion(RequiredContent.Maps));
            }
        }
    }
}
