using System.Text;
using MGConfig.Util;
using Xunit;

// The device tests share UDP port 50070, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MGConfig.Tests
{
    public class FunctionsTests
    {
        [Fact]
        public void Crc16IsTheModbusCrcThatTheFirmwareHeaderCarries()
        {
            Assert.Equal(0x4B37, Functions.CRC16(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
