// Stand-in for SimHub's plug-in API (SimHub is the host program and is not rebuilt): the plug-in
// interfaces and attributes; PluginManager with a table of properties the host fills, a storage
// folder and what a plug-in registers; the game state; the log, handed on to log4net.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettingsV2 : IPlugin
    {
        System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager);

        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    public class PluginManager
    {
        private static PluginManager instance;
        private readonly object sync = new object();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly Dictionary<string, Func<object>> delegates = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, Action<PluginManager, string>> actions = new Dictionary<string, Action<PluginManager, string>>();
        private readonly HashSet<string> events = new HashSet<string>();

        public PluginManager(string storageFolder)
        {
            StorageFolder = storageFolder;
            Directory.CreateDirectory(storageFolder);
            instance = this;
        }

        /// <summary>Raised with the event's name when a plug-in fires an event it registered.</summary>
        public event Action<string> EventTriggered;

        public string StorageFolder { get; }

        public static PluginManager GetInstance()
        {
            return instance;
        }

        public string GetCommonStoragePath(string fileName)
        {
            return Path.Combine(StorageFolder, fileName);
        }

        /// <summary>The host's telemetry: what the running game reports under each name.</summary>
        public void SetPropertyValue(string name, object value)
        {
            lock (sync)
            {
                properties[name] = value;
            }
        }

        /// <summary>A game property, else a property a plug-in attached; null for an unknown name.</summary>
        public object GetPropertyValue(string name)
        {
            Func<object> provider;
            lock (sync)
            {
                if (properties.TryGetValue(name, out object value))
                {
                    return value;
                }
                if (!delegates.TryGetValue(name, out provider))
                {
                    return null;
                }
            }
            return provider();
        }

        public void TriggerAction(string actionName)
        {
            Action<PluginManager, string> action;
            lock (sync)
            {
                if (!actions.TryGetValue(actionName, out action))
                {
                    throw new ArgumentException("No action is registered as " + actionName, nameof(actionName));
                }
            }
            action(this, actionName);
        }

        internal void AttachDelegate(string name, Func<object> provider)
        {
            lock (sync)
            {
                delegates[name] = provider;
            }
        }

        internal void AddAction(string name, Action<PluginManager, string> action)
        {
            lock (sync)
            {
                actions[name] = action;
            }
        }

        internal void AddEvent(string name)
        {
            lock (sync)
            {
                events.Add(name);
            }
        }

        internal void TriggerEvent(string name)
        {
            lock (sync)
            {
                if (!events.Contains(name))
                {
                    throw new ArgumentException("No event is registered as " + name, nameof(name));
                }
            }
            EventTriggered?.Invoke(name);
        }
    }

    public static class PluginExtensions
    {
        private static string SettingsPath(IPlugin plugin, string settingsName)
        {
            return plugin.PluginManager.GetCommonStoragePath(plugin.GetType().Name + "." + settingsName + ".json");
        }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> factory)
        {
            string path = SettingsPath(plugin, settingsName);
            if (!File.Exists(path))
            {
                return factory();
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T settings)
        {
            File.WriteAllText(SettingsPath(plugin, settingsName), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        public static void AttachDelegate<T>(this IPlugin plugin, string propertyName, Func<T> valueProvider)
        {
            plugin.PluginManager.AttachDelegate(propertyName, () => valueProvider());
        }

        public static void AddEvent(this IPlugin plugin, string eventName)
        {
            plugin.PluginManager.AddEvent(eventName);
        }

        public static void TriggerEvent(this IPlugin plugin, string eventName)
        {
            plugin.PluginManager.TriggerEvent(eventName);
        }

        public static void AddAction(this IPlugin plugin, string actionName, Action<PluginManager, string> action)
        {
            plugin.PluginManager.AddAction(actionName, action);
        }

        public static ImageSource ToIcon(this IPlugin plugin, Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}

namespace GameReaderCommon
{
    /// <summary>Stand-in for the host's per-update game state.</summary>
    public class GameData
    {
        public string GameName { get; set; }

        public bool GameRunning { get; set; }

        public object OldData { get; set; }

        /// <summary>
        /// Typed object here, so it carries no telemetry fields, unlike SimHub, whose OldData and
        /// NewData are status objects with values such as SpeedKmh.
        /// </summary>
        public object NewData { get; set; }
    }
}

namespace SimHub.Logging
{
    /// <summary>Stand-in for SimHub's log: hands each message on to log4net.</summary>
    public static class Current
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Current));

        public static void Info(object message)
        {
            log.Info(message);
        }

        public static void Error(object message)
        {
            log.Error(message);
        }
    }
}
