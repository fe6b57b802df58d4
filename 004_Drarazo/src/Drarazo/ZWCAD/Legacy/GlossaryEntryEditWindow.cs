/*
 * Builds in code a fixed-size WPF dialog that either edits one existing glossary entry or creates
 * a new one. Passing null selects add mode, with defaults en to zh-cn, domain general and enabled;
 * otherwise every control is filled from the entry. The language and domain combos show readable
 * labels but carry codes in their Tag. Each combo combines a built-in list with values read from
 * the entries already held by LocalGlossaryManager.Instance. Save checks the two texts, builds a
 * new LocalGlossaryEntry from the controls, then either updates the original by its CompositeKey
 * or adds the new entry; only a successful result sets DialogResult to true and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drarazo.Core.Processing;

namespace Drarazo.ZWCAD.Legacy
{
    /// <summary>
    /// 词库单条编辑 / 新增 手动操作表单 (WPF)
    /// </summary>
    public class GlossaryEntryEditWindow : Window
    {
        private static readonly SolidColorBrush AccentBrush = new SolidColorBrush(Color.FromRgb(255, 84, 10)); // #FF540A
        private static readonly SolidColorBrush BorderBrushColor = new SolidColorBrush(Color.FromRgb(213, 217, 205));
        private static readonly SolidColorBrush TextDarkBrush = new SolidColorBrush(Color.FromRgb(17, 20, 17));
        private static readonly SolidColorBrush TextMutedBrush = new SolidColorBrush(Color.FromRgb(104, 109, 104));

        /// <summary>
        /// Null in add mode; every read of it is guarded by _isEdit.
        /// </summary>
        private readonly LocalGlossaryEntry _originalEntry;
        private readonly bool _isEdit;

        /// <summary>
        /// Created once in the constructor and read back in OnSaveClick.
        /// </summary>
        private TextBox _txtSource;
        private TextBox _txtTarget;
        private ComboBox _cboSourceLang;
        private ComboBox _cboTargetLang;
        private ComboBox _cboDomain;
        private CheckBox _chkEnabled;

        public GlossaryEntryEditWindow(LocalGlossaryEntry existing)
        {
            _originalEntry = existing;
            _isEdit = existing != null;

            Title = _isEdit ? "译图CAD · 编辑词库条目" : "译图CAD · 新增词库条目";
            Width = 480;
            Height = 490;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

            // 说明文本
            root.Children.Add(new TextBlock
            {
                Text = _isEdit ? "修改术语复合键或译文；编辑后将自动标记待同步" : "添加专业术语到本地字库，优先参与极速本地匹配",
                FontSize = 12,
                Foreground = TextMutedBrush,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // 原文框
            root.Children.Add(CreateLabel("原文 (Source Text) * :"));
            _txtSource = new TextBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 12),
                Text = _isEdit ? _originalEntry.SourceText : string.Empty
            };
            root.Children.Add(_txtSource);

            // 译文框
            root.Children.Add(CreateLabel("译文 (Translated Text) * :"));
            _txtTarget = new TextBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 12),
                Text = _isEdit ? _originalEntry.TranslatedText : string.Empty
            };
            root.Children.Add(_txtTarget);

            // 语言配置 Grid
            var langGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var srcPanel = new StackPanel();
            srcPanel.Children.Add(CreateLabel("源语言:"));
            _cboSourceLang = BuildLangCombo(true);
            // Edit mode restores the stored language; a value missing from the list gets its own
            // item from SelectComboLang.
            SelectComboLang(_cboSourceLang, _isEdit ? _originalEntry.SourceLang : "en");
            srcPanel.Children.Add(_cboSourceLang);
            Grid.SetColumn(srcPanel, 0);
            langGrid.Children.Add(srcPanel);

            var tgtPanel = new StackPanel();
            tgtPanel.Children.Add(CreateLabel("目标语言:"));
            _cboTargetLang = BuildLangCombo(false);
            SelectComboLang(_cboTargetLang, _isEdit ? _originalEntry.TargetLang : "zh-cn");
            tgtPanel.Children.Add(_cboTargetLang);
            Grid.SetColumn(tgtPanel, 2);
            langGrid.Children.Add(tgtPanel);

            root.Children.Add(langGrid);

            // 行业领域
            root.Children.Add(CreateLabel("行业领域:"));
            _cboDomain = new ComboBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Margin = new Thickness(0, 0, 0, 16)
            };
            _cboDomain.Items.Add(new ComboBoxItem { Content = "通用工程 (general)", Tag = "general" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "机械工程 (mechanical)", Tag = "mechanical" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "土木建筑 (civil)", Tag = "civil" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "暖通给排水 (hvac)", Tag = "hvac" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "电气自动化 (electrical)", Tag = "electrical" });
            // Adds every domain already used by stored entries. Keys are trimmed, lower-cased and
            // checked case-insensitively against the built-in tags, so Marine and "marine " give a
            // single item tagged marine, labelled with the first spelling met. If reading the
            // glossary throws, only the five built-in domains remain.
            try
            {
                var existing = LocalGlossaryManager.Instance.GetAllEntries();
                var seenDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "general", "mechanical", "civil", "hvac", "electrical" };
                foreach (var item in existing)
                {
                    if (!string.IsNullOrWhiteSpace(item.Domain))
                    {
                        var d = item.Domain.Trim().ToLowerInvariant();
                        if (!seenDomains.Contains(d))
                        {
                            seenDomains.Add(d);
                            _cboDomain.Items.Add(new ComboBoxItem { Content = $"现有行业: {item.Domain.Trim()}", Tag = d });
                        }
                    }
                }
            }
            catch
            {
            }

            // Runs after the list is complete, so an existing domain matches its item instead of
            // being appended a second time.
            SelectComboDomain(_cboDomain, _isEdit ? _originalEntry.Domain : "general");
            root.Children.Add(_cboDomain);

            // 启用开关
            _chkEnabled = new CheckBox
            {
                Content = "启用此条目 (参与 CAD 翻译优先匹配)",
                FontSize = 13,
                IsChecked = _isEdit ? _originalEntry.IsEnabled : true,
                Margin = new Thickness(0, 0, 0, 20)
            };
            root.Children.Add(_chkEnabled);

            // 按钮行
            var panelBtn = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var btnCancel = new Button
            {
                Content = "取消",
                Width = 88,
                Height = 36,
                FontSize = 13,
                Background = Brushes.White,
                BorderBrush = BorderBrushColor,
                Foreground = TextDarkBrush,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Closing without setting DialogResult makes ShowDialog return false, the same as
            // closing from the title bar.
            btnCancel.Click += (s, e) => Close();
            panelBtn.Children.Add(btnCancel);

            var btnSave = new Button
            {
                Content = "保存",
                Width = 100,
                Height = 36,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Background = AccentBrush,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                IsDefault = true
            };
            // IsDefault makes Enter in any text box run OnSaveClick.
            btnSave.Click += OnSaveClick;
            panelBtn.Children.Add(btnSave);

            root.Children.Add(panelBtn);

            Content = root;
            BrandWindowStyle.Apply(this, compact: true);
        }

        private static TextBlock CreateLabel(string text) => new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = TextDarkBrush,
            Margin = new Thickness(0, 0, 0, 4)
        };

        /// <summary>
        /// Only the source combo gets the auto option. Both combos also list every source and
        /// target language found in stored entries, so a code seen only as a target language still
        /// appears as a source choice.
        /// </summary>
        private static ComboBox BuildLangCombo(bool includeAuto)
        {
            var cbo = new ComboBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor
            };
            if (includeAuto) cbo.Items.Add(new ComboBoxItem { Content = "自动识别 (auto)", Tag = "auto" });
            cbo.Items.Add(new ComboBoxItem { Content = "英语 (en)", Tag = "en" });
            cbo.Items.Add(new ComboBoxItem { Content = "中文简体 (zh-cn)", Tag = "zh-cn" });
            cbo.Items.Add(new ComboBoxItem { Content = "俄语 (ru)", Tag = "ru" });
            cbo.Items.Add(new ComboBoxItem { Content = "日语 (ja)", Tag = "ja" });
            cbo.Items.Add(new ComboBoxItem { Content = "韩语 (ko)", Tag = "ko" });
            cbo.Items.Add(new ComboBoxItem { Content = "德语 (de)", Tag = "de" });
            cbo.Items.Add(new ComboBoxItem { Content = "法语 (fr)", Tag = "fr" });
            cbo.Items.Add(new ComboBoxItem { Content = "西班牙语 (es)", Tag = "es" });
            
            try
            {
                var existing = LocalGlossaryManager.Instance.GetAllEntries();
                // Because auto is seeded here for both combos, an entry language that normalizes
                // to auto, in any case, never adds an auto item to the target combo.
                var seenLangs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "auto", "en", "zh-cn", "ru", "ja", "ko", "de", "fr", "es" };
                foreach (var item in existing)
                {
                    if (!string.IsNullOrWhiteSpace(item.SourceLang))
                    {
                        var src = LocalGlossaryEntry.NormalizeLang(item.SourceLang);
                        if (!seenLangs.Contains(src))
                        {
                            seenLangs.Add(src);
                            // The label shows the stored spelling, while the Tag holds the
                            // normalized code that the save path reads. Errors while reading the
                            // glossary are swallowed, leaving only the built-in list.
                            cbo.Items.Add(new ComboBoxItem { Content = $"现有语言: {item.SourceLang.Trim()}", Tag = src });
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(item.TargetLang))
                    {
                        var tgt = LocalGlossaryEntry.NormalizeLang(item.TargetLang);
                        if (!seenLangs.Contains(tgt))
                        {
                            seenLangs.Add(tgt);
                            cbo.Items.Add(new ComboBoxItem { Content = $"现有语言: {item.TargetLang.Trim()}", Tag = tgt });
                        }
                    }
                }
            }
            catch
            {
            }
            return cbo;
        }

        private static void SelectComboLang(ComboBox cbo, string lang)
        {
            // Blank selects the first item: auto in the source combo, en in the target combo.
            if (string.IsNullOrWhiteSpace(lang))
            {
                if (cbo.Items.Count > 0) cbo.SelectedIndex = 0;
                return;
            }

            var raw = lang.Trim();
            // Matches by normalized code, and the comparison ignores case. An unknown code is
            // appended with its raw text as the label and is selected.
            var targetTag = LocalGlossaryEntry.NormalizeLang(raw);
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                if (cbo.Items[i] is ComboBoxItem itm && string.Equals(itm.Tag as string, targetTag, StringComparison.OrdinalIgnoreCase))
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }

            var customItem = new ComboBoxItem
            {
                Content = $"现有语言: {raw}",
                Tag = targetTag
            };
            cbo.Items.Add(customItem);
            cbo.SelectedItem = customItem;
        }

        /// <summary>
        /// Works like SelectComboLang for domains but without NormalizeLang: a blank value falls
        /// back to general, and any other value is trimmed and lower-cased. For example, " Piping "
        /// with no matching item appends an item labelled Piping and tagged piping, then selects
        /// it.
        /// </summary>
        private static void SelectComboDomain(ComboBox cbo, string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                domain = "general";
            }

            var raw = domain.Trim();
            var lower = raw.ToLowerInvariant();
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                if (cbo.Items[i] is ComboBoxItem itm && string.Equals(itm.Tag as string, lower, StringComparison.OrdinalIgnoreCase))
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }

            var customItem = new ComboBoxItem
            {
                Content = $"现有行业: {raw}",
                Tag = lower
            };
            cbo.Items.Add(customItem);
            cbo.SelectedItem = customItem;
        }

        /// <summary>
        /// Returns the selected item's Tag as text. The fallback applies only when nothing is
        /// selected or the item has no Tag, and the Select helpers always leave an item selected.
        /// </summary>
        private static string GetTag(ComboBox cbo, string defaultVal)
        {
            if (cbo == null) return defaultVal;
            var item = cbo.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? defaultVal;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Both texts are trimmed before the check and before saving, so leading or trailing
            // spaces never reach the glossary.
            string src = _txtSource.Text.Trim();
            string tgt = _txtTarget.Text.Trim();

            if (string.IsNullOrWhiteSpace(src))
            {
                BrandMessageBox.Show("请输入术语原文。", "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                _txtSource.Focus();
                // Returning here leaves the window open, with focus on the empty field.
                return;
            }
            if (string.IsNullOrWhiteSpace(tgt))
            {
                BrandMessageBox.Show("请输入术语译文。", "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                _txtTarget.Focus();
                return;
            }

            // Values come from the Tags, so languages are stored as the codes held by the items
            // and domains in lower case.
            string srcLang = GetTag(_cboSourceLang, _isEdit ? _originalEntry.SourceLang : "en");
            string tgtLang = GetTag(_cboTargetLang, _isEdit ? _originalEntry.TargetLang : "zh-cn");
            string dom = GetTag(_cboDomain, _isEdit ? _originalEntry.Domain : "general");
            bool isEn = _chkEnabled.IsChecked == true;

            // A fresh object is built; this method never changes _originalEntry.
            var entry = new LocalGlossaryEntry
            {
                SourceText = src,
                TranslatedText = tgt,
                SourceLang = srcLang,
                TargetLang = tgtLang,
                Domain = dom,
                IsEnabled = isEn
            };

            GlossaryOpResult result;
            if (_isEdit)
            {
                // The key passed is the one the entry had when the window opened, not one built
                // from the edited fields.
                result = LocalGlossaryManager.Instance.UpdateEntry(_originalEntry.CompositeKey, entry);
            }
            else
            {
                result = LocalGlossaryManager.Instance.AddEntry(entry);
            }

            if (!result.Success)
            {
                // On failure the window stays open with the user's input, so it can be corrected.
                BrandMessageBox.Show(result.ErrorMessage, _isEdit ? "修改失败" : "新增失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // DialogResult can only be set on a window opened with ShowDialog, so callers must
            // open it that way; true tells them the add or update succeeded.
            DialogResult = true;
            Close();
        }
    }
}
