/*
 * Shows the sign-in state in the title of a ribbon tab, reached entirely through reflection.
 * TryApply finds Autodesk.Windows.ComponentManager by name among loaded assemblies, reads
 * Ribbon.Tabs, finds the tab by Id or a known title, or builds one with a single font-repair
 * button, then sets its Title. When the ribbon is not ready, SetLoggedIn hooks the application's
 * Idle event and OnIdle retries until a success or 120 failed attempts. The static fields hold the
 * wanted state and the retry bookkeeping shared by these methods.
 */
namespace Drarazo.GstarCAD.Legacy;

using System;
using Gssoft.Gscad.ApplicationServices.Core;
using GcApp = Gssoft.Gscad.ApplicationServices.Core.Application;
using System.Collections;
using System.Reflection;
using System.Windows.Input;

internal static class DrarazoRibbonStatus
{
    private const string RibbonTabId = "DRARAZO_FONT_REPAIR_TAB";
    private const string RibbonPanelId = "DRARAZO_FONT_REPAIR_PANEL";
    private const string RibbonButtonId = "DRARAZO_FONT_REPAIR_BUTTON";
    private const string SignedOutTitle = "墨鼠CAD翻译";
    private const string SignedInTitle = "墨鼠CAD翻译【已登录】";
    private const string PanelTitle = "字体修复";
    private const string ButtonText = "字体与乱码\n修复";

    /// <summary>
    /// Becomes true once SetLoggedIn has run; until then OnIdle just unhooks itself.
    /// </summary>
    private static bool _hasState;
    private static bool _isLoggedIn;
    /// <summary>
    /// Tracks the Idle subscription so it is added at most once and removed only when present.
    /// </summary>
    private static bool _idleHooked;
    /// <summary>
    /// Counts failed idle retries since the last SetLoggedIn call.
    /// </summary>
    private static int _attempts;

    public static void SetLoggedIn(bool loggedIn)
    {
        if (HostPlatform.IsHeadless) return;
        _hasState = true;
        _isLoggedIn = loggedIn;
        // Each new state gets the full 120 idle retries.
        _attempts = 0;
        // Tries at once; success also removes any retry hook left from an earlier call.
        if (TryApply())
        {
            StopRetrying();
        }
        else
        {
            StartRetrying();
        }
    }

    private static void StartRetrying()
    {
        if (_idleHooked) return;
        try
        {
            GcApp.Idle += OnIdle;
            // The flag is set only after the subscription succeeds.
            _idleHooked = true;
        }
        catch { }
    }

    private static void StopRetrying()
    {
        if (!_idleHooked) return;
        try
        {
            GcApp.Idle -= OnIdle;
        }
        catch { }
        // Cleared even if removal throws, so a later call can subscribe again.
        _idleHooked = false;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        // Stops when there is no state, when TryApply succeeds, or on the 120th failure: the
        // counter starts at 0, and the 120th failing idle event raises it to 120.
        if (!_hasState || TryApply() || ++_attempts >= 120)
        {
            StopRetrying();
        }
    }

    private static bool TryApply()
    {
        if (HostPlatform.IsHeadless) return false;
        try
        {
            Type? componentManager = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // The first loaded assembly that defines the type wins, and the loop stops there.
            for (int i = 0; i < assemblies.Length && componentManager == null; i++)
            {
                componentManager = assemblies[i].GetType("Autodesk.Windows.ComponentManager", false);
            }
            // Returns false while the ribbon assembly is not loaded yet, so the caller keeps
            // retrying on idle.
            if (componentManager == null) return false;
            PropertyInfo? ribbonProperty = componentManager.GetProperty(
                "Ribbon",
                BindingFlags.Public | BindingFlags.Static);
            object? ribbon = ribbonProperty == null ? null : ribbonProperty.GetValue(null, null);
            if (ribbon == null) return false;
            PropertyInfo? tabsProperty = ribbon.GetType().GetProperty(
                "Tabs",
                BindingFlags.Public | BindingFlags.Instance);
            object? tabsCollection = tabsProperty == null ? null : tabsProperty.GetValue(ribbon, null);
            IEnumerable? tabs = tabsCollection as IEnumerable;
            if (tabs == null) return false;

            string loginTitle = _isLoggedIn ? SignedInTitle : SignedOutTitle;

            // 已有 Tab 就只改 Title 显示登录状态, 没有就新建。
            object? tab = FindDrarazoRibbonTab(tabs);
            if (tab == null)
            {
                // The new tab is created from the same assembly as ComponentManager.
                // tabsCollection is not null here because tabs was cast from it.
                tab = TryCreateDrarazoRibbonTab(componentManager.Assembly, tabsCollection!, loginTitle);
                if (tab == null) return false;
            }

            PropertyInfo? titleProperty = tab.GetType().GetProperty(
                "Title",
                BindingFlags.Public | BindingFlags.Instance);
            // An unwritable Title returns false, so retries continue; a tab created on this call
            // is then found by its Id next time.
            if (titleProperty == null || !titleProperty.CanWrite) return false;
            titleProperty.SetValue(tab, loginTitle, null);
            return true;
        }
        catch { }
        return false;
    }

