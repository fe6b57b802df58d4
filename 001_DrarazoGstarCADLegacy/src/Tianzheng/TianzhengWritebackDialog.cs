/*
 * Shows a resizable review window over a Tianzheng writeback plan, one editable grid row per
 * non-null plan item, with the candidates drawn in the CAD view by TianzhengCandidateOverlay. Rows
 * and the _items list are built in the same order and stay parallel by index, which the confirm
 * step depends on. The optional model step first asks for a quote, then runs a correction job only
 * after the user agrees, and fills the suggestion fields only. Adopting copies suggestions into
 * the confirmed text, skipping rows the user edited by hand. Confirm pushes the chosen entity
 * types onto the source items and hands the ticks, texts and layer name to
 * TianzhengConfirmedPlanBuilder, closing with true only when it accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Network;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng;

/// <summary>
/// Review window for the recognised stroke-text candidates. The user ticks the rows to write,
/// corrects their text and entity type, may ask the model for OCR corrections, and confirms.
/// ConfirmedPlan is set only when the dialog closes with true.
/// </summary>
public sealed class TianzhengWritebackDialog : Window
{
    private readonly TianzhengWritebackPlan _plan;
    private readonly DrarazoApiClient _apiClient;
    /// <summary>
    /// Row models in the same order as _items; the index of a row is the index of its source item.
    /// </summary>
    private readonly List<TianzhengDialogItemModel> _rows;
    /// <summary>The source items in row order; plan.Items is replaced by the confirm step.</summary>
    private readonly List<TianzhengWritebackItem> _items;
    /// <summary>
    /// Bound to _rows; every button handler commits the pending edit before it reads row values.
    /// </summary>
    private readonly DataGrid _grid;
    /// <summary>
    /// Its text, as edited, is passed to TryConfirm as the backup layer name.
    /// </summary>
    private readonly TextBox _layerBox;
    private readonly TextBlock _statusText;
    /// <summary>
    /// Kept as a field so SuggestAsync can turn it off while a request runs and back on in its
    /// finally block.
    /// </summary>
    private readonly Button _suggestButton;

    /// <summary>
    /// When set, this is the same plan object passed to the constructor, after TryConfirm accepted
    /// it.
    /// </summary>
    public TianzhengWritebackPlan? ConfirmedPlan { get; private set; }

    /// <summary>
    /// The plan is required. The API client may be null, in which case the suggestion button starts
    /// disabled.
    /// </summary>
    public TianzhengWritebackDialog(TianzhengWritebackPlan plan, DrarazoApiClient apiClient)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _apiClient = apiClient;
        // A null item list counts as empty and null entries are dropped, so _items can be shorter
        // than plan.Items. That is why rows index into _items and not into plan.Items.
        _items = (plan.Items ?? new List<TianzhengWritebackItem>()).Where(i => i != null).ToList();
        // Only green results start ticked; yellow and red rows need a look first.
        _rows = _items.Select(i => new TianzhengDialogItemModel
        {
            CandidateId = i.CandidateId,
            RawOcrText = i.RawOcrText,
            ConfirmedText = i.ConfirmedText,
            IsSelected = TianzhengRecognitionApplier.DefaultSelected(i.RecognitionStatus),
            Width = i.Width,
            Height = i.Height,
            StrokeCount = i.StrokeHandles?.Count ?? 0,
            SourceLayer = i.SourceLayer,
            TargetType = i.EntityType,
            RecognitionStatus = i.RecognitionStatus,
            RawItem = i
        }).ToList();

        Title = "墨鼠天正 · 线条字置换审查";
        Width = 980;
        Height = 640;
        MinWidth = 720;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanResize;
        FontFamily = new FontFamily("Microsoft YaHei");
        // The top and bottom panels are docked before the grid is added last, so the grid fills
        // the space left between them.
        var root = new DockPanel { Margin = new Thickness(18, 12, 18, 14) };

        var top = new StackPanel();
        top.Children.Add(new TextBlock
        {
            Text = string.Format("共 {0} 条候选。勾选要写回的条目并核对“确认文字”；绿色为高可信，黄色待看，红色默认不写。选中一行会在图中以橙色框标出。", _rows.Count),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        // The long-stroke warning appears only when the plan ignored at least one stroke.
        if (plan.IgnoredLongStrokeCount > 0)
        {
            top.Children.Add(new TextBlock
            {
                Text = string.Format("注意：{0} 笔超长线未参与识别，请检查它们是否属于字形笔画；它们不会被移动。", plan.IgnoredLongStrokeCount),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(BrandWindowStyle.ColorBrand),
                Margin = new Thickness(0, 0, 0, 6)
            });
        }
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        // Starts disabled when no API client was given.
        _suggestButton = new Button { Content = "模型找补", Margin = new Thickness(8, 0, 0, 0), IsEnabled = apiClient != null };
        _suggestButton.Click += async (_, _) => await SuggestAsync();
        var adopt = new Button { Content = "采用建议", Margin = new Thickness(8, 0, 0, 0) };
        adopt.Click += (_, _) => AdoptSuggestions();
        // IsDefault lets Enter run Confirm.
        var confirm = new Button { Content = "确认置换", Margin = new Thickness(8, 0, 0, 0), IsDefault = true, Background = new SolidColorBrush(BrandWindowStyle.ColorBrand), Foreground = Brushes.White };
        confirm.Click += (_, _) => Confirm();
        // IsCancel lets Esc close the window, and ConfirmedPlan stays null.
        var cancel = new Button { Content = "取消", Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        buttons.Children.Add(_suggestButton);
        buttons.Children.Add(adopt);
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);
        bottom.Children.Add(buttons);
        var layerRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        layerRow.Children.Add(new TextBlock { Text = "原笔画备份层：", VerticalAlignment = VerticalAlignment.Center });
        // Starts with the plan's backup layer name. The user may change it before confirming.
        _layerBox = new TextBox { Text = plan.BackupLayerName, Width = 180, Padding = new Thickness(6, 4, 6, 4) };
        layerRow.Children.Add(_layerBox);
        _statusText = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        layerRow.Children.Add(_statusText);
        bottom.Children.Add(layerRow);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 30,
            Background = Brushes.White,
            ItemsSource = _rows
        };
        // The PropertyChanged trigger writes a tick to IsSelected at once, rather than when the
        // row loses focus.
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "写回", Binding = new Binding("IsSelected") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(48) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "分级", Binding = new Binding("StatusDesc"), IsReadOnly = true, Width = new DataGridLength(80) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "OCR 原文", Binding = new Binding("RawOcrText"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Held in a variable so the CellEditEnding handler can tell edits to this column apart
        // from the others.
        var confirmedColumn = new DataGridTextColumn { Header = "确认文字", Binding = new Binding("ConfirmedText"), Width = new DataGridLength(1.4, DataGridLengthUnitType.Star) };
        _grid.Columns.Add(confirmedColumn);
        _grid.Columns.Add(new DataGridTextColumn { Header = "模型建议", Binding = new Binding("ModelSuggestionDisplay"), IsReadOnly = true, Width = new DataGridLength(1.4, DataGridLengthUnitType.Star) });
        // The choices are the TianzhengTargetEntityType members, DBText and MText. The chosen
        // value is copied to the source item only in Confirm.
        _grid.Columns.Add(new DataGridComboBoxColumn { Header = "类型", SelectedItemBinding = new Binding("TargetType"), ItemsSource = Enum.GetValues(typeof(TianzhengTargetEntityType)), Width = new DataGridLength(80) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "尺寸", Binding = new Binding("DimensionDesc"), IsReadOnly = true, Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "笔画", Binding = new Binding("StrokesDesc"), IsReadOnly = true, Width = new DataGridLength(56) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "图层", Binding = new Binding("SourceLayer"), IsReadOnly = true, Width = new DataGridLength(90) });
        // A committed edit of the confirmed text is the user's word; adopting suggestions skips it.
        _grid.CellEditEnding += (_, e) =>
        {
            // Only committed edits count. A cancelled edit leaves the flag as it was, and nothing
            // shown here clears it once set.
            if (e.Column == confirmedColumn && e.EditAction == DataGridEditAction.Commit && e.Row.Item is TianzhengDialogItemModel row)
                row.HasManualConfirmationEdit = true;
        };
        _grid.SelectionChanged += (_, _) =>
        {
            // With single selection there is at most one row to highlight. When nothing is
            // selected, the overlay gets a null id.
            var row = _grid.SelectedItem as TianzhengDialogItemModel;
            if (row != null) _grid.ToolTip = row.ModelReason;
            TianzhengCandidateOverlay.Show(_items, row?.CandidateId);
        };
        root.Children.Add(_grid);
        Content = root;
        BrandWindowStyle.Apply(this, true);
        // Once the window has loaded, every candidate is drawn with none highlighted.
        Loaded += (_, _) => TianzhengCandidateOverlay.Show(_items, null);
    }

    /// <summary>
    /// Sends the rows that are not green and have text to the paid OCR correction. The quote is
    /// shown first and nothing is charged unless the user agrees; suggestions only fill the
    /// suggestion column.
    /// </summary>
    private async Task SuggestAsync()
    {
        // The token is read again on each click and copied onto the client, so a login made while
        // the dialog is open is picked up.
        var token = DrarazoAuth.GetToken();
        if (string.IsNullOrEmpty(token))
        {
            _statusText.Text = "请先 MSLOGIN 登录，再使用模型找补。";
            return;
        }
        _apiClient.AuthToken = token;
        // Commits a half-typed cell so TextOf sees the text the user just typed.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Review, Reject and Failed rows qualify, as long as they have text. For example, a yellow
        // row with a blank confirmed text and raw text "门" is sent as "门"; a green row is never
        // sent.
        var targets = _rows
            .Where(r => r.RecognitionStatus != TianzhengRecognitionStatus.AutoAccept && !string.IsNullOrWhiteSpace(TextOf(r)))
            .ToList();
        if (targets.Count == 0)
        {
            _statusText.Text = "没有需要找补的候选。";
            return;
        }
        // Prevents a second quote or job from starting while this one is pending.
        _suggestButton.IsEnabled = false;
        try
        {
            // Tianzheng drawings are architectural, hence the building/civil domain.
            var quote = await _apiClient.GetOcrCorrectionQuoteAsync(new OcrCorrectionQuoteRequestPayload
            {
                domain = "civil",
                items = targets.Select(r => new ApiItemPayload { item_id = r.CandidateId, text = TextOf(r) }).ToList()
            });
            // The job is created only on Yes; any other answer ends here with nothing charged.
            if (BrandMessageBox.Show(string.Format("模型找补 {0} 条候选，预估消耗 {1} 积分（按实际结果结算）。是否继续？", targets.Count, quote.quoted_points),
                "墨鼠天正 · 模型找补", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                _statusText.Text = "已取消模型找补。";
                return;
            }
            // The job refers to the quoted items by quote id and tags them with the plan's
            // DrawingId.
            var job = await _apiClient.CreateOcrCorrectionJobAsync(new OcrCorrectionJobRequestPayload { quote_id = quote.quote_id, drawing_fingerprint = _plan.DrawingId });
            int count = 0;
            foreach (var result in job.items ?? new List<OcrCorrectionResultItemData>())
            {
                // Results are matched to rows by candidate id, ignoring case. Ids that match no
                // row are skipped, and with duplicate ids only the first row gets the result.
                var row = _rows.FirstOrDefault(r => string.Equals(r.CandidateId, result.item_id, StringComparison.OrdinalIgnoreCase));
                if (row == null) continue;
                // Only the suggestion fields change; ConfirmedText is left for AdoptSuggestions.
                row.ModelSuggestion = result.suggested_text;
                row.ModelRisk = result.risk;
                row.ModelReason = result.reason;
                count++;
            }
            // A refresh is refused while a cell is still being edited.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            _grid.Items.Refresh();
            // The count is the number of results matched to a row, whether or not the suggested
            // text is empty.
            _statusText.Text = count > 0
                ? string.Format("模型给出 {0} 条建议，核对后可点“采用建议”。", count)
                : "模型未给出建议。" + (job.error ?? string.Empty);
        }
        catch (Exception ex)
        {
            // A failed quote or job shows in the status line instead of escaping the click
            // handler.
            _statusText.Text = "模型找补失败：" + ex.Message;
        }
        finally
        {
            _suggestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A whitespace-only confirmed text falls back to the raw OCR text. For example, "  " and "A1"
    /// give "A1".
    /// </summary>
    private static string TextOf(TianzhengDialogItemModel row)
        => string.IsNullOrWhiteSpace(row.ConfirmedText) ? row.RawOcrText : row.ConfirmedText;

    /// <summary>Copies each suggestion into the confirmed text, except on rows the user edited.</summary>
    private void AdoptSuggestions()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        int count = 0;
        // Rows with no suggestion, or whose confirmed text was committed by hand, keep their
        // current text.
        foreach (var row in _rows.Where(r => !string.IsNullOrWhiteSpace(r.ModelSuggestion) && !r.HasManualConfirmationEdit))
        {
            // Trimmed before it is copied. The filter above guarantees the suggestion is not null
            // here.
            row.ConfirmedText = row.ModelSuggestion!.Trim();
            count++;
        }
        _grid.Items.Refresh();
        _statusText.Text = string.Format("已采用 {0} 条建议（手动改过的行保持不变）。", count);
    }

    private void Confirm()
    {
        // Commits the cell being edited so its value is included in the lists below.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // The types are copied before validation, so the source items carry the chosen types even
        // when TryConfirm refuses.
        foreach (var row in _rows) row.RawItem.EntityType = row.TargetType;
        // Both lists follow _rows order, which matches _items index for index. The backup mode is
        // passed on unchanged from the plan.
        if (!TianzhengConfirmedPlanBuilder.TryConfirm(_plan, _items,
            _rows.Select(r => r.IsSelected).ToList(), _rows.Select(r => r.ConfirmedText).ToList(),
            _layerBox.Text, _plan.BackupMode, out string error))
        {
            // On refusal the dialog stays open so the user can correct the rows.
            BrandMessageBox.Show(error, "墨鼠天正 · 无法置换", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ConfirmedPlan = _plan;
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = true;
    }
}
