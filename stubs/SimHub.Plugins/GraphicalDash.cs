// Stand-in for SimHub's dashboard list and renderer (SimHub's renderer is not rebuilt): a dashboard
// is a "<name>.djson" file in the host's DashTemplates folder listing its screens, and the plain
// renderer draws the dashboard's name and screen number into a Bitmap of the size asked.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SimHub.Plugins.OutputPlugins.GraphicalDash
{
    public class GraphicalDashItem
    {
        public GraphicalDashItem(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileNameWithoutExtension(path);
            DashFile file = JsonConvert.DeserializeObject<DashFile>(File.ReadAllText(path)) ?? new DashFile();
            Screens = file.Screens.Count > 0 ? file.Screens : new List<string> { Name };
        }

        public string Name { get; }

        public string Path { get; }

        public List<string> Screens { get; }

        /// <summary>The dashboards in the host's DashTemplates folder, by name.</summary>
        public static List<GraphicalDashItem> ListDashboards()
        {
            PluginManager manager = PluginManager.GetInstance();
            string folder = manager == null ? null : manager.GetCommonStoragePath("DashTemplates");
            if (folder == null || !Directory.Exists(folder))
            {
                return new List<GraphicalDashItem>();
            }
            return Directory.GetFiles(folder, "*.djson").OrderBy(f => f).Select(f => new GraphicalDashItem(f)).ToList();
        }

        public override string ToString()
        {
            return Name;
        }

        private class DashFile
        {
            public List<string> Screens = new List<string>();
        }
    }

    /// <summary>Renders one dashboard; a button handed to it shows on its screen.</summary>
    public class DashboardRenderer
    {
        private string lastButton = "";

        public DashboardRenderer(GraphicalDashItem dashboard)
        {
            Dashboard = dashboard;
        }

        public GraphicalDashItem Dashboard { get; }

        public int ScreenCount
        {
            get { return Dashboard.Screens.Count; }
        }

        public void PressButton(string button)
        {
            lastButton = button;
        }

        public Bitmap Render(int screenIndex, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(8, height / 12)))
            {
                graphics.Clear(Color.Black);
                string text = Dashboard.Name + "\n" + "Screen " + (screenIndex + 1) + ": " + Dashboard.Screens[screenIndex] + "\n" + lastButton;
                graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, width, height));
            }
            return bitmap;
        }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash.UI
{
    public class DashboardCombobox : System.Windows.Controls.ComboBox
    {
        public DashboardCombobox()
        {
            ItemsSource = GraphicalDashItem.ListDashboards();
            DisplayMemberPath = "Name";
        }

        public GraphicalDashItem SelectedDashboard
        {
            get { return SelectedItem as GraphicalDashItem; }
            set { SelectedItem = value; }
        }
    }
}
