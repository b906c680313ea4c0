using DataStruct;
using Xunit;

namespace Taltavio.PluginSimBridge.Tests
{
    // The packet classes keep their field values in static `data` fields, so every test that
    // touches them lives in this one class (xunit runs a class's tests one after another).
    public class PacketTests
    {
        // Each packet kind has its own layout: the id goes into byte 0, the last field before the
        // checksum must end exactly at bit 151 (byte 18), and byte 19 is the sum of bytes 0..18.
        [Theory]
        [InlineData(1, 0x00, 0xF0, 0xF1)] // 60 Hz: flag3 (4 bits) = 0xF at bits 148..151
        [InlineData(2, 0x00, 0xFE, 0x00)] // 10 Hz #1: engine_damage (7 bits) = 0x7F; 2 + 0xFE wraps to 0
        [InlineData(3, 0x00, 0x80, 0x83)] // 10 Hz #2: tire_temp_unit (1 bit) at bit 151
        [InlineData(4, 0x80, 0xFF, 0x83)] // 10 Hz #3: rv2 (9 bits) = 0x1FF at bits 143..151
        public void GetData_PutsIdFirst_LastFieldInByte18_SumInByte19(int id, byte b17, byte b18, byte sum)
        {
            byte[] packet = Pack(id);

            var expected = new byte[20];
            expected[0] = (byte)id;
            expected[17] = b17;
            expected[18] = b18;
            expected[19] = sum;
            Assert.Equal(expected, packet);
        }

        private static byte[] Pack(int id)
        {
            switch (id)
            {
                case 1:
                    GameData_60Hz.data = new GameData_60Hz.Data { flag3 = 0xF };
                    return GameData_60Hz.getData();
                case 2:
                    GameData_10Hz_1.data = new GameData_10Hz_1.Data { engine_damage = 0x7F };
                    return GameData_10Hz_1.getData();
                case 3:
                    GameData_10Hz_2.data = new GameData_10Hz_2.Data { tire_temp_unit = 1 };
                    return GameData_10Hz_2.getData();
                default:
                    GameData_10Hz_3.data = new GameData_10Hz_3.Data { rv2 = 0x1FF };
                    return GameData_10Hz_3.getData();
            }
        }

        // Fields follow one another bit by bit, least significant bit first, across byte
        // boundaries; byte 19 is the sum modulo 256 (here 1068 -> 0x2C), whatever the checksum
        // field holds.
        [Fact]
        public void GetData_PacksFieldsLsbFirstAcrossBytes_AndSumsModulo256()
        {
            GameData_60Hz.data = new GameData_60Hz.Data
            {
                id = 9,               // overwritten with 1
                gear = 0x5,           // bits 8..11
                speed = 0x123,        // bits 12..20
                rpm = 0x2ABC,         // bits 21..34
                abs_running = 1,      // bit 35
                drs_actived = 1,      // bit 37
                flag1 = 1,            // bit 39
                curr_time_ms = 0x2A5, // bits 40..49
                performance = 0xBEEF, // bits 50..65
                checksum = 0x77,      // ignored
            };

            byte[] packet = GameData_60Hz.getData();

            Assert.Equal(new byte[]
            {
                0x01, 0x35, 0x92, 0x57, 0xAD, 0xA5, 0xBE, 0xFB, 0x02, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x2C,
            }, packet);
        }

        // A value wider than its field keeps only its low bits and does not spill into the next
        // field: gear 0x15 in 4 bits is sent as 0x5 and speed stays 0.
        [Fact]
        public void GetData_CutsValueWiderThanItsField()
        {
            GameData_60Hz.data = new GameData_60Hz.Data { gear = 0x15 };

            byte[] packet = GameData_60Hz.getData();

            var expected = new byte[20];
            expected[0] = 0x01;
            expected[1] = 0x05;
            expected[19] = 0x06;
            Assert.Equal(expected, packet);
        }
    }
}
