// Stand-in for SimHub's styled WPF controls (SimHub is the host program and is not rebuilt): each is
// the plain WPF control it derives from.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SimHub.Plugins.Styles
{
    public class SHTabControl : TabControl
    {
    }

    public class SHTabItem : TabItem
    {
    }

    public class SHLinkButton : Button
    {
    }

    public class SHButtonPrimary : Button
    {
    }

    public class SHToggleButton : ToggleButton
    {
    }
}
