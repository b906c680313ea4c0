using System.Drawing;

namespace Taltavio.PluginSimBridge.Properties
{
    /// <summary>
    /// The plug-in's embedded images. sdkmenuicon is a blank placeholder for the menu icon.
    /// </summary>
    internal class Resource1
    {
        internal static Bitmap sdkmenuicon
        {
            get
            {
                return new Bitmap(typeof(Resource1).Assembly.GetManifestResourceStream("Taltavio.PluginSimBridge.Properties.sdkmenuicon.png"));
            }
        }
    }
}
