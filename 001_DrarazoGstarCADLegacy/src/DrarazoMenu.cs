/*
 * Loads the DRARAZO menu into the CAD session once, on the first idle moment that has an active
 * document, by sending a generated AutoLISP string to the command line. The menu path comes from a
 * Drarazo.mnu beside the assembly or two folders up, else a Drarazo.cuix beside it or at the
 * bundle root. The load script reloads the DRARAZO group and, when present, the MOSURIB group,
 * restores FILEDIA, inserts the pulldown and shows or hides the toolbar from the
 * DrarazoShowToolbar setting. BuildToolbarToggleLisp flips that setting and the toolbar together.
 */
namespace Drarazo.GstarCAD.Legacy;

using System;
using System.IO;
using System.Reflection;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Colors;
using GcApp = Gssoft.Gscad.ApplicationServices.Core.Application;

internal static class DrarazoMenu
{
    /// <summary>
    /// Set before subscribing, so Idle is hooked at most once per process and a failed subscription
    /// is not retried.
    /// </summary>
    private static bool _requested;
    private const string ToolbarName = "墨鼠CAD翻译";
    /// <summary>
    /// Answers up to three pending prompts while CMDACTIVE has bit 1 set, so an open -TOOLBAR
    /// prompt does not take the next input.
    /// </summary>
    private const string FlushPromptLisp = "(repeat 3 (if (= 1 (logand (getvar \"CMDACTIVE\") 1)) (command))) ";
    /// <summary>
    /// Gives T for show: DrarazoShowToolbar "1" shows, "0" hides, and any other value shows unless
    /// RIBBONSTATE is 1 and the MOSURIB group is loaded.
    /// </summary>
    private const string ToolbarPreferredVisibleLisp =
        "(cond ((= \"1\" (getenv \"DrarazoShowToolbar\")) T) ((= \"0\" (getenv \"DrarazoShowToolbar\")) nil) " +
        "(T (not (and (= 1 (getvar \"RIBBONSTATE\")) (menugroup \"MOSURIB\")))))";
    /// <summary>
    /// Runs only when PROGRAM matches GCAD* and the toolbar's dock status equals 4; if reading it
    /// fails, vl-catch-all-apply returns an error object that is not 4, so nothing happens. It then
    /// docks the toolbar at the top at 0,0 and answers open prompts.
    /// </summary>
    private const string DockFloatingToolbarLisp =
        "(if (and " +
        "(wcmatch (strcase (vl-princ-to-string (getvar \"PROGRAM\"))) \"GCAD*\") " +
        "(eq 4 (vl-catch-all-apply (quote (lambda () " +
        "(vla-get-dockstatus (vla-item (vla-get-toolbars (vla-item (vla-get-menugroups (vlax-get-acad-object)) \"DRARAZO\")) \"" +
        ToolbarName + "\"))))))) " +
        "(progn " +
        "(vl-catch-all-apply (quote (lambda () (command \"-TOOLBAR\" \"" + ToolbarName + "\" \"_Top\" \"0,0\")))) " +
        "(repeat 3 (if (= 1 (logand (getvar \"CMDACTIVE\") 1)) (command))) " +
        ")) ";

    public static void EnsureLoaded()
    {
        // Headless sessions have no UI to load a menu into.
        if (HostPlatform.IsHeadless) return;
        if (_requested) return;
        _requested = true;
        try
        {
            GcApp.Idle += OnFirstIdle;
        }
        catch { }
    }

    private static void OnFirstIdle(object? sender, EventArgs e)
    {
        try
        {
            Document doc = GcApp.DocumentManager.MdiActiveDocument;
            // With no active document yet the handler stays subscribed and tries again on the next
            // idle.
            if (doc == null) return;
            // Unsubscribes before the work, so the load is sent at most once even if a later step
            // fails.
            GcApp.Idle -= OnFirstIdle;
            string? path = ResolveMenuPath();
            // If no menu file is found nothing loads, and since the handler is already removed
            // there is no retry.
            if (string.IsNullOrEmpty(path)) return;
            doc.Editor.WriteMessage($"\n[TorbeVel-Menu] Auto-loading pulldown menu: {path}");
            // Arguments: do not activate the document, do not wrap up an inactive one, and echo
            // the command.
            doc.SendStringToExecute(BuildLoadLisp(path), false, false, true);
        }
        catch { }
    }

