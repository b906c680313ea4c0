namespace DataStruct
{
    public class xgts_GameData_60Hz
    {
        /// <summary>
        /// Shared by every instance and by the static getData. Because Data is a struct, this field
        /// starts zeroed even before any constructor runs.
        /// </summary>
        static public Data data;

        /// <summary>
        /// Each construction replaces the shared data with a zeroed Data, which discards values set
        /// earlier through any other instance.
        /// </summary>
        public xgts_GameData_60Hz()
        {
            data = new Data();
        }

        /// <summary>
        /// Callers fill the static data fields, then call this to serialize a snapshot. ToLong
        /// converts the struct, and jiema turns that result into the returned bytes.
        /// </summary>
        public static byte[] getData()
        {
            // This is overwritten on every call, so any id a caller stored is ignored.
            data.id = 200;
        
            var strBinary = PrimitiveConversion.ToLong<Data>(data);
            byte[] buf = PrimitiveConversion.jiema(strBinary);
            return buf;
        }

        /// <summary>
        /// The declared widths add up to 40 bits: 8 for id, 8 for gear, 16 for speed, and eight
        /// 1-bit flags.
        /// </summary>
        public struct Data
        {
            /// <summary>
            /// 信息头，保留此内容，作为数据段的解码校验使用
            /// </summary>
            [BitfieldLength(8)]
            public uint id;

            /// <summary>
            /// 档位，-1:R档；0;空档；1:1档；2:2档；3:3档；4:4档;
            /// </summary>
            [BitfieldLength(8)]
            public uint gear;

            /// <summary>
            /// 速度
            /// </summary>
            [BitfieldLength(16)]
            public uint speed;



            /// <summary>
            /// 黑旗
            /// </summary>
            [BitfieldLength(1)]
            public uint black_flag;
            /// <summary>
            /// 蓝旗
            /// </summary>
            [BitfieldLength(1)]
            public uint blue_flag;
            /// <summary>
            /// 格子旗
            /// </summary>
            [BitfieldLength(1)]
            public uint checkered_flag;
            /// <summary>
            /// 绿旗
            /// </summary>
            [BitfieldLength(1)]
            public uint green_flag;
            /// <summary>
            /// 橙旗
            /// </summary>
            [BitfieldLength(1)]
            public uint orange_flag;
            /// <summary>
            /// 白旗
            /// </summary>
            [BitfieldLength(1)]
            public uint white_flag;
            /// <summary>
            /// 黄旗
            /// </summary>
            [BitfieldLength(1)]
            public uint yellow_flag;
            /// <summary>
            /// 游戏开始
            /// </summary>
            [BitfieldLength(1)]
            public uint game_start;
        }
    }

}
