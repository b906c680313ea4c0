using System.Linq;
using System.Text;
using Xunit;

namespace Taltavio.PluginSimBridge.Tests
{
    // Inputs follow the firmware update: 256-byte pages cut into 9-byte chunks, each chunk
    // uuencoded and followed by its checksum.
    public class MyGameDataTests
    {
        // A page splits into 28 full chunks and a 4-byte tail, in order; an exact multiple gets
        // no empty tail chunk.
        [Fact]
        public void SplitAry_CutsIntoChunksWithShortTail()
        {
            byte[] page = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

            var chunks = MyGameData.splitAry(page, 9);

            Assert.Equal(29, chunks.Count);
            Assert.All(chunks.Take(28), c => Assert.Equal(9, c.Length));
            Assert.Equal(new byte[] { 252, 253, 254, 255 }, chunks[28]);
            Assert.Equal(page, chunks.SelectMany(c => c).ToArray());

            Assert.Equal(3, MyGameData.splitAry(page.Take(27).ToArray(), 9).Count);
        }

        // Only the low byte of the sum is kept: 0xFF + 0xFF + 0xFF + 0xA6 = 0x3A3 -> 0xA3.
        [Fact]
        public void Checksum_IsLowByteOfSum()
        {
            byte[] chunk = { 0xFF, 0xFF, 0xFF, 0xA6, 0, 0, 0, 0, 0 };

            Assert.Equal(0xA3, MyGameData.checksum(chunk));
        }

        // Each 6-bit group becomes its value + 0x20, except 0, which becomes 0x60 ('`'):
        // "Cat" -> "0V%T", three zero bytes -> "````", three 0xFF -> "____".
        [Fact]
        public void Uuencode_MapsSixBitGroupsAndZeroToBackquote()
        {
            byte[] chunk = { 0x43, 0x61, 0x74, 0, 0, 0, 0xFF, 0xFF, 0xFF };

            Assert.Equal("0V%T````____", Encoding.ASCII.GetString(MyGameData.uuencode(chunk)));
        }

        // Bits that do not fill a last 6-bit group are dropped: 4 bytes give 5 characters.
        [Fact]
        public void Uuencode_DropsTrailingBits()
        {
            byte[] tail = { 0x43, 0x61, 0x74, 0xFF };

            Assert.Equal("0V%T_", Encoding.ASCII.GetString(MyGameData.uuencode(tail)));
        }
    }
}