    // 定位菜单文件: 1) 本 dll 同级或上两级目录的 Drarazo.mnu (MENULOAD), 2) Drarazo.cuix (CUILOAD).
    public static string? ResolveMenuPath()
    {
        try
        {
            string? winDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string c1 = Path.Combine(winDir ?? "", "Drarazo.mnu");
            if (File.Exists(c1)) return c1;
            string altBase = winDir ?? "";
            // Walks two folders up, for example from B\Contents\win to B; if that fails, altBase
            // stays the dll folder and c2 repeats c1.
            try { altBase = Directory.GetParent(Directory.GetParent(winDir!).FullName).FullName; } catch { }
            string c2 = Path.Combine(altBase ?? "", "Drarazo.mnu");
            if (File.Exists(c2)) return c2;
        }
        catch { }
        string? cui = ResolveCuiXPath();
        if (!string.IsNullOrEmpty(cui)) return cui;
        try
        {
            string? winDir2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string centerline = Path.Combine(winDir2 ?? "", "Drarazo.cuix");
            return File.Exists(centerline) ? centerline : null;
        }
        catch { return null; }
    }

    // CUI 载体路径: win/Drarazo.cuix 或 bundle根/Drarazo.cuix (裁剪安装时两者之一).
    public static string? ResolveCuiXPath()
    {
        try
        {
            string? winDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string c1 = Path.Combine(winDir ?? "", "Drarazo.cuix");
            if (File.Exists(c1)) return c1;
            string c2 = Path.Combine(ResolveBundleRoot(winDir) ?? "", "Drarazo.cuix");
            return File.Exists(c2) ? c2 : null;
        }
        catch { return null; }
    }

    // Ribbon 独立 CUIX (DrarazoRibbon.cuix) 与 Drarazo.cuix 同址查找。
    // 返回 null = 没有 Ribbon CUIX，只加载 Drarazo.cuix。
    public static string? ResolveRibbonCuixPath()
    {
        try
        {
            string? winDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string c1 = Path.Combine(winDir ?? "", "DrarazoRibbon.cuix");
            if (File.Exists(c1)) return c1;
            string c2 = Path.Combine(ResolveBundleRoot(winDir) ?? "", "DrarazoRibbon.cuix");
            return File.Exists(c2) ? c2 : null;
        }
        catch { return null; }
    }

    // dll 在 bundle 的 Contents\win\ 下时, 上两级目录才是 bundle 根; 取不到时用原目录.
    private static string ResolveBundleRoot(string? winDir)
    {
        string baseDir = winDir ?? "";
        // A null or too shallow winDir makes GetParent fail, leaving the dll folder as the result.
        try { baseDir = Directory.GetParent(Directory.GetParent(winDir!).FullName).FullName; } catch { }
        return baseDir;
    }

    /// <summary>
    /// The inverse of the current visibility is stored in DrarazoShowToolbar before -TOOLBAR runs,
    /// so the choice persists across starts even if the command fails. Docking is applied only when
    /// the toolbar is being shown.
    /// </summary>
    public static string BuildToolbarToggleLisp()
    {
        // _mstbv is a LISP global holding the toolbar's visible flag read through ActiveX; when
        // the DRARAZO group or the toolbar is missing, vl-catch-all-apply yields an error object,
        // which falls to the saved preference. The global is set to nil at the end.
        return
            "(progn " +
            "(vl-load-com) " +
            // Toolbar visibility is kept as a DRARAZO UI preference (DrarazoShowToolbar).
            "(setq _mstbv " +
              "(vl-catch-all-apply (quote (lambda () " +
              "(vla-get-visible (vla-item (vla-get-toolbars (vla-item (vla-get-menugroups (vlax-get-acad-object)) \"DRARAZO\")) " +
              "\"" + ToolbarName + "\")))))) " +
            "(setq _mstbv (cond " +
              "((eq _mstbv :vlax-false) nil) " +
              // On GstarCAD a TRUE visible flag is not trusted; the saved preference decides there.
              "((and (eq _mstbv :vlax-true) " +
                 "(not (wcmatch (strcase (vl-princ-to-string (getvar \"PROGRAM\"))) \"GCAD*\"))) T) " +
              "(T (cond " +
                "((= \"1\" (getenv \"DrarazoShowToolbar\")) T) " +
                "((= \"0\" (getenv \"DrarazoShowToolbar\")) nil) " +
                "(T (not (and (= 1 (getvar \"RIBBONSTATE\")) (menugroup \"MOSURIB\")))))))) " +
            "(setenv \"DrarazoShowToolbar\" (if _mstbv \"0\" \"1\")) " +
            "(vl-catch-all-apply (quote (lambda () (command \"-TOOLBAR\" \"" + ToolbarName + "\" (if _mstbv \"_Hide\" \"_Show\"))))) " +
            FlushPromptLisp +
            "(if (not _mstbv) " + DockFloatingToolbarLisp + ") " +
            "(princ (if _mstbv " +
              "\"\\n[墨鼠CAD] 已隐藏墨鼠工具栏，输入 MSTB 可重新显示。\\n\" " +
              "\"\\n[墨鼠CAD] 已显示墨鼠工具栏，之后启动保持显示。\\n\")) " +
            "(setq _mstbv nil) " +
            "(princ)) ";
    }

