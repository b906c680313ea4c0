namespace Taltavio.PluginSimBridge
{
    public class u_Interface
    {
    }
}
