using Gssoft.Gscad.Runtime;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// The plug-in's start: the host calls Initialize once when it loads the assembly. It creates
    /// the shared service client, loads the menu, starts the update check and shows the saved
    /// sign-in state in the ribbon.
    /// </summary>
    public class PluginEntry : IExtensionApplication
    {
        public void Initialize()
        {
            PluginCommands._apiClient = PluginCommands.CreateApiClient();
            DrarazoMenu.EnsureLoaded();
            PluginCommands.StartClientUpdateCheck();
            DrarazoRibbonStatus.SetLoggedIn(!string.IsNullOrEmpty(DrarazoAuth.GetToken()));
        }

        public void Terminate()
        {
        }
    }
}