    public static string BuildLoadLisp(string menuPath)
    {
        // Picks the command by extension, ignoring case: Drarazo.CUIX gives _.CUILOAD, while
        // Drarazo.mnu or an empty path gives _.MENULOAD.
        string cmd = (!string.IsNullOrEmpty(menuPath) && menuPath.EndsWith(".cuix", StringComparison.OrdinalIgnoreCase))
            ? "_.CUILOAD"
            : "_.MENULOAD";
        string unloadCmd = "_.CUIUNLOAD";
        // Doubles backslashes for a LISP string literal, so a\b.cuix becomes a\\b.cuix.
        string dblQ = (menuPath ?? string.Empty).Replace("\\", "\\\\");
        // FILEDIA=0 让 CUIUNLOAD/CUILOAD 走命令行模式、不弹对话框; 用完恢复原值.
        // 菜单组已加载则先卸载, 避免重复加载报错.
        string lisp =
            "(setq _ssfd (getvar \"FILEDIA\")) (setvar \"FILEDIA\" 0) " +
            "(if (menugroup \"DRARAZO\") (command \"" + unloadCmd + "\" \"DRARAZO\")) " +
            "(if (not (menugroup \"DRARAZO\")) (command \"" + cmd + "\" \"" + dblQ + "\")) ";
        {
            // The ribbon CUIX is added only when found, with the same unload-then-load steps for
            // the MOSURIB group.
            string? rbn = ResolveRibbonCuixPath();
            if (!string.IsNullOrEmpty(rbn))
            {
                string rbnQ = rbn.Replace("\\", "\\\\");
                lisp +=
                    "(if (menugroup \"MOSURIB\") (command \"" + unloadCmd + "\" \"MOSURIB\")) " +
                    "(if (not (menugroup \"MOSURIB\")) (command \"_.CUILOAD\" \"" + rbnQ + "\")) ";
            }
        }
        // FILEDIA is restored after every load and before the toolbar commands. The preference is
        // applied to both the named toolbar and TB_DRARAZO, each wrapped in vl-catch-all-apply so
        // a missing one does not abort the script, with open prompts answered after each.
        lisp +=
        "(setvar \"FILEDIA\" _ssfd) (setq _ssfd nil) " +
        // Insert the DRARAZO pulldown menu and apply the saved toolbar preference.
        "(if (menugroup \"DRARAZO\") (progn " +
        "(menucmd \"P99=+DRARAZO.POP1\") " +
        "(setq _mstb (if (cond " +
          "((= \"1\" (getenv \"DrarazoShowToolbar\")) T) " +
          "((= \"0\" (getenv \"DrarazoShowToolbar\")) nil) " +
          // Default: show the toolbar unless the ribbon is on and the MOSURIB group is loaded.
          "(T (not (and (= 1 (getvar \"RIBBONSTATE\")) (menugroup \"MOSURIB\"))))) " +
        "\"_Show\" \"_Hide\")) " +
        "(vl-catch-all-apply (quote (lambda () (command \"-TOOLBAR\" \"" + ToolbarName + "\" _mstb)))) " +
        FlushPromptLisp +
        "(vl-catch-all-apply (quote (lambda () (command \"-TOOLBAR\" \"TB_DRARAZO\" _mstb)))) " +
        FlushPromptLisp +
        "(if (= _mstb \"_Show\") (progn (vl-load-com) " + DockFloatingToolbarLisp +
        ")) " +
        "(setq _mstb nil))) " +
        "(princ) ";
        return lisp;
    }
}
