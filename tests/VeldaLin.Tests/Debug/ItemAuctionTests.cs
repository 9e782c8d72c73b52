/*
 * Sends one ItemAuctionInfo game packet through PacketParser, then checks the event the account's
 * bus receives and the name and description the auction dialog shows for the lot. It also parses
 * opcode 4A's format from the server packet table and walks the same frame with it.
 */
using System;
using System.Linq;
using VeldaLin.Events;
using VeldaLin.HexEdit.Core.PacketDefinitions;
using VeldaLin.Network;
using VeldaLin.Views.Dialogs;
using Xunit;

namespace VeldaLin.Tests.Debug
{
    public class ItemAuctionTests
    {
        /// <summary>
        /// The game server's ItemAuctionInfo, as the reader hands it to the parser, reaches the
        /// account's bus with the next lot; the packet table's format walks it to its last byte.
        /// </summary>
        [Fact]
        public void NextLotIsPublishedOnTheAccountsBus()
        {
            // The first two D values form the 64-bit bid, low word 1,000,000 first and high word 1
            // second, which is why the expected bid is (1 << 32) + 1,000,000.
            byte[] body = new PacketWriter(Opcodes.ItemAuctionInfo).WriteD(1_000_000).WriteD(1).WriteD(1_700_000_000).WriteD(0)
                .WriteD(57).WriteD(3).WriteS("Sword").WriteS("icon.sword").WriteS("Sharp").ToArray();
            // The frame starts with a two-byte length, low byte first, which counts those two
            // bytes as well.
            byte[] frame = new byte[] { (byte)(body.Length + 2), 0 }.Concat(body).ToArray();
            var account = new AccountRuntime();
            ItemAuctionInfo info = null;
            account.EventBus.Subscribe<ItemAuctionInfo>(e => info = e);

            PacketParser.Parse(frame, account, false);

            Assert.Equal((1L << 32) + 1_000_000, info.NextStartingBid);
            Assert.Equal(1_700_000_000, info.NextStartSeconds);
            Assert.Equal((57, 3, "icon.sword"), (info.NextItem.Id, info.NextItem.EnchantLvl, info.NextItem.IconName));
            // The display name puts the enchant level in front, as "+3".
            Assert.Equal(("+3 Sword", "Sharp"), (WinItemAuction.DisplayName(info.NextItem), WinItemAuction.Description(info.NextItem)));

            var definition = new PacketDefinition();
            foreach (var field in PacketDefinitionParser.ParseFormat(Vars.PacketsGSServer["4A"].Format)) definition.Fields.Add(field);
            // The walk starts at offset 3, past the two length bytes and the opcode.
            var last = PacketWalker.Walk(definition, frame, 3).Last();
            Assert.Equal(("Description", "Sharp", frame.Length), (last.Name, PacketFieldValue.Read(frame, last), (int)(last.Offset + last.Length)));
        }
    }
}
