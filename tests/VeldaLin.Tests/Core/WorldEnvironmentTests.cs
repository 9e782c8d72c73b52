using System;
using System.Threading;
using Xunit;

namespace VeldaLin.Tests.Core
{
    public class WorldEnvironmentTests
    {
        [Fact]
        public void GameTimeRunsFromTheWallClockUntilAServerClockArrives()
        {
            var world = new WorldEnvironment();
            double local = (DateTime.Now - DateTime.Today).TotalSeconds / 10 % 1440;
            Assert.False(world.HasServerClock);
            Assert.InRange(world.GameMinutes, local - 0.1, local + 0.1);

            world.SetClientTime(-30, 0);        // wraps to 1410; speed 0 falls back to 6
            Assert.Equal((true, 6d), (world.HasServerClock, world.Speed));
            Assert.InRange(world.GameMinutes, 1410, 1411);

            world.SetClientTime(1439, 600);     // ten game minutes a real second, past midnight
            Thread.Sleep(200);
            Assert.InRange(world.GameMinutes, 0.5, 60);     // past midnight, with room for a slow thread
        }

        [Fact]
        public void RedSkyOverridesTheSealSkyWhileItsWindowIsOpen()
        {
            var world = new WorldEnvironment();
            world.SetSealSky(WorldEnvironment.RedSky);      // only dusk or dawn are kept
            Assert.Equal(WorldEnvironment.NormalSky, world.EnvType);
            world.SetSealSky(WorldEnvironment.DuskSky);
            world.StartRedSky(60);
            Assert.Equal(WorldEnvironment.RedSky, world.EnvType);
            world.StartRedSky(0);                           // one second, replacing the end time
            Thread.Sleep(1100);
            Assert.Equal(WorldEnvironment.DuskSky, world.EnvType);
        }
    }
}
