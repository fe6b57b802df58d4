/*
 * Builds a WPF dialog in code that either adds a new local glossary entry or edits an existing
 * one, depending on whether the constructor receives an entry. The constructor lays out the text
 * boxes, language and domain combo boxes and the enabled flag, seeding the combos with fixed
 * choices plus any extra values read from `LocalGlossaryManager.Instance.GetAllEntries()`. It then
 * preselects values from the entry or from the defaults `en`, `zh-cn` and `general`. On save,
 * `OnSaveClick` checks the two texts, reads each combo's selected `Tag` and sends a new draft
 * entry to the manager's `UpdateEntry` or `AddEntry`. The dialog closes with `DialogResult = true`
 * only when the manager reports success.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// 墨鼠CAD 词库条目编辑与新增弹窗 (WPF)
    /// </summary>
    public class GlossaryEntryEditWindow : Window
    {
        private static readonly SolidColorBrush AccentBrush = new SolidColorBrush(Color.FromRgb(255, 84, 10)); // 墨鼠橙 #FF540A
        private static readonly SolidColorBrush BorderBrushColor = new SolidColorBrush(Color.FromRgb(213, 217, 205)); // #D5D9CD
        private static readonly SolidColorBrush TextDarkBrush = new SolidColorBrush(Color.FromRgb(17, 20, 17)); // #111411
        private static readonly SolidColorBrush TextMutedBrush = new SolidColorBrush(Color.FromRgb(104, 109, 104)); // #686D68

        /// <summary>
        /// Null in add mode; in edit mode it supplies the initial field values and the
        /// `CompositeKey` used to locate the entry on save.
        /// </summary>
        private readonly LocalGlossaryEntry _originalEntry;
        /// <summary>
        /// Fixed once in the constructor, so the dialog cannot switch between add and edit mode
        /// after it is built.
        /// </summary>
        private readonly bool _isEdit;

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

            Title = _isEdit ? "墨鼠CAD · 编辑词库条目" : "墨鼠CAD · 新增词库条目";
            Width = 480;
            Height = 490;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.White;

            // One vertical stack holds every control in order; it becomes the window's `Content`
            // at the end of the constructor.
            var pan = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

            // Header
            pan.Children.Add(new TextBlock
            {
                Text = _isEdit ? "修改术语复合键或译文；编辑后将自动标记待同步" : "添加专业术语到本地字库，优先参与极速本地匹配",
                FontSize = 12,
                Foreground = TextMutedBrush,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // Source Text
            pan.Children.Add(CreateLabel("原文 (Source Text) * :"));
            // Edit mode copies the stored source text as is; trimming happens only when saving.
            _txtSource = new TextBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 12),
                Text = _isEdit ? _originalEntry.SourceText : string.Empty
            };
            pan.Children.Add(_txtSource);

            // Target Text
            pan.Children.Add(CreateLabel("译文 (Translated Text) * :"));
            _txtTarget = new TextBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 12),
                Text = _isEdit ? _originalEntry.TranslatedText : string.Empty
            };
            pan.Children.Add(_txtTarget);

            // Langs Grid (左右两列排版)
            var gridLang = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Star, 16 px, star: the two language panels share the width equally, and the fixed
            // middle column is only a gutter, which is why the panels go into columns 0 and 2.
            gridLang.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridLang.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            gridLang.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Source Lang
            var pnlLang1 = new StackPanel();
            pnlLang1.Children.Add(CreateLabel("源语言:"));
            // Only the source combo gets the `auto` item, so when the text is blank
            // `SelectComboLang` falls back to index 0, which is `auto` here and `en` for the
            // target combo.
            _cboSourceLang = BuildLangCombo(true);
            SelectComboLang(_cboSourceLang, _isEdit ? _originalEntry.SourceLang : "en");
            pnlLang1.Children.Add(_cboSourceLang);
            Grid.SetColumn(pnlLang1, 0);
            gridLang.Children.Add(pnlLang1);

            // Target Lang
            var pnlLang2 = new StackPanel();
            pnlLang2.Children.Add(CreateLabel("目标语言:"));
            _cboTargetLang = BuildLangCombo(false);
            SelectComboLang(_cboTargetLang, _isEdit ? _originalEntry.TargetLang : "zh-cn");
            pnlLang2.Children.Add(_cboTargetLang);
            Grid.SetColumn(pnlLang2, 2);
            gridLang.Children.Add(pnlLang2);

            pan.Children.Add(gridLang);

            // Domain
            pan.Children.Add(CreateLabel("行业领域:"));
            _cboDomain = new ComboBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The `Tag` of each item is the value that is saved, while `Content` is display text
            // only.
            _cboDomain.Items.Add(new ComboBoxItem { Content = "通用工程 (general)", Tag = "general" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "机械工程 (mechanical)", Tag = "mechanical" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "土木建筑 (civil)", Tag = "civil" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "暖通给排水 (hvac)", Tag = "hvac" });
            _cboDomain.Items.Add(new ComboBoxItem { Content = "电气自动化 (electrical)", Tag = "electrical" });
            // Domains from existing entries are appended after the built-in ones. If reading the
            // glossary throws, the empty catch keeps only the five built-in domains.
            try
            {
                var allDomains = LocalGlossaryManager.Instance.GetAllEntries();
                // The set starts with the built-in tags and compares without regard to case, so
                // `Civil` or ` CIVIL ` in an entry adds no second item.
                var domainSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "general", "mechanical", "civil", "hvac", "electrical" };
                foreach (var entry in allDomains)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Domain))
                    {
                        // The tag is trimmed and lower-cased while the display keeps the entry's
                        // own casing. For example, `Marine ` gives the tag `marine` and the
                        // display `现有行业: Marine`.
                        string dTrimmed = entry.Domain.Trim().ToLowerInvariant();
                        if (!domainSet.Contains(dTrimmed))
                        {
                            domainSet.Add(dTrimmed);
                            _cboDomain.Items.Add(new ComboBoxItem { Content = $"现有行业: {entry.Domain.Trim()}", Tag = dTrimmed });
                        }
                    }
                }
            }
            catch { }
            // Runs after the extra domains are added, so a stored custom domain can match an item
            // loaded from the glossary instead of creating a duplicate.
            SelectComboDomain(_cboDomain, _isEdit ? _originalEntry.Domain : "general");
            pan.Children.Add(_cboDomain);

            // Enabled
            _chkEnabled = new CheckBox
            {
                Content = "启用此条目 (参与 CAD 翻译优先匹配)",
                FontSize = 13,
                IsChecked = _isEdit ? _originalEntry.IsEnabled : true,
                Margin = new Thickness(0, 0, 0, 20)
            };
            pan.Children.Add(_chkEnabled);

            // Buttons
            var pnlBtns = new StackPanel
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
            // Closes without setting `DialogResult`, so a `ShowDialog` caller receives false and
            // nothing is saved.
            btnCancel.Click += (s, e) => Close();
            pnlBtns.Children.Add(btnCancel);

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
            // `IsDefault` makes Enter trigger this same handler.
            btnSave.Click += OnSaveClick;
            pnlBtns.Children.Add(btnSave);

            pan.Children.Add(pnlBtns);
            Content = pan;
            // Applied last, after `Content` holds the full control tree.
            BrandWindowStyle.Apply(this, addHeader: true);
        }

        private static TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = TextDarkBrush,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// The built-in items come first, in a fixed order, so index 0 is `auto` when `includeAuto`
        /// is true and `en` otherwise.
        /// </summary>
        private static ComboBox BuildLangCombo(bool includeAuto)
        {
            var cbo = new ComboBox
            {
                Height = 32,
                FontSize = 13,
                BorderBrush = BorderBrushColor
            };
            if (includeAuto)
            {
                cbo.Items.Add(new ComboBoxItem { Content = "自动识别 (auto)", Tag = "auto" });
            }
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
                // This reads the glossary again on each call, so building the two language combos
                // reads it twice in addition to the domain read.
                var allLangs = LocalGlossaryManager.Instance.GetAllEntries();
                // `auto` is in the seed set for both combos, so an entry language that normalizes
                // to `auto` never adds an item, even to the target combo that has no `auto` item.
                var langSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "auto", "en", "zh-cn", "ru", "ja", "ko", "de", "fr", "es" };
                foreach (var entry in allLangs)
                {
                    if (!string.IsNullOrWhiteSpace(entry.SourceLang))
                    {
                        // Source and target languages of every entry are merged into one list, so
                        // both combos offer the same set of extra languages.
                        string normSl = LocalGlossaryEntry.NormalizeLang(entry.SourceLang);
                        if (!langSet.Contains(normSl))
                        {
                            langSet.Add(normSl);
                            // The display shows the entry's trimmed text while the tag holds the
                            // `NormalizeLang` result. Selection and saving both use the tag.
                            cbo.Items.Add(new ComboBoxItem { Content = $"现有语言: {entry.SourceLang.Trim()}", Tag = normSl });
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(entry.TargetLang))
                    {
                        string normTl = LocalGlossaryEntry.NormalizeLang(entry.TargetLang);
                        if (!langSet.Contains(normTl))
                        {
                            langSet.Add(normTl);
                            cbo.Items.Add(new ComboBoxItem { Content = $"现有语言: {entry.TargetLang.Trim()}", Tag = normTl });
                        }
                    }
                }
            }
            catch { }
            return cbo;
        }

        /// <summary>
        /// Guarantees a selection: blank input selects index 0, a match on the normalized tag
        /// selects that item, and anything else is appended as a new item and selected.
        /// </summary>
        private static void SelectComboLang(ComboBox cbo, string lang)
        {
            if (string.IsNullOrWhiteSpace(lang))
            {
                if (cbo.Items.Count > 0) cbo.SelectedIndex = 0;
                return;
            }
            string lTrimmed = lang.Trim();
            // The value is normalized with the same `NormalizeLang` used for the tags of
            // glossary-derived items, so a stored language matches its existing item, compared
            // without regard to case.
            string norm = LocalGlossaryEntry.NormalizeLang(lTrimmed);
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                if (cbo.Items[i] is ComboBoxItem item)
                {
                    string itemTag = item.Tag as string;
                    if (string.Equals(itemTag, norm, StringComparison.OrdinalIgnoreCase))
                    {
                        cbo.SelectedIndex = i;
                        return;
                    }
                }
            }
            // 未匹配时动态新增自定义语言项并选中
            var newItem = new ComboBoxItem { Content = $"现有语言: {lTrimmed}", Tag = norm };
            // A stored language missing from the list, such as ` pt `, becomes a new item showing
            // `pt` with the normalized tag. Saving then writes that tag rather than the defaults.
            cbo.Items.Add(newItem);
            cbo.SelectedItem = newItem;
        }

        /// <summary>
        /// Works like `SelectComboLang`, but a blank domain becomes `general`, and the tag is made
        /// by trimming and lower-casing rather than by `NormalizeLang`.
        /// </summary>
        private static void SelectComboDomain(ComboBox cbo, string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) domain = "general";
            string domTrimmed = domain.Trim();
            string domTag = domTrimmed.ToLowerInvariant();
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                if (cbo.Items[i] is ComboBoxItem item)
                {
                    string itemTag = item.Tag as string;
                    if (string.Equals(itemTag, domTag, StringComparison.OrdinalIgnoreCase))
                    {
                        cbo.SelectedIndex = i;
                        return;
                    }
                }
            }
            // 动态新增自定义领域项，保证精确提交和显示
            var newItem = new ComboBoxItem { Content = $"现有行业: {domTrimmed}", Tag = domTag };
            cbo.Items.Add(newItem);
            cbo.SelectedItem = newItem;
        }

        /// <summary>
        /// Falls back to `defaultVal` only when there is no combo, no selected `ComboBoxItem`, or a
        /// null `Tag`.
        /// </summary>
        private static string GetTag(ComboBox cbo, string defaultVal)
        {
            if (cbo == null) return defaultVal;
            if (cbo.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                return item.Tag.ToString();
            }
            return defaultVal;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Both texts are trimmed before the checks and before saving, so a value that is only
            // spaces fails validation and stray edge spaces are never stored.
            string src = _txtSource.Text.Trim();
            string tgt = _txtTarget.Text.Trim();

            // The source is checked before the target, and focus moves to the first empty field.
            // The dialog stays open so the user can correct it.
            if (string.IsNullOrWhiteSpace(src))
            {
                BrandMessageBox.Show("请输入术语原文。", "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                _txtSource.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(tgt))
            {
                BrandMessageBox.Show("请输入术语译文。", "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                _txtTarget.Focus();
                return;
            }

            // In edit mode the fallbacks are the original entry's values, otherwise the same
            // defaults the constructor preselects.
            string lSrc = GetTag(_cboSourceLang, _isEdit && _originalEntry != null ? _originalEntry.SourceLang : "en");
            string lTgt = GetTag(_cboTargetLang, _isEdit && _originalEntry != null ? _originalEntry.TargetLang : "zh-cn");
            string dom = GetTag(_cboDomain, _isEdit && _originalEntry != null ? _originalEntry.Domain : "general");
            // A null, indeterminate check state is saved as disabled.
            bool isEnabled = _chkEnabled.IsChecked ?? false;

            // A fresh entry object is built, so `_originalEntry` is never changed here. Only the
            // fields set below are given.
            var draft = new LocalGlossaryEntry
            {
                SourceText = src,
                TranslatedText = tgt,
                SourceLang = lSrc,
                TargetLang = lTgt,
                Domain = dom,
                IsEnabled = isEnabled
            };

            GlossaryOpResult result;
            if (_isEdit)
            {
                // The entry is looked up by its original `CompositeKey`, so an edit can change the
                // source text and languages that the key is based on.
                result = LocalGlossaryManager.Instance.UpdateEntry(_originalEntry.CompositeKey, draft);
            }
            else
            {
                result = LocalGlossaryManager.Instance.AddEntry(draft);
            }

            // On failure the manager's message is shown with a mode-specific title, and the dialog
            // stays open with the user's input kept.
            if (!result.Success)
            {
                BrandMessageBox.Show(result.ErrorMessage, _isEdit ? "修改失败" : "新增失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting `DialogResult` before `Close` lets a `ShowDialog` caller tell a successful
            // save apart from cancel or the window's close button.
            DialogResult = true;
            Close();
        }
    }
}
