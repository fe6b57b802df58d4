/*
 * Serves as the host CAD application's extension entry point: Initialize prints a load banner
 * naming the MSPDF and PDFTCAD commands to the active document's command line, and Terminate does
 * nothing.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;

namespace TorbeVel.Pdf
{
    public class PdfToCadApp : IExtensionApplication
    {
        public void Initialize()
        {
            // Any exception is swallowed, so a failed banner never stops the extension from
            // loading.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // If no document is open at load time, doc is null, editor stays null and the
                // banner is skipped.
                var editor = doc?.Editor;
                
                if (editor != null)
                {
                    editor.WriteMessage("\n=======================================================");
                    editor.WriteMessage("\n📐 硕鼠CAD [PDF转CAD] 智能排版模块已成功加载！");
                    editor.WriteMessage("\n👉 输入命令 [ MSPDF ] : 打开PDF转CAD并横向排开");
                    editor.WriteMessage("\n👉 飞狼兼容命令 [ PDFTCAD ] 同样支持");
                    editor.WriteMessage("\n=======================================================\n");
                }
            }
            catch { }
        }

        public void Terminate()
        {
        }
    }
}
