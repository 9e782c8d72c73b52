/*
 * The program's own update as the program joins it: PackageSource reads the mirror (a repository
 * served on 127.0.0.1) and the trusted key from the settings file in the program folder, AppUpdate
 * finds and downloads the offer, and the start of the update copy (AppUpdateStartup.Apply, what the
 * program runs for --apply-update) installs it and relaunches the program.
 */
namespace VeldaLin.Tests.Updates
{
    using System;
    using System.Threading.Tasks;
    using VeldaLin.Infrastructure;
    using VeldaLin.Packages;
    using VeldaLin.Tests.Packages;
    using Xunit;

    public sealed class AppUpdateJobTests : IDisposable
    {
        readonly TestRepository _repo = new TestRepository();
        readonly string _local = UpdateManager.GetLocalVersion().ToString();
        string[] _relaunched;

        public AppUpdateJobTests()
        {
            PackageSource.Folder = _repo.App;
            TestRepository.Write(_repo.App, ("Data/package-sources.json",
                PackageJson.Write(new { Mirrors = new[] { _repo.Mirror.ToString() }, TrustedKeys = new[] { TestRepository.Key.PublicPart() } })));
        }

        public void Dispose()
        {
            PackageSource.Folder = AppDomain.CurrentDomain.BaseDirectory;
            _repo.Dispose();
        }

        static (string, string)[] App(string version) => new[] { ("VeldaLin.exe", "exe " + version), ("VeldaLin.dll", "dll " + version) };

        void StartUpdateCopy(params string[] args) => AppUpdateStartup.Apply(UpdateArguments.Parse(args), a => _relaunched = a);

        [Fact]
        public async Task AnOfferIsDownloadedThenAppliedAndRolledBackByTheUpdateCopy()
        {
            var version = UpdateManager.GetLocalVersion();
            var newer = new Version(version.Major, version.Minor + 1, 0).ToString();
            _repo.Publish(AppUpdate.PackageId, "app", _local, App(_local));
            _repo.Publish(AppUpdate.PackageId, "app", newer, App(newer));
            TestRepository.Write(_repo.App, App(_local));
            using (var downloader = PackageSource.CreateDownloader())
            {
                var update = PackageSource.CreateAppUpdate(downloader);
                var offer = await update.CheckAsync(_local, PackageSource.Environment);
                Assert.Equal(newer, offer.Version);
                await update.DownloadAsync(offer);
            }

            // The program that asked for it has ended (no process has this id).
            StartUpdateCopy("/NoUi", UpdateArguments.ApplySwitch, "--wait", int.MaxValue.ToString());
            Assert.Equal(new[] { "/NoUi", "--updated-from", _local }, _relaunched);
            Assert.Equal("exe " + newer, _repo.Read("VeldaLin.exe"));
            Assert.Null(AppUpdateStartup.ReadError());

            PackageSource.CreateAppUpdate(null).RequestRollback();
            StartUpdateCopy(UpdateArguments.ApplySwitch);
            Assert.Equal(new[] { "--updated-from", _local }, _relaunched);
            Assert.Equal("dll " + _local, _repo.Read("VeldaLin.dll"));
        }

        [Fact]
        public void AFailedApplyRelaunchesWithTheFailureAndKeepsItsReason()
        {
            StartUpdateCopy(UpdateArguments.ApplySwitch);
            Assert.Equal(new[] { "--update-failed" }, _relaunched);
            Assert.Equal("No update is pending.", AppUpdateStartup.ReadError());
            Assert.True(UpdateArguments.Parse(_relaunched).Failed);

            AppUpdateStartup.ClearError();
            Assert.Null(AppUpdateStartup.ReadError());
        }
    }
}
