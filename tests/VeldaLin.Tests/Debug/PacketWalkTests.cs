using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VeldaLin.HexEdit.Core.PacketDefinitions;
using VeldaLin.Network;
using VeldaLin.Views.Debug;
using Xunit;

namespace VeldaLin.Tests.Debug
{
    public class PacketWalkTests
    {
        [Fact]
        public void FormatIsWalkedIntoFieldsAndTheirValues()
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            writer.Write((byte)7);
            writer.Write((ushort)7777);
            writer.Write(-5);
            writer.Write(1L << 40);
            writer.Write(1.5);
            writer.Write(Encoding.Unicode.GetBytes("Ann\0"));
            writer.Write((ushort)2);
            writer.Write(new byte[] { 0x0A, 0xFF });
            foreach (int v in new[] { 1, -2, 3, 4, 5, 6 }) writer.Write(v);
            writer.Write((byte)9);

            Assert.Equal(
                "Count:Byte@3+1=7 | Port:UInt16@4+2=7777 | Id:Int32@6+4=-5 | Adena:Int64@10+8=1099511627776 | Speed:Double@18+8=1.5"
                + " | Name:String@26+8=Ann | Key length:UInt16@34+2=2 | Key:Bytes@36+2=0A FF"
                + " | Loc:Position@38+12=X: 1 Y: -2 Z: 3 | To:LookPosition@50+12=X: 4 Y: 5 Z: 6",
                Walk("C(Count)H(Port)D(Id)Q(Adena)F(Speed)S(Name)B(Key)P(Loc)L(To)", body.ToArray()));
        }

        [Theory]
        // A fixed-size field cut by the end keeps its bytes, reads as null and ends the walk.
        [InlineData("D(Id)D(Next)C", "05000000 0700", "Id:Int32@3+4=5 | Next:Int32@7+2=null")]
        // Text without its 0 char runs to the end.
        [InlineData("S(Name)D", "41006200", "Name:String@3+4=Ab")]
        // Bytes counted past the end keep what is there; a cut length prefix ends the walk.
        [InlineData("B(Key)C", "0500 0AFF", "Key length:UInt16@3+2=5 | Key:Bytes@5+2=0A FF")]
        [InlineData("B(Key)C", "05", "Key length:UInt16@3+1=null")]
        // An unknown letter ends the format; letters may be lower case, names and spaces are optional.
        [InlineData("C(A)X(B)C(C)", "0102", "A:Byte@3+1=1")]
        [InlineData("c(A) h", "01 0200", "A:Byte@3+1=1 | :UInt16@4+2=2")]
        public void WalkRules(string format, string body, string expected)
        {
            Assert.Equal(expected, Walk(format, Convert.FromHexString(body.Replace(" ", ""))));
        }

        [Fact]
        public void EveryTableFormatParsesWhole()
        {
            var tables = new[] { Vars.PacketsLSServer, Vars.PacketsLSClient, Vars.PacketsGSServer, Vars.PacketsGSClient };
            // Every opcode the program speaks has its entry.
            var opcodes = typeof(Opcodes).GetFields().Where(f => f.FieldType == typeof(byte)).Select(f => ((byte)f.GetValue(null)).ToString("X2"));
            Assert.Equal(opcodes.OrderBy(o => o), tables.SelectMany(table => table.Keys).OrderBy(o => o));
            var infos = tables.SelectMany(table => table.Values).Concat(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3 }.Select(BotPacketDefinitions.GetInfo));
            foreach (var info in infos.Where(i => i.Format != null))
                Assert.True(PacketDefinitionParser.ParseFormat(info.Format).Count == Regex.Replace(info.Format, @"\([^)]*\)", "").Length, info.Label);
            Assert.Null(BotPacketDefinitions.GetInfo(0xA4));
        }

        [Fact]
        public void FieldOutsideTheDataReadsAsNull()
        {
            Assert.Null(PacketFieldValue.Read(new byte[4], new PacketFieldHighlight("X", PacketFieldType.Int32, 2, 4)));
            Assert.Null(PacketFieldValue.Read(new byte[4], new PacketFieldHighlight("X", PacketFieldType.Byte, -1, 1)));
        }

        /// <summary>
        /// As the packet debugger joins them: the table's format parsed into a definition, walked
        /// from the payload after header and opcode, each field read.
        /// </summary>
        private static string Walk(string format, byte[] body)
        {
            byte[] data = new byte[] { 0, 0, 0x10 }.Concat(body).ToArray();
            var definition = new PacketDefinition { Opcode = data[2], Name = "Test" };
            foreach (var field in PacketDefinitionParser.ParseFormat(format)) definition.Fields.Add(field);
            return string.Join(" | ", PacketWalker.Walk(definition, data, 3).Select(h =>
                $"{h.Name}:{h.Type}@{h.Offset}+{h.Length}={(PacketFieldValue.Read(data, h) ?? "null").Replace(Environment.NewLine, " ")}"));
        }
    }
}
