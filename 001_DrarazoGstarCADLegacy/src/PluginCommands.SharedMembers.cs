using System;
using Drarazo.Core.Network;
using Gssoft.Gscad.ApplicationServices;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// The one service client every command shares. The plug-in's start creates it through
        /// CreateApiClient with the saved login's token; MSLOGIN and MSLOGOUT change it, and the
        /// account commands (balance, pay, referrals, redeem, recover) and the stroke-text dialog
        /// set it again from the saved login before they call. Translation, batch and claim use
        /// the token it holds.
        /// </summary>
        internal static DrarazoApiClient _apiClient;

        /// <summary>The startup update notice waits this long after the check starts.</summary>
        private static readonly TimeSpan StartupNoticeDelay = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The drawing's stable id, as CadDrawingIdentity resolves it from the document's database.
        /// </summary>
        private static string GetDrawingIdentity(Document doc)
        {
            return CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
        }
    }
}
