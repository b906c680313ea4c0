/*
 * Packs telemetry records into fixed 20-byte frames. Each nested Data struct marks its fields with
 * a bit width. ToLong walks those fields by reflection and writes each value's low bits, lowest
 * first, into a 160-character string of '0' and '1'. It then reverses every 8-character group so
 * jiema can parse each group as one binary byte. Each getData stamps its frame id (1 to 4) into
 * the shared static data, packs it, and replaces byte 19 with the CheckSum of bytes 0 to 18;
 * callers set the data fields first, and constructing an instance resets them all to zero.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataStruct
{
    /// <summary>
    /// Gives the number of bits a field takes in a packed frame; ToLong skips fields without it, so
    /// only marked fields reach the output.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    sealed class BitfieldLengthAttribute : Attribute
    {
        uint length;

        public BitfieldLengthAttribute(uint length)
        {
            this.length = length;
        }

        public uint Length { get { return length; } }
    }

    static class PrimitiveConversion
    {
        /// <summary>
        /// Returns the packed bits as a string, not a number: widths add up in field order, so a
        /// field starting at stream bit k ends up with its lowest bit at bit k mod 8 of byte k / 8.
        /// </summary>
        public static string ToLong<T>(T t) where T : struct
        {
            string str = "0";
            // Padding "0" to 160 characters gives room for exactly 20 bytes; each Data struct here
            // has widths summing to 160, while a larger sum would run past the array and a smaller
            // one leaves trailing zero bits.
            str = str.PadRight(160, '0');
            char[] charts = str.ToCharArray();
            int addIndex = 0;
            // Bits are laid out in the order GetFields returns the fields, and each value is read
            // from the boxed copy of t.
            FieldInfo[] fieldInfos = t.GetType().GetFields();
            foreach (var fieldInfo in fieldInfos)
            {
                var attribs = fieldInfo.GetCustomAttributes(typeof(BitfieldLengthAttribute), false);
                // AllowMultiple is false, so a field has one attribute or none; unmarked fields
                // add no bits.
                if (attribs.Length == 1)
                {
                    uint length = ((BitfieldLengthAttribute)attribs[0]).Length;
                    for (int i = 0; i < length; i++)
                    {
                        // Writes bit i of the value at the next position, lowest bit first; bits
                        // above the width are dropped, so gear = 18 with width 4 sends only 0b0010
                        // = 2. The cast needs the field to hold a uint.
                        charts[addIndex] = (((uint)fieldInfo.GetValue(t) >> i) & 1) > 0 ? '1' : '0';
                        addIndex++;
                    }
                }
            }
            string output = new string(charts);
            // Splits the string into consecutive 8-character groups; 160 characters give 20
            // groups.
            MatchCollection mc = Regex.Matches(output, @"\w" + "{" + 8 + "}");

            string[] sArray = mc.Cast<Match>().Select(item => item.Groups[0].Value).ToArray();
            string outputed = "";
            foreach (string str2 in sArray)
            {
                // Reversing each group turns its lowest-bit-first order into the highest-first
                // order Convert.ToByte expects: id = 1 gives "10000000", reversed "00000001",
                // which parses as 0x01.
                outputed += new string(str2.Reverse().ToArray());
            }
            return outputed;
        }

        /// <summary>
        /// Turns a string of binary digits back into bytes, eight digits per byte, in order.
        /// </summary>
        public static byte[] jiema(string s)
        {
            short index = 0;
            // A repeated group keeps every repetition in Captures, so all 8-digit groups of the
            // first run of 0s and 1s come back; leftover digits short of eight are ignored.
            CaptureCollection cs = Regex.Match(s, @"([01]{8})+").Groups[1].Captures;
            // With no match the capture list is empty and an empty array is returned.
            byte[] bf = new byte[cs.Count];
            foreach (Capture c in cs)
                bf[index++] = Convert.ToByte(c.Value, 2);
            return (bf);
        }

        /// <summary>
        /// Adds all bytes and keeps the low 8 bits, so the result is the sum modulo 256; an empty
        /// array gives 0.
        /// </summary>
        public static int CheckSum(byte[] data)
        {
            int count = 0;

            for (int i = 0; i < data.Length; i++)
            {
                count = count + data[i];
            }

            if (count > 255)
            {
                // Example: bytes 200 and 100 sum to 300, and 300 & 0xFF = 44.
                count = (count & 0xff);
            }

            return count;
        }
    }

    /// <summary>
    /// Frame with id 1; its Data widths add up to 160 bits, so the frame is 20 bytes with the
    /// checksum field in byte 19.
    /// </summary>
    public class GameData_60Hz
    {
        public struct Data
        {
            /// <summary>
            /// Field order is wire order: id fills byte 0, and later fields may straddle byte
            /// boundaries, such as speed, which starts at stream bit 12 in the upper half of byte
            /// 1.
            /// </summary>
            [BitfieldLength(8)]
            public uint id;//8
            [BitfieldLength(4)]
            public uint gear;//4
            [BitfieldLength(9)]
            public uint speed;//9
            [BitfieldLength(14)]
            public uint rpm;//14
            [BitfieldLength(1)]
            public uint abs_running;//1
            [BitfieldLength(1)]
            public uint tc_running;//1
            [BitfieldLength(1)]
            public uint drs_actived;//1
            [BitfieldLength(1)]
            public uint drs_allowed;//1
            [BitfieldLength(1)]
            public uint flag1;//1
            [BitfieldLength(10)]
            public uint curr_time_ms;//10
            [BitfieldLength(16)]
            public uint performance;//16
            [BitfieldLength(4)]
            public uint rpm_shift_light3;
            [BitfieldLength(2)]
            public uint sl1;//2
            [BitfieldLength(6)]
            public uint gas;//6
            [BitfieldLength(6)]
            public uint brake;//6
            [BitfieldLength(6)]
            public uint clutch;//6
            [BitfieldLength(10)]
            public uint fl_tire_temp;//10
            [BitfieldLength(4)]
            public uint flag2;//4
            [BitfieldLength(4)]
            public uint rpm_shift_light1;//4
            [BitfieldLength(4)]
            public uint rpm_shift_light2;//4
            [BitfieldLength(10)]
            public uint rl_tire_temp;//10
            [BitfieldLength(10)]
            public uint rr_tire_temp;//10
            [BitfieldLength(10)]
            public uint fr_tire_temp;//10
            [BitfieldLength(2)]
            public uint sl2;//2
            [BitfieldLength(2)]
            public uint sl3;//2
            [BitfieldLength(2)]
            public uint sl4;//2
            [BitfieldLength(4)]
            public uint flag3;//4
            /// <summary>
            /// Whatever this field holds is packed and then replaced by the checksum getData
            /// computes.
            /// </summary>
            [BitfieldLength(8)]
            public uint checksum;//8

        }

        /// <summary>
        /// Static, so every instance and every getData call share this one record.
        /// </summary>
        public static Data data;

        /// <summary>
        /// Running the constructor clears the shared record for all users, not just for this
        /// instance.
        /// </summary>
        public GameData_60Hz()
        {
            data = new Data
            {

            };
        }

        /// <summary>
        /// Builds a new 20-byte frame from the current data each call.
        /// </summary>
        public static byte[] getData()
        {
            data.id = 1;
            string pDataString = PrimitiveConversion.ToLong(data);
            // 160 digits give 20 bytes, so indexes 0 to 19 exist.
            byte[] pSendData = PrimitiveConversion.jiema(pDataString);
            // The checksum covers bytes 0 to 18 only; CheckSum already keeps it within 0 to 255,
            // so the cast loses nothing.
            byte pSum = (byte)PrimitiveConversion.CheckSum(pSendData.Take(19).ToArray());

            // Overwrites the bits packed from data.checksum.
            pSendData[19] = pSum;

            return pSendData;
        }
    }

    /// <summary>
    /// Frame with id 2, also 160 bits wide; its ten one-bit flag fields sit together before
    /// engine_damage.
    /// </summary>
    public class GameData_10Hz_1
    {
        public struct Data
        {
            [BitfieldLength(8)]
            public uint id;//8
            [BitfieldLength(1)]
            public uint sc_board;//1
            [BitfieldLength(7)]
            public uint fl_tire_wear;//7
            [BitfieldLength(7)]
            public uint finish_lap;//7
            [BitfieldLength(7)]
            public uint total_lap;//7
            [BitfieldLength(6)]
            public uint curr_time_sec;//6
            [BitfieldLength(6)]
            public uint last_time_min;//6
            [BitfieldLength(6)]
            public uint curr_time_min;//6
            [BitfieldLength(7)]
            public uint rl_tire_wear;//7
            [BitfieldLength(7)]
            public uint rr_tire_wear;//7
            [BitfieldLength(7)]
            public uint total_car;//7
            [BitfieldLength(7)]
            public uint fr_tire_wear;//7
            [BitfieldLength(4)]
            public uint engine_brake;//4
            [BitfieldLength(6)]
            public uint best_time_sec;//6
            [BitfieldLength(10)]
            public uint best_time_ms;//10
            [BitfieldLength(10)]
            public uint last_time_ms;//10
            [BitfieldLength(6)]
            public uint last_time_sec;//6
            [BitfieldLength(10)]
            public uint engine_temp;//10
            [BitfieldLength(6)]
            public uint best_time_min;//6
            [BitfieldLength(7)]
            public uint pos;//7

            /// <summary>
            /// One bit per flag, so any value other than 0 or 1 sends only its lowest bit.
            /// </summary>
            [BitfieldLength(1)]
            public uint yellow_flag;//1 黄旗
            [BitfieldLength(1)]
            public uint green_flag;//1 绿旗
            [BitfieldLength(1)]
            public uint white_flag;//1 白旗
            [BitfieldLength(1)]
            public uint red_flag;//1 红旗
            [BitfieldLength(1)]
            public uint blue_flag;//1 蓝旗
            [BitfieldLength(1)]
            public uint black_flag;//1 黑旗
            [BitfieldLength(1)]
            public uint black_orange_flag;//1 黑橙旗
            [BitfieldLength(1)]
            public uint half_black_white_flag;//1 黑白半旗
            [BitfieldLength(1)]
            public uint yellow_red_flag;//1 黄红旗
            [BitfieldLength(1)]
            public uint chequered_flag;//1 格子旗

            [BitfieldLength(7)]
            public uint engine_damage;//7
            [BitfieldLength(8)]
            public uint checksum;//8
        }

        public static Data data;

        public GameData_10Hz_1()
        {
            data = new Data
            {

            };
        }

        public static byte[] getData()
        {
            data.id = 2;
            string pDataString = PrimitiveConversion.ToLong(data);
            byte[] pSendData = PrimitiveConversion.jiema(pDataString);
            byte pSum = (byte)PrimitiveConversion.CheckSum(pSendData.Take(19).ToArray());

            pSendData[19] = pSum;

            return pSendData;
        }
    }

    /// <summary>
    /// Frame with id 3, also 160 bits wide.
    /// </summary>
    public class GameData_10Hz_2
    {
        public struct Data
        {
            [BitfieldLength(8)]
            public uint id;//8
            [BitfieldLength(11)]
            public uint fl_brake_temp;//11
            [BitfieldLength(7)]
            public uint fl_wing_damage;//7
            [BitfieldLength(7)]
            public uint fr_wing_damage;//7
            [BitfieldLength(7)]
            public uint rear_wing_damage;//7
            [BitfieldLength(7)]
            public uint fl_tire_damage;//7
            [BitfieldLength(7)]
            public uint fr_tire_damage;//7
            [BitfieldLength(7)]
            public uint rl_tire_damage;//7
            [BitfieldLength(7)]
            public uint rr_tire_damage;//7
            [BitfieldLength(4)]
            public uint tc;//4
            [BitfieldLength(7)]
            public uint gear_box_damage;//7
            [BitfieldLength(7)]
            public uint ers_energy;//7
            [BitfieldLength(7)]
            public uint kers_energy;//7
            [BitfieldLength(7)]
            public uint ers_deployed_lap;//7
            [BitfieldLength(4)]
            public uint abs;//4
            [BitfieldLength(11)]
            public uint fr_brake_temp;//11
            [BitfieldLength(11)]
            public uint rl_brake_temp;//11
            [BitfieldLength(10)]
            public uint fuel;//10
            [BitfieldLength(11)]
            public uint rr_brake_temp;//11
            [BitfieldLength(2)]
            public uint fuel_mix;//2
            [BitfieldLength(1)]
            public uint pit_limiter;//1
            [BitfieldLength(1)]
            public uint speed_unit;//1
            [BitfieldLength(1)]
            public uint tire_temp_unit;//1
            [BitfieldLength(8)]
            public uint checksum;//8
        }

        public static Data data;

        public GameData_10Hz_2()
        {
            data = new Data
            {

            };
        }

        public static byte[] getData()
        {
            data.id = 3;
            string pDataString = PrimitiveConversion.ToLong(data);
            byte[] pSendData = PrimitiveConversion.jiema(pDataString);
            byte pSum = (byte)PrimitiveConversion.CheckSum(pSendData.Take(19).ToArray());

            pSendData[19] = pSum;

            return pSendData;
        }
    }

    /// <summary>
    /// Frame with id 4, also 160 bits wide.
    /// </summary>
    public class GameData_10Hz_3
    {
        public struct Data
        {
            [BitfieldLength(8)]
            public uint id;//8
            [BitfieldLength(10)]
            public uint fl_tire_press;//10
            [BitfieldLength(10)]
            public uint fr_tire_press;//10
            [BitfieldLength(10)]
            public uint rl_tire_press;//10
            [BitfieldLength(1)]
            public uint tire_press_unit;//1
            [BitfieldLength(1)]
            public uint fuel_unit;//1
            [BitfieldLength(10)]
            public uint rr_tire_press;//10
            [BitfieldLength(10)]
            public uint total_fuel;//10
            [BitfieldLength(10)]
            public uint fuel_lap_cons;//10
            [BitfieldLength(2)]
            public uint ers_mode;//2
            [BitfieldLength(7)]
            public uint turbo_percent;//7
            [BitfieldLength(7)]
            public uint fuel_remaining_laps;//7
            [BitfieldLength(9)]
            public uint brake_bias;//9
            [BitfieldLength(9)]
            public uint diff_bias;//9
            [BitfieldLength(4)]
            public uint data_fps;//4
            [BitfieldLength(1)]
            public uint game_running;//1
            [BitfieldLength(7)]
            public uint pit_speed_limit;//7
            [BitfieldLength(4)]
            public uint rv3;//4
            [BitfieldLength(14)]
            public uint max_rpm;//14
            [BitfieldLength(3)]
            public uint flag1;//3
            [BitfieldLength(3)]
            public uint flag2;//3
            [BitfieldLength(3)]
            public uint flag3;//3
            [BitfieldLength(9)]
            public uint rv2;//9
            [BitfieldLength(8)]
            public uint checksum;//8
        }

        public static Data data;

        public GameData_10Hz_3()
        {
            data = new Data
            {

            };
        }

        public static byte[] getData()
        {
            data.id = 4;
            string pDataString = PrimitiveConversion.ToLong(data);
            byte[] pSendData = PrimitiveConversion.jiema(pDataString);
            byte pSum = (byte)PrimitiveConversion.CheckSum(pSendData.Take(19).ToArray());

            pSendData[19] = pSum;

            return pSendData;
        }
    }
}
