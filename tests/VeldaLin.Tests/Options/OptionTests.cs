/*
 * Exercises the account options model and the script host. An options file is loaded, changed,
 * saved and then loaded again into a fresh TestConfig. A file with one bad value is repaired,
 * while one that is not XML or has the wrong root is refused. Scripts in a ScriptsCollection have
 * their handlers called by notify only between Start and Stop, and an endless or failing script
 * ends without affecting the caller.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.JavaScript;
using VeldaLin.Queues;
using Xunit;

namespace VeldaLin.Tests.Options
{
    // A repaired config and a faulty script are logged, so these run with the Logger tests.
    [Collection("Logger")]
    public class OptionTests
    {
        [Fact]
        public void AnAccountConfigLoadsIsChangedSavedAndLoadsAgainWithTheChanges()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            File.WriteAllText(path, "<Option><LoginName>alice</LoginName><Password>pw</Password><Group>farm</Group></Option>");
            var account = new AccountRuntime { options = new TestConfig() };
            var options = account.options;
            Assert.True(options.Load(path));
            // The account reads its login name, password and credentials flag from the options
            // just loaded; the Password element comes back as DecryptedPassword.
            Assert.Equal(("alice", "pw", "farm", true), (account.LoginName, account.DecryptedPassword, options.Group, account.HasLoginCredentials));

            // Each change below touches a different kind of saved value (a number, typed list
            // items, a script variable holding a point, a selected item, a name list and a polygon
            // zone), so the reload can check each one.
            options.AutoReconDelay = 45;
            options.AutoSkillsList.AddSafe(new AutoSkill { SkillType = AutoSkillTypes.PartyBuff, Skill = new L2Skill { Id = 1204, IsBuff = true } });
            options.AutoItemsList.AddSafe(new PartyItemHeal());
            options.CombatSkillsList.AddSafe(new CombatSkillAdv());
            options.JsVariablesList.Add(new JsVariable { Name = "home", Type = JsVariableTypes.Location, Value = new Point3D(1, -2, 3) });
            options.CbAutoSummonSelectedItem = new L2Item { Id = 7, Name = "pet" };
            options.resurrectListItem.NameList.AddName("bob");
            options.CustomCombatZone = new WorldCombatZone { OuterZone = { Points = { new Point2D(0, 0), new Point2D(10, 0), new Point2D(5, 8.5) } } };
            options.CombatZoneType = CombatZoneTypes.Custom;
            Assert.True(options.Save(path));

            var again = new TestConfig();
            var skills = again.AutoSkillsList;
            Assert.True(again.Load(path));
            // Name is not set anywhere in the test; it comes back as the file name without its
            // extension.
            Assert.Equal((45, "alice", "farm", Path.GetFileNameWithoutExtension(path)), (again.AutoReconDelay, again.LoginName, again.Group, again.Name));
            Assert.Same(skills, again.AutoSkillsList);       // the lists the views are built over are refilled in place
            AutoSkill skill = again.AutoSkillsList.Single();
            Assert.Equal((AutoSkillTypes.PartyBuff, 1204, true), (skill.SkillType, skill.Skill.Id, skill.Skill.IsBuff));
            Assert.IsType<PartyItemHeal>(again.AutoItemsList.Single());
            // A CombatSkillAdv reloads as that subclass with isAdvanced set.
            Assert.True(Assert.IsType<CombatSkillAdv>(again.CombatSkillsList.Single()).isAdvanced);
            var home = Assert.IsType<Point3D>(again.JsVariablesList.Single().Value);
            Assert.Equal((1, -2, 3), (home.X, home.Y, home.Z));
            Assert.Equal(7, Assert.IsType<L2Item>(again.CbAutoSummonSelectedItem).Id);
            Assert.Equal("bob", again.resurrectListItem.NameList.Single().Name);
            Assert.Equal(CombatZoneTypes.Custom, again.CombatZoneType);
            Assert.Equal(8.5, again.CustomCombatZone.OuterZone.Points[2].Y);
            File.Delete(path);
        }

        // A value that does not read is dropped and the rest kept; a file that is not XML, or not an
        // account config, is refused with the reason and leaves the options as they were.
        [Fact]
        public void ADamagedConfigIsRepairedAndABrokenOneGivesTheReason()
        {
            string path = Path.GetTempFileName();
            var options = new TestConfig();
            File.WriteAllText(path, "<Option><LoginName>alice</LoginName><AutoReconDelay>soon</AutoReconDelay><Group>farm</Group></Option>");
            Assert.True(options.Load(path));
            // "soon" is not a number, so that value is dropped and AutoReconDelay keeps 30 while
            // the other values load; a repaired load leaves LastLoadError null.
            Assert.Equal(("alice", 30, "farm", null), (options.LoginName, options.AutoReconDelay, options.Group, options.LastLoadError));

            // The first input is cut off in the middle of an element; the second is well-formed
            // XML but has a different root element.
            foreach (string broken in new[] { "<Option><LoginName>bob", "<GlobalConfig><LoginName>bob</LoginName></GlobalConfig>" })
            {
                File.WriteAllText(path, broken);
                Assert.False(options.Load(path));
                Assert.NotNull(options.LastLoadError);
                // A refused load leaves the values from the earlier successful load in place.
                Assert.Equal("alice", options.LoginName);
            }
            File.Delete(path);
        }

        [Fact]
        public void AStartedScriptHasItsOnEnterCalledByNotifyUntilItStops()
        {
            var account = new AccountRuntime { options = new TestConfig() };
            // The value is given as the text "5", and the Integer type turns it into a number
            // inside the script, so level + 1 gives 6 and not "51".
            account.options.JsVariablesList.Add(new JsVariable { Name = "level", Type = JsVariableTypes.Integer, Value = "5" });
            var scripts = new ScriptsCollection<Script>(account);
            // The script writes through context, which here is the account passed to the
            // collection, so the result shows up in account.TenantId.
            var script = new Script { Name = "enter", Source = "function OnEnter(id) { context.TenantId = 'in ' + id + ' at ' + (level + 1); }" };
            scripts.AddSafe(script);

            scripts.notify("OnEnter", new object[] { 42 });
            Assert.Null(account.TenantId);                    // not started yet
            script.Start();
            scripts.notify("OnLogout");                       // a function the script lacks is skipped
            scripts.notify("OnEnter", new object[] { 42 });
            Assert.Equal("in 42 at 6", account.TenantId);

            script.Stop();
            // After Stop, notify changes nothing, so TenantId keeps the text set by the call with
            // 42.
            scripts.notify("OnEnter", new object[] { 7 });
            Assert.Equal("in 42 at 6", account.TenantId);
        }

        [Fact]
        public async Task StopEndsAScriptStillRunningAndAFaultEndsOnlyItsOwnRun()
        {
            var looping = new Script { Source = "while (true) {}" };
            Task run = looping.StartAsync();
            await Task.Delay(100);
            looping.Stop();
            // Waits at most 5 s; the run task has to finish first, which shows that Stop ended the
            // endless loop.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));

            var account = new AccountRuntime { options = new TestConfig() };
            var faulty = new Script { context = account, Source = "function OnEnter() { throw new Error('no'); } context.TenantId = 'ran';" };
            faulty.Start();
            // The error thrown in OnEnter does not reach the caller, and the line at the top level
            // of the script has already run.
            faulty.notify("OnEnter", null);
            Assert.Equal("ran", account.TenantId);
            // A script that does not parse fails on Start without throwing into the test.
            new Script { Source = "function (" }.Start();
        }
    }
}
