/*
 * Shows the weight of a given volume of metal for each material in the settings list, as the user
 * enters specific gravities. Each material gets a stepper and a weight label, tracked together in
 * a row object. Changing a stepper, setting the volume or pressing reset all recompute the labels
 * through one weight formula. A right click reported by the mouse receiver closes the dialog with
 * OK, and GetWeightLines turns the current rows into formatted result lines. The receiver is
 * enabled only between Shown and Closed.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using LorleLix.Common.Input;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using Rhino.UI;

namespace LorleLix.Subcommands.MetalWeight;

/// <summary>
///     メタルウェイト計算ダイアログ
/// 
/// UI構成:
///  - 各材質行に「比重入力 / 計算済みの重さ(g) / 単位ラベル」を表示
///  - 右クリックでダイアログを閉じる
///  - リセットボタンで比重入力を初期化
/// </summary>
public class MetalWeightDialog : SettingsDialog<MetalWeightSettings>
{
    /// <summary>材質ごとの入力行を保持しておくリスト (UI更新・出力で使用)</summary>
    private readonly List<MaterialInputRow> materialRows = [];

    /// <summary>
    /// Enabled only while the dialog is shown, so right clicks before showing or after closing are
    /// ignored.
    /// </summary>
    private readonly MouseClickReceiver rightClickReceiver;
    /// <summary>
    /// Set once a close has been queued, so several right clicks lead to at most one Close call.
    /// </summary>
    private bool isClosing;
    /// <summary>
    /// Volume in cubic centimetres. It stays 0 until SetVolume is called, so every weight first
    /// reads 0.00.
    /// </summary>
    private double volumeCm3;

    public MetalWeightDialog(string title) : base(title)
    {
        // デフォルトでリセットボタンがダイアログに追加されているので、クリックイベントを処理します
        ResetButton.Click += (_, _) => ResetValues();

        // Initialize right click receiver
        rightClickReceiver = new MouseClickReceiver(MouseButton.Right);
        rightClickReceiver.Clicked += RightClickReceiver_Clicked;
        rightClickReceiver.Enabled = false; // Will be enabled when dialog is shown

        // メインのコンテンツを作成
        var materialsTable = CreateMaterialsTable();

        var contentLayout = new TableLayout
        {
            Padding = new Padding(5),
            Spacing = new Size(5, 5),
            Rows =
            {
                new TableRow(materialsTable),
                new TableRow(ButtonsLayout)
            }
        };

        Content = contentLayout; // メインコンテンツを割り当て

        // ダイアログが表示されたときに右クリック受信を有効化します
        Shown += (_, _) =>
        {
            isClosing = false;
            rightClickReceiver.Enabled = true;
        };

        // ダイアログが閉じられたときの安全に右クリック受信をクリーンアップ
        Closed += (_, _) =>
        {
            rightClickReceiver.Enabled = false;
            rightClickReceiver.Clicked -= RightClickReceiver_Clicked;
        };
    }

    /// <summary>
    /// Rows are built in the constructor, so calling this at any point afterwards updates every
    /// label.
    /// </summary>
    public void SetVolume(double volumeCm3)
    {
        this.volumeCm3 = volumeCm3;

        // 体積変更後に各行の重表示を更新
        foreach (var row in materialRows)
            UpdateRowWeight(row);
    }

    /************************
     * UIの構築
     ************************/
    private TableLayout CreateMaterialsTable()
    {
        // ヘッダーの構築
        var table = new TableLayout
        {
            Spacing = new Size(6, 4),
            Rows =
            {
                new TableRow(
                    new Label { Text = StringLocalizer.Localize("{MetalWeightMaterialLabel}") },
                    new TableCell(CreateSpacerLabel()),
                    new Label { Text = StringLocalizer.Localize("{MetalWeightSpecificGravityLabel}") },
                    new TableCell(CreateSpacerLabel()),
                    new Label { Text = StringLocalizer.Localize("{MetalWeightGramDisplayLabel}"), TextAlignment = TextAlignment.Right },
                    new Label { Text = string.Empty })
            }
        };

        // 行を追加
        foreach (var material in MetalWeightSettings.Materials)
        {
            // Null, empty or whitespace names become a blank row with six empty cells matching the
            // header columns. Such rows get no entry in materialRows.
            if (string.IsNullOrWhiteSpace(material))
            {
                // 空白行
                table.Rows.Add(new TableRow(
                    new Label { Text = string.Empty },
                    new TableCell(CreateSpacerLabel()),
                    new Label { Text = string.Empty },
                    new TableCell(CreateSpacerLabel()),
                    new Label { Text = string.Empty },
                    new Label { Text = string.Empty }));
            }
            else
            {
                AddMaterialRow(table, material);
            }
        }

        return table;
    }

    private void AddMaterialRow(TableLayout table, string material)
    {
        // 比重入力用のステッパを作成し、初期値はゼロにしておく
        var gravityInput = new NumericStepper
        {
            MinValue = MetalWeightSettings.SpecificGravityMin,
            MaxValue = MetalWeightSettings.SpecificGravityMax,
            DecimalPlaces = MetalWeightSettings.SpecificGravityDecimalPlaces,
            Increment = MetalWeightSettings.SpecificGravityIncrement,
            Value = MetalWeightSettings.SpecificGravityDefault
        };

        // 重さ表示用ラベルを作成（右寄せ）
        var weightLabel = new Label { Text = string.Empty, TextAlignment = TextAlignment.Right };

        // 入力－表示を管理する入力オブジェクト
        var row = new MaterialInputRow
        {
            Material = material,
            SpecificGravityInput = gravityInput,
            WeightLabel = weightLabel
        };

        // Only real materials are added here, so ResetValues, SetVolume and GetWeightLines see
        // only material rows.
        materialRows.Add(row);

        // 比重を変更したらリアルタイムで重さを更新
        gravityInput.ValueChanged += (_, _) => UpdateRowWeight(row);

        // Cells follow the header order: name, spacer, gravity, spacer, weight label (which takes
        // any extra width) and unit.
        table.Rows.Add(new TableRow(
            new Label { Text = material },
            new TableCell(CreateSpacerLabel()),
            gravityInput,
            new TableCell(CreateSpacerLabel()),
            new TableCell(weightLabel, true),
            new Label { Text = StringLocalizer.Localize("{MetalWeightGramUnit}"), TextAlignment = TextAlignment.Right }
        ));

        // Fills the label at once. With the default gravity of 0 it shows 0.00.
        UpdateRowWeight(row);
    }

    private Label CreateSpacerLabel()
    {
        return new Label
        {
            Text = string.Empty,
            Width = MetalWeightSettings.SpacerWidth // ラベル間の水平スペースとして使用する幅 24px
        };
    }

    /************************
     * インタラクションL＆ヘルパー
     ************************/
    private void RightClickReceiver_Clicked(object sender, MouseCallbackEventArgs e)
    {
        // Checked here and again inside the queued callback, because several clicks can be queued
        // before the first callback runs.
        if (isClosing) return;

        // The close is queued onto the UI thread instead of being done inside the mouse callback.
        Application.Instance.AsyncInvoke(() =>
        {
            if (isClosing || IsDisposed)
                return;

            isClosing = true;
            rightClickReceiver.Enabled = false;
            // A right click closes with OK, the same result as accepting the dialog.
            Close(DialogResult.Ok);
        });
    }

    /// <summary>
    /// すべての比重入力をデフォルト値（ゼロ）にリセット
    /// </summary>
    private void ResetValues()
    {
        foreach (var row in materialRows)
            row.SpecificGravityInput.Value = MetalWeightSettings.SpecificGravityDefault;
    }

    /// <summary>
    /// 行の表示を更新（入力比重をもとに計算して表示）
    /// </summary>
    private void UpdateRowWeight(MaterialInputRow row)
    {
        var weight = CalculateWeight(row.SpecificGravityInput.Value);
        // Shown to two decimals; a volume of 1.25 cm³ with gravity 10.4 shows 13.00.
        row.WeightLabel.Text = $"{weight:F2}";
    }

    /// <summary>
    /// 体積Vで指定した体積に比重を掛けて重さを算出
    /// </summary>
    /// <param name="specificGravity">比重</param>
    /// <returns>重さ (g)</returns>
    private double CalculateWeight(double specificGravity)
    {
        if (specificGravity <= 0) // 比重が0以下の場合は0を返す
            return 0;
        // Specific gravity is grams per cm³, so volume times gravity gives grams; e.g. 2.5 cm³ at
        // 19.3 gives 48.25 g.
        return volumeCm3 * specificGravity;
    }

    /// <summary>
    /// 各材質ごとの結果行を返す
    /// </summary>
    public IEnumerable<string> GetWeightLines()
    {
        // This method uses yield, so the values are read when the caller enumerates the result,
        // not when the method is called.
        foreach (var row in materialRows)
        {
            var gravity = row.SpecificGravityInput.Value;
            var weight = CalculateWeight(gravity);

            // The format string receives material as {0}, volume in mm³ as {1} and weight as {2};
            // blank spacer entries produce no line.
            yield return string.Format(StringLocalizer.Localize("{MetalWeightResultLine}"), row.Material, volumeCm3 * 1000, weight);
        }
    }

    /************************
     * 内部データクラス
     ************************/
    private sealed class MaterialInputRow
    {
        public string Material { get; set; }

        /// <summary>
        /// The null! initializer only quiets nullable warnings; AddMaterialRow always sets both
        /// controls.
        /// </summary>
        public NumericStepper SpecificGravityInput { get; set; } = null!;

        public Label WeightLabel { get; set; } = null!;
    }
}
