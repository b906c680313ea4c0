// Stand-in for SimHub's LED engine (part of the host program, not rebuilt): a settings file at the
// given path holds the profiles and the current one; GetResult gives the current profile's colours,
// and the editor and the profiles manager are plain windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using SimHub.Plugins.DataPlugins.RGBDriver.Settings;

namespace SimHub.Plugins.DataPlugins.RGBDriver.Settings
{
    public class Profile
    {
        public string Name { get; set; } = "Default";

        public string GameCode { get; set; } = "";

        /// <summary>The LEDs' colours in order, as HTML colours ("#FF0000", "Black").</summary>
        public List<string> Leds { get; set; } = new List<string>();

        /// <summary>No game art ships with the stand-in.</summary>
        [JsonIgnore]
        public ImageSource GameIcon
        {
            get { return null; }
        }
    }

    public class LedsSettings
    {
        public List<Profile> Profiles { get; set; } = new List<Profile> { new Profile() };

        public int CurrentProfileIndex { get; set; }

        [JsonIgnore]
        public Profile CurrentProfile
        {
            get { return Profiles[Math.Min(Math.Max(CurrentProfileIndex, 0), Profiles.Count - 1)]; }
        }
    }
}

namespace SimHub.Plugins.DataPlugins.RGBDriver
{
    public class RGBLedsDriver : IDisposable
    {
        private readonly string settingsPath;
        private readonly System.Drawing.Color[] palette;

        /// <param name="palette">The colours the editor offers; null offers any colour.</param>
        public RGBLedsDriver(string settingsPath, bool loadSettings, System.Drawing.Color[] palette, bool rpmLeds)
        {
            this.settingsPath = settingsPath;
            this.palette = palette;
            Settings = loadSettings && File.Exists(settingsPath)
                ? JsonConvert.DeserializeObject<LedsSettings>(File.ReadAllText(settingsPath))
                : new LedsSettings();
        }

        public LedsSettings Settings { get; }

        public System.Drawing.Color[] GetResult()
        {
            return Settings.CurrentProfile.Leds.Select(ColorTranslator.FromHtml).ToArray();
        }

        /// <summary>A plain window with one colour a line; OK keeps the edited list.</summary>
        public void ShowEditorWindow(Control owner, string title)
        {
            TextBox colours = new TextBox { AcceptsReturn = true, Height = 240, Text = string.Join(Environment.NewLine, Settings.CurrentProfile.Leds) };
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            if (palette != null)
            {
                panel.Children.Add(new TextBlock { Text = "Colours: " + string.Join(", ", palette.Select(c => c.Name)) });
            }
            panel.Children.Add(colours);
            Button ok = new Button { Content = "OK", IsDefault = true };
            panel.Children.Add(ok);
            Window window = new Window { Title = title, Width = 360, SizeToContent = SizeToContent.Height, Content = panel, Owner = Window.GetWindow(owner) };
            ok.Click += (s, e) => window.DialogResult = true;
            if (window.ShowDialog() == true)
            {
                Settings.CurrentProfile.Leds = colours.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
            }
        }

        public void SaveSettings()
        {
            File.WriteAllText(settingsPath, JsonConvert.SerializeObject(Settings, Formatting.Indented));
        }

        public void Dispose()
        {
        }
    }
}

namespace SimHub.Plugins.ProfilesCommon
{
    /// <summary>A plain window listing the profiles: picking one makes it the current profile.</summary>
    public class ProfilesManager<TProfile, TSettings> where TProfile : Profile where TSettings : LedsSettings
    {
        private readonly TSettings settings;
        private readonly ListBox list = new ListBox { DisplayMemberPath = "Name", Height = 200 };

        public ProfilesManager(TSettings settings)
        {
            this.settings = settings;
        }

        public void RefreshList()
        {
            list.ItemsSource = null;
            list.ItemsSource = settings.Profiles;
            list.SelectedIndex = settings.CurrentProfileIndex;
        }

        public void ShowDialog(Control owner, Action onClose)
        {
            RefreshList();
            list.SelectionChanged += (s, e) =>
            {
                if (list.SelectedIndex >= 0)
                {
                    settings.CurrentProfileIndex = list.SelectedIndex;
                }
            };
            Window window = new Window { Title = "Profiles", Width = 300, SizeToContent = SizeToContent.Height, Content = list, Owner = Window.GetWindow(owner) };
            window.ShowDialog();
            window.Content = null;
            onClose?.Invoke();
        }
    }
}