    private static object? FindDrarazoRibbonTab(IEnumerable tabs)
    {
        foreach (object? tabObject in tabs)
        {
            if (tabObject == null) continue;
            Type tabType = tabObject.GetType();
            string id = ReadString(tabType, tabObject, "Id");
            string title = ReadString(tabType, tabObject, "Title");
            // 按 Tab Id 或已知的登录/未登录标题识别墨鼠 Tab。
            if (id.IndexOf(RibbonTabId, StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(title, SignedOutTitle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(title, SignedInTitle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(title, "墨鼠 CAD", StringComparison.OrdinalIgnoreCase))
            {
                return tabObject;
            }
        }
        return null;
    }

    // Ribbon 中没有墨鼠 Tab 时, 按名反射新建一个 RibbonTab: 其中一个面板含字体修复按钮,
    // 再加入 Tabs 集合。任一步失败都返回 null, 不影响 Ribbon。
    private static object? TryCreateDrarazoRibbonTab(Assembly acWindows, object tabsCollection, string title)
    {
        try
        {
            Type? ribbonTabType = acWindows.GetType("Autodesk.Windows.RibbonTab", false);
            Type? ribbonPanelType = acWindows.GetType("Autodesk.Windows.RibbonPanel", false);
            Type? ribbonPanelSourceType = acWindows.GetType("Autodesk.Windows.RibbonPanelSource", false);
            Type? ribbonButtonType = acWindows.GetType("Autodesk.Windows.RibbonButton", false);
            if (ribbonTabType == null || ribbonPanelType == null
                || ribbonPanelSourceType == null || ribbonButtonType == null) return null;

            // CreateInstance needs a public parameterless constructor; a failure here or in any
            // later step is caught and returns null.
            object tab = Activator.CreateInstance(ribbonTabType)!;
            SetString(ribbonTabType, tab, "Id", RibbonTabId);
            SetString(ribbonTabType, tab, "Title", title);
            SetString(ribbonTabType, tab, "Name", title);
            TrySetBool(ribbonTabType, tab, "IsEnabled", true);
            TrySetBool(ribbonTabType, tab, "IsVisible", true);

            object source = Activator.CreateInstance(ribbonPanelSourceType)!;
            SetString(ribbonPanelSourceType, source, "Id", RibbonPanelId);
            SetString(ribbonPanelSourceType, source, "Title", PanelTitle);
            SetString(ribbonPanelSourceType, source, "Name", PanelTitle);

            object button = Activator.CreateInstance(ribbonButtonType)!;
            SetString(ribbonButtonType, button, "Id", RibbonButtonId);
            SetString(ribbonButtonType, button, "Text", ButtonText);
            // The Name is the button text with its line break turned into a space.
            SetString(ribbonButtonType, button, "Name", ButtonText.Replace("\n", " "));
            SetString(ribbonButtonType, button, "Description", "诊断字体并自动修复安全可修复项");
            TrySetBool(ribbonButtonType, button, "ShowText", true);
            TrySetEnumByName(ribbonButtonType, button, "Size", "Large");
            TrySetEnumByName(ribbonButtonType, button, "Orientation", "Vertical");
            // Clicking the button sends "_.MSFONT " to the active document.
            TrySetProperty(ribbonButtonType, button, "CommandHandler",
                new DrarazoRibbonCommandHandler("_.MSFONT"));

            // A missing Items property throws and is caught, so no tab is added.
            object? items = source.GetType()
                .GetProperty("Items", BindingFlags.Public | BindingFlags.Instance)!.GetValue(source, null);
            InvokeAdd(items, button);

            object panel = Activator.CreateInstance(ribbonPanelType)!;
            PropertyInfo? srcProp = ribbonPanelType.GetProperty(
                "Source",
                BindingFlags.Public | BindingFlags.Instance);
            // When Source cannot be set, the panel is still added, but with no content.
            if (srcProp != null && srcProp.CanWrite) srcProp.SetValue(panel, source, null);

            object? panels = ribbonTabType.GetProperty("Panels", BindingFlags.Public | BindingFlags.Instance)!
                .GetValue(tab, null);
            InvokeAdd(panels, panel);

            // The tab joins the ribbon only after its panel and button are built, so a failure in
            // an earlier step leaves the ribbon unchanged.
            InvokeAdd(tabsCollection, tab);
            return tab;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Finds an Add method in three tries: one matching the item's runtime type, then Add(object),
    /// then any public one-parameter Add whose parameter accepts the item. It throws when none is
    /// found or either argument is null, and the caller's catch turns that into null.
    /// </summary>
    private static void InvokeAdd(object? collection, object? item)
    {
        if (collection == null || item == null)
        {
            throw new InvalidOperationException("ribbon-collection-missing");
        }
        MethodInfo? addTyped = collection.GetType().GetMethod("Add", new[] { item.GetType() });
        MethodInfo? addObj = addTyped ?? collection.GetType().GetMethod("Add", new[] { typeof(object) });
        if (addObj == null)
        {
            foreach (MethodInfo mi in collection.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (mi.Name != "Add") continue;
                ParameterInfo[] pp = mi.GetParameters();
                if (pp.Length == 1 && pp[0].ParameterType.IsInstanceOfType(item))
                {
                    addObj = mi;
                    break;
                }
            }
        }
        if (addObj == null) throw new MissingMethodException(collection.GetType().FullName, "Add");
        addObj.Invoke(collection, new object[] { item });
    }

    /// <summary>
    /// Always executable, so CanExecuteChanged keeps no handlers and its accessors do nothing.
    /// </summary>
    private sealed class DrarazoRibbonCommandHandler : ICommand
    {
        private readonly string _command;

        public DrarazoRibbonCommandHandler(string command)
        {
            // A null command becomes empty, and Execute then sends a single space.
            _command = command ?? string.Empty;
        }

        public bool CanExecute(object? parameter) => true;
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object? parameter)
        {
            try
            {
                var doc = GcApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // The trailing space submits the command. Arguments: activate the document, do
                    // not wrap up an inactive one, and do not echo.
                    doc.SendStringToExecute(
                        _command.EndsWith(" ") ? _command : _command + " ",
                        true,
                        false,
                        false);
                }
            }
            catch { }
        }
    }

    private static void SetString(Type type, object instance, string propertyName, string value)
    {
        PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        // Writes only to a public, writable instance property of exactly type string. It has no
        // catch, so a throwing setter reaches the caller's catch.
        if (property != null && property.CanWrite && property.PropertyType == typeof(string))
            property.SetValue(instance, value, null);
    }

    private static void TrySetBool(Type type, object instance, string propertyName, bool value)
    {
        try
        {
            PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
                property.SetValue(instance, value, null);
        }
        catch
        {
            // Optional property; failures are ignored.
        }
    }

    private static void TrySetEnumByName(Type type, object instance, string propertyName, string enumName)
    {
        try
        {
            PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            // Matching ignores case, so "large" would also match Large.
            object enumValue = Enum.Parse(property.PropertyType, enumName, true);
            property.SetValue(instance, enumValue, null);
        }
        catch
        {
            // Unknown enum names fall back to the host default.
        }
    }

    private static void TrySetProperty(Type type, object instance, string propertyName, object? value)
    {
        try
        {
            PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite) property.SetValue(instance, value, null);
        }
        catch
        {
            // Keep optional command handler binding non-fatal.
        }
    }

    private static string ReadString(Type type, object instance, string propertyName)
    {
        try
        {
            PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            // A missing property or a null value gives an empty string, and so does any exception;
            // FindDrarazoRibbonTab then simply finds no match on that tab.
            return property == null ? string.Empty : Convert.ToString(property.GetValue(instance, null)) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
