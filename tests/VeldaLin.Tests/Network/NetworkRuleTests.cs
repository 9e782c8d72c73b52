/*
 * Checks three network rules through their public calls. The first is how Connect frames an
 * outgoing packet: a two-byte length header, plus padding of the body while the account is in its
 * login stage. The second is that LoginCrypt and GameCrypt each decrypt what they encrypt. The
 * third is how ReconnectBackoffController grows the reconnect delay and applies its rate limit.
 */
using System;
using System.Linq;
using System.Threading;
using VeldaLin.Crypt;
using VeldaLin.Network;
using VeldaLin.Tests.Accounts;
using Xunit;

namespace VeldaLin.Tests.Network
{
    [Collection("Logger")]
    public class NetworkRuleTests
    {
        [Fact]
        public void FramesCountTheirHeaderAndLoginStageBodiesArePaddedToWholeBlocks()
        {
            var account = new AccountRuntime { options = new TestOptions() };
            var connect = new Connect(account);
            // Sends a zero-filled body of the given length through Connect and takes the resulting
            // frame from the account's send queue, waiting at most 300 ms.
            Packet Queued(int length)
            {
                connect.SendPkt(Packet.Create(new byte[length], false));
                return account.sendQueue.Take(new CancellationTokenSource(300).Token);
            }

            // Each pair is a body length and the padded body length expected in the login stage;
            // for example, 20 bytes become 32, so the whole frame is 34.
            foreach (var (length, padded) in new[] { (1, 16), (8, 24), (20, 32) })
            {
                var frame = Queued(length);
                // The header is little-endian and counts its own two bytes: a body padded to 16
                // gives 18 in the first two bytes, and the frame keeps the login-server flag.
                Assert.Equal((padded + 2, padded + 2, true), (frame.Data.Length, frame.Data[0] | frame.Data[1] << 8, frame.IsLoginServerPacket));
            }
            account.IsLoginServerStage = false;
            // Once the login stage is off, no padding is added, so a 10-byte body gets the header
            // 12.
            Assert.Equal(new byte[] { 12, 0 }, Queued(10).Data.Take(2));
            // 65533 + 2 = 65535, the largest count two bytes can hold, so this is the longest
            // payload that still gets a frame.
            Assert.NotNull(Connect.FramePayload(new byte[65533]));
            Assert.Null(Queued(65534));                                     // no room in the header: dropped
        }

        [Fact]
        public void TheCiphersRoundTripAndLoginBodiesMustBeWholeBlocks()
        {
            byte[] plain = Enumerable.Range(0, 24).Select(i => (byte)i).ToArray();
            byte[] key = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
            byte[] data = (byte[])plain.Clone();
            new LoginCrypt(key).Encrypt(data, 0, 24);
            Assert.NotEqual(plain, data);
            new LoginCrypt(key).Decrypt(data, 0, 24);
            Assert.Equal(plain, data);
            // 24 bytes are accepted and 12 are refused, because each login-cipher call must cover
            // whole blocks.
            Assert.Throws<ArgumentException>(() => new LoginCrypt(key).Encrypt(data, 0, 12));

            var client = new GameCrypt();
            var server = new GameCrypt();
            client.Encrypt(data, 0, 24);                                    // no key yet: in the clear
            Assert.Equal(plain, data);
            client.SetKey(key);
            server.SetKey(key);
            client.Encrypt(data, 0, 10);                                    // the stream goes on across packets
            client.Encrypt(data, 10, 14);
            Assert.NotEqual(plain, data);
            // A single 24-byte decrypt undoes the two encrypt calls of 10 and 14 bytes, because
            // both sides start from the same key.
            server.Decrypt(data, 0, 24);
            Assert.Equal(plain, data);
        }

        [Fact]
        public void TheReconnectDelayDoublesUpToItsCapAndTheRateLimitStretchesIt()
        {
            var one = TimeSpan.FromSeconds(1);
            var t = DateTimeOffset.UnixEpoch;
            var free = new ReconnectBackoffController(0, null, TimeSpan.FromSeconds(5));
            // With no limit and a 5 s cap, each delay is the base doubled once per attempt plus
            // the offset: 1+0, 2+0.5, 4+0, and then 8, which the cap cuts to 5.
            Assert.Equal(new[] { 1, 2.5, 4, 5 }, new[] { 0, 0.5, 0, 0 }.Select(offset => free.Schedule(one, t, offset).Delay.TotalSeconds));

            var limited = new ReconnectBackoffController(3, TimeSpan.FromMinutes(10), null);
            for (int i = 0; i < 3; i++)
                Assert.False(limited.Schedule(one, t, 0).RateLimited);
            var fourth = limited.Schedule(one, t, 0);
            // Three calls at the same instant use up the 3 allowed in the 10-minute window, so the
            // fourth is rate-limited and waits the window plus the base.
            Assert.Equal((4, true, TimeSpan.FromMinutes(10) + one), (fourth.Attempts, fourth.RateLimited, fourth.Delay));
            limited.Reset();                                                // a reset keeps the window
            var again = limited.Schedule(one, t, 0);
            // The attempt count starts again at 1, but the earlier calls are still inside the
            // window, so this call is still rate-limited.
            Assert.Equal((1, true), (again.Attempts, again.RateLimited));
            limited.Reset();
            var later = limited.Schedule(one, t + TimeSpan.FromMinutes(11), 0);
            // Eleven minutes later the window has passed, and the first attempt waits only the
            // base again.
            Assert.Equal((false, one), (later.RateLimited, later.Delay));
        }
    }
}
