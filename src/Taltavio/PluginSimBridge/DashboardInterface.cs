namespace Taltavio.PluginSimBridge
{
    public class DashboardInterface
    {
    }
}
