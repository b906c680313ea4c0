/*
 * Single-byte command codes from 0x0A to 0x19. Most come in pairs, a *_START code and its *_OK
 * code, for sync, baud setting, erase, write, W_UCODE and copy steps. VERSION,
 * BAUD_CHANGE_SUCCESS, BAUD_CHANGE_FAIL and COPY_ERROR stand alone.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Windows.Forms;
using System.Windows;
using Taltavio.PluginSimBridge;
using GameReaderCommon;
using bluetoothLE;
using System.Runtime.Remoting.Messaging;

namespace Taltavio.PluginSimBridge {
    public enum SWM32_CMD {
        SYNC_START = 0x0a,
        SYNC_OK = 0x0b,
        SET_BAUD_START = 0x0c,
        SET_BAUD_OK = 0x0d,
        BAUD_CHANGE_SUCCESS = 0x0E,
        BAUD_CHANGE_FAIL = 0x0F,
        VERSION = 0x10,
        ERASE_START = 0x11,
        ERASE_OK = 0x12,
        WRITE_START = 0x13,
        WRITE_OK = 0x14,
        W_UCODE_START = 0x15,
        W_UCODE_OK = 0x16,
        COPY_START = 0x17,
        COPY_OK = 0x18,
        COPY_ERROR = 0x19
    };
}
