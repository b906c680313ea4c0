using GameReaderCommon;
using log4net.Repository.Hierarchy;
using SimHub.Plugins;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Taltavio.PluginSimBridge
{
    public class MyGameData
    {
        public static PluginSimBridgeSettings Settings;
        public static string version = "1.4.1";//插件基本版本号
        public static bluetoothLE.BLEInterface xf1s_ble = null;
        public static USBInterface xf1s_usb = null;
        public static u_Interface xf1u_usb = null;
        public static DashboardInterface dash = null;
        public static DashboardInterface ddu_dash = null;
        public static bool GameRunning = false;
        public static string dash_setting_path = "";
        /// <summary>
        /// 传入字节数组，返回分割后的结果
        /// 主要用于蓝牙发送数据
        /// </summary>
        /// <param name="ary"></param>
        /// <param name="subSize"></param>
        /// <returns></returns>
        public static List<byte[]> splitAry(byte[] ary, int subSize)
        {
            // Rounds the chunk count up so a short tail becomes its own final chunk, e.g. 45 bytes
            // with subSize 20 give chunks of 20, 20 and 5. An empty array yields an empty list.
            int count = ary.Length % subSize == 0 ? ary.Length / subSize : ary.Length / subSize + 1;
            List<byte[]> subAryList = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                int index = i * subSize;
                byte[] tmp =
                    ary.Skip(index).Take(subSize).ToArray();
                subAryList.Add(tmp);
            }
            return subAryList;
        }
        /// <summary>
        /// 返回校验和
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static int checksum(byte[] arr)
        {
            int sum = 0;
            for (int i = 0; i < arr.Length; i++)
            {

                sum += arr[i];
            }
            // Keeps only the low byte of the sum, e.g. a sum of 0x1A3 returns 0xA3. An empty array
            // returns 0.
            if (sum > 0xff)
            {
                sum = sum & 0xff;
            }
            return sum;
        }

        /// <summary>
        /// Waits for a worker thread to end. The device interfaces end on the UI thread, where a
        /// worker waiting in Dispatcher.Invoke would never return, so the UI queue is run between
        /// short waits; Background is below the workers' Normal calls, so those run first.
        /// </summary>
        public static void JoinThread(System.Threading.Thread thread)
        {
            while (!thread.Join(10))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }
        }

        /// <summary>
        /// uuencode编码算法
        /// 主要用于USB数组前期处理
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static byte[] uuencode(byte[] p)
        {
            //转二进制字符串
            string str = "";
            foreach (var c in p)
            {
                // PadLeft keeps every byte at exactly eight bits so the six-bit groups stay
                // aligned across byte boundaries.
                str += Convert.ToString(c, 2).PadLeft(8, '0');
            }
            //获取每六位数
            MatchCollection matches = Regex.Matches(str, @"\w{" + 6 + "}");
            var numberStr = matches.Cast<Match>().Select(m => m.Groups[0].Value).ToArray();
            // Output length is floor(bits/6), so trailing bits that do not fill a six-bit group
            // are dropped: 3 input bytes give 4 characters, 4 bytes give 5 and the last 2 bits are
            // lost.
            byte[] target = new byte[p.Count() * 8 / 6];
            for (int i = 0; i < target.Count(); i++)
            {
                target[i] = Convert.ToByte(numberStr[i], 2);
                if (target[i] == 0)
                {
                    // A zero value maps to 0x60 rather than 0x20, so every output byte lies in
                    // 0x21..0x60 and none is a space.
                    target[i] = 0x60;
                }
                else
                {
                    target[i] += 0x20;
                }
            }
            return target;
        }
    }
}
