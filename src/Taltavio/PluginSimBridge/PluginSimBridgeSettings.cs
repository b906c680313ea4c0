/*
 * Holds plugin settings as public mutable fields whose initializers supply the defaults; it has no
 * behavior or validation of its own.
 */
namespace Taltavio.PluginSimBridge
{
    public class PluginSimBridgeSettings
    {
        /// <summary>
        /// Fields without an initializer, such as these ids and the step and index values, start at
        /// zero.
        /// </summary>
        public int dash_id;
        public int idle_dash_id;
        /// <summary>
        /// Starts at 100; nothing here limits the range of brightness or step values.
        /// </summary>
        public int dash_brightness = 100;
        public bool cyc_favorites = false;
        public bool xf1p_idle_enable = false;
        public bool xf1p_idle_poweroff = false;
        public bool xf1p_idle_usedashboard = false;
        public bool dash_led_enable = true;
        public bool xf1p_dithering_enable = true;
        public int xf1p_screen_brightness_step;
        public int xf1p_led_brightness_step;
        public int xf1p_fps_index = 0;

        /// <summary>
        /// The ddu_ fields mirror the first group one for one, with identical defaults.
        /// </summary>
        public int ddu_dash_id;
        public int idle_ddu_dash_id;
        public int ddu_dash_brightness = 100;
        public bool ddu_cyc_favorites = false;
        public bool ddu_idle_enable = false;
        public bool ddu_idle_poweroff = false;
        public bool ddu_idle_usedashboard = false;
        public bool ddu_dash_led_enable = true;
        public bool ddu_dithering_enable = true;
        public int ddu_screen_brightness_step;
        public int ddu_led_brightness_step;
        public int ddu_fps_index = 0;

        public bool xf1s_pitlimiteron = true;
        public bool xf1s_bleenable = true;
        public bool xf1u_pitlimiteron = true;
        public bool xf1s_inpitlane = false;
        public bool xf1u_inpitlane = false;

        /// <summary>
        /// All four of these flags default to true.
        /// </summary>
        public bool xf1s_item = true;
        public bool xf1u_item = true;
        public bool xf1p_item = true;
        public bool ddu800_item = true;

        /// <summary>
        /// Like the other step fields, this starts at zero.
        /// </summary>
        public int xf1u_led_brightness_step;
    }
}
