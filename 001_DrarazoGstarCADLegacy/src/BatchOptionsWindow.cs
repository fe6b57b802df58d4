/*
 * Builds a modal batch-options dialog in code: a stack of checkboxes, some added only when the
 * constructor flags ask for them, then start and cancel buttons. Checkbox states are copied into
 * the read-only properties only when start is clicked, which also sets DialogResult to true.
 * Cancel sets DialogResult to false and leaves every property false. Callers read the properties
 * after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Drarazo.GstarCAD.Legacy
{
    public class BatchOptionsWindow : Window
    {
        /// <summary>
        /// These have private setters and stay false until start is clicked, so reading them after
        /// cancel, or after the window is closed some other way, gives false for all four.
        /// </summary>
        public bool IncludeSub { get; private set; }
        public bool Overwrite { get; private set; }
        public bool RetryOnly { get; private set; }
        public bool AutoSave { get; private set; }

        /// <summary>
        /// A null title falls back to the default text. showRetry adds both the overwrite and the
        /// retry checkboxes, and showAutoSave adds the auto-save checkbox.
        /// </summary>
        public BatchOptionsWindow(string title, bool showRetry, bool showAutoSave)
        {
            Title = title ?? "图译CAD翻译 · 批量选项";
            Width = 380;
            // Width is fixed but height follows the content, so the window is shorter when
            // optional checkboxes are left out.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };

            var hint = new TextBlock
            {
                Text = "勾选本次批量范围与策略，点开始后不再逐个询问。",
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            };
            panel.Children.Add(hint);

            var cbSub = new CheckBox { Content = "包含子目录（含 *.dwg）", FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(cbSub);
            // Stays null when showRetry is false; the null check in the start handler then reports
            // Overwrite as false.
            CheckBox cbOver = null;
            if (showRetry)
            {
                cbOver = new CheckBox { Content = "覆盖已翻过的图（忽略已翻标记）", FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(cbOver);
            }
            CheckBox cbRetry = null;
            if (showRetry)
            {
                cbRetry = new CheckBox { Content = "只重跑上次失败的图（读上次汇总单）", FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(cbRetry);
            }
            CheckBox cbSave = null;
            if (showAutoSave)
            {
                cbSave = new CheckBox { Content = "翻完自动存盘（默认关：人工检查后手动存）", FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(cbSave);
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            var ok = new Button
            {
                Content = "开始",
                Width = 120,
                Height = 40,
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x54, 0x0A)),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 12, 0),
            };
            ok.Click += (s, e) =>
            {
                // Comparing with true treats an unset (null) IsChecked as unchecked.
                IncludeSub = cbSub.IsChecked == true;
                Overwrite = cbOver != null && cbOver.IsChecked == true;
                RetryOnly = cbRetry != null && cbRetry.IsChecked == true;
                AutoSave = cbSave != null && cbSave.IsChecked == true;
                // For a window opened with ShowDialog, setting DialogResult ends the dialog, and
                // ShowDialog returns this value.
                DialogResult = true;
                Close();
            };
            var cancel = new Button { Content = "取消", Width = 100, Height = 40, FontSize = 15 };
            cancel.Click += (s, e) => { DialogResult = false; Close(); };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Content = panel;
            // Runs last, after Content is assigned, with addHeader set to true.
            BrandWindowStyle.Apply(this, addHeader: true);
        }
    }
}
