/*
 * The sign-in dialog's Custom server: the login host and port come from the client's l2.ini, which
 * L2IniReader reads in whichever text encoding the file has.
 */
namespace VeldaLin.Tests.Updates
{
    using System.IO;
    using System.Linq;
    using System.Text;
    using VeldaLin.Platform;
    using Xunit;

    public class L2IniReaderTests
    {
        [Theory]
        [InlineData(1200, true)]     // UTF-16 LE with its byte order mark
        [InlineData(1201, false)]    // UTF-16 BE without one: told by its zero bytes
        [InlineData(65001, false)]
        public void TheLoginServerIsReadFromL2IniInItsEncoding(int codePage, bool bom)
        {
            var encoding = Encoding.GetEncoding(codePage);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, (bom ? encoding.GetPreamble() : new byte[0])
                .Concat(encoding.GetBytes("ServerAddr = 127.0.0.1\r\n[URL]\r\n;ServerPort=1\r\nserverport=2106\r\n")).ToArray());
            string[] lines = L2IniReader.DecodeFile(path, out int read).Replace("\r\n", "\n").Split('\n');
            File.Delete(path);

            Assert.Equal(codePage, read);
            Assert.Equal("127.0.0.1", L2IniReader.FindIniValue(lines, "ServerAddr"));
            Assert.Equal("2106", L2IniReader.FindIniValue(lines, "ServerPort"));
            Assert.Null(L2IniReader.FindIniValue(lines, "URL"));
        }
    }
}
