using Gssoft.Gscad.Runtime;

[assembly: ExtensionApplication(typeof(Drarazo.GstarCAD.Legacy.PluginEntry))]

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// The plug-in's start: the host calls Initialize once when it loads the assembly. It shows the
    /// PDF module's banner, creates the shared service client, loads the menu, starts the update
    /// check and shows the saved sign-in state in the ribbon.
    /// </summary>
    public class PluginEntry : IExtensionApplication
    {
        public void Initialize()
        {
            new TorbeVel.Pdf.PdfToCadApp().Initialize();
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
