/*
 * Opens a single shared window that lists the document's gems grouped by kind and diameter, and
 * highlights the gems of a selected row in the viewports. Static fields hold that window, its
 * highlight conduit, the pending refresh token source and the document it belongs to. Running the
 * command again for the same document only refreshes the rows and raises the window. While the
 * window is open, object add, delete, undelete and replace events in that document schedule a
 * debounced rebuild of the report. Closing the window unhooks those events, cancels any pending
 * refresh, disables the conduit and clears the static state.
 */
using System.Threading;
using System.Threading.Tasks;
using LorleLix.Common.Commands;
using LorleLix.Common.Settings;
using LorleLix.Common.Storage;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;

namespace LorleLix.Subcommands.GemReport;

/// <summary>
/// GemReport コマンド
/// Gemオブジェクトの一覧をウインドウで表示します。
/// 一行選択すると、該当するGemオブジェクトがハイライト表示されます。
/// </summary>
public class GemReportCommand : CommandBase
{
    /// <summary>同時に一つのレポート表示を保持するため、ウインドウをstaticで管理</summary>
    private static GemReportWindow currentWindow;
    /// <summary>GemReportエントリ選択時にハイライト表示を管理するConduitを保持するstatic</summary>
    private static GemReportConduit currentConduit;
    /// <summary>デバウンス処理用のCancellationTokenSource</summary>
    private static CancellationTokenSource currentDebounceCts;
    /// <summary>RhinoDocのイベント登録用に保持するstatic参照</summary>
    private static RhinoDoc currentDoc;

    public override string EnglishName => "JTGemReport";

    /// <summary>コマンド実行のエントリポイント</summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // ライセンスチェック
        if (!CheckLicense())
            return Result.Cancel;

        // ドキュメントからGemオブジェクトを取得し、レポート用エントリを構築
        var entries = GemReportBuilder.Build(GemDataStorage.IterateGems(doc));

        // A window opened for another document is closed first: its Closing handler unhooks it
        // from that document and clears it, so a new one is opened for this one below.
        if (currentWindow is { IsDisposed: false } && currentDoc != doc)
            currentWindow.Close();

        // すでにウインドウが表示中の場合は、内容のみ差し替えて前面に持ってきて終了
        if (currentWindow is { IsDisposed: false })
        {
            currentWindow.SetReport(entries);
            currentWindow.BringToFront();
            currentWindow.Focus();
            return Result.Success;
        }

        // 新規ウインドウを作成し表示
        currentDoc = doc;
        var window = new GemReportWindow(entries);
        SettingsDialogStateManager.EnableLocationMemory(window, "GemReportWindow");
        currentWindow = window;
        // This local is captured by DebouncedSetReport and replaced on each call. It starts null,
        // so the first event has nothing to cancel.
        CancellationTokenSource debounceCts = null;
        currentDebounceCts = debounceCts;
        // Milliseconds that must pass after the last document change before the report is rebuilt.
        var debounceMs = 50;

        // The conduit is enabled at once but draws nothing until a row is selected, because
        // Highlight starts null.
        var conduit = new GemReportConduit { Enabled = true };
        currentConduit = conduit;

        // デバウンスしてSetReportを実行する
        void DebouncedSetReport()
        {
            // Each event cancels the previous delay, so a burst of changes spaced less than 50 ms
            // apart leads to a single rebuild after the last one.
            debounceCts?.Cancel();
            debounceCts = new CancellationTokenSource();
            // The static copy lets the Closing handler cancel whichever delay is pending.
            currentDebounceCts = debounceCts;

            var token = debounceCts.Token;
            Task.Delay(debounceMs, token)
                .ContinueWith(t =>
                {
                    // Delays cancelled by a later event still run this continuation, but they stop
                    // here.
                    if (t.IsCanceled) return;
                    // The continuation runs on a thread-pool thread, so the rebuild is sent to the
                    // UI thread. The window check covers a window that closed while the delay was
                    // running.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        if (currentWindow is { IsDisposed: false })
                            currentWindow.SetReport(GemReportBuilder.Build(GemDataStorage.IterateGems(doc)));
                    });
                }, TaskScheduler.Default);
        }

        // RhinoDocのオブジェクト追加/削除/復元イベントのハンドラ
        void OnRhinoObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            // These RhinoDoc events are static and fire for every open document. Events from other
            // documents are dropped by comparing runtime serial numbers.
            if (e.TheObject.Document.RuntimeSerialNumber != doc.RuntimeSerialNumber) return;

            DebouncedSetReport();
        }

        // ReplaceRhinoObject はオブジェクトの内容が置換された場合にも発火する
        void OnRhinoObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e.Document.RuntimeSerialNumber != doc.RuntimeSerialNumber) return;

            DebouncedSetReport();
        }

        // RhinoDocのオブジェクト追加/削除/復元/置換イベントをフック
        RhinoDoc.AddRhinoObject += OnRhinoObjectChanged;
        RhinoDoc.DeleteRhinoObject += OnRhinoObjectChanged;
        RhinoDoc.UndeleteRhinoObject += OnRhinoObjectChanged;
        RhinoDoc.ReplaceRhinoObject += OnRhinoObjectReplaced;

        window.Owner = RhinoEtoApp.MainWindow;
        // Show is modeless, so the command returns at once while the window and its handlers stay
        // live.
        window.Show();

        // List 行選択時にハイライト更新
        window.ReportEntrySelected += (_, e) =>
        {
            // Once the window has closed the conduit is cleared, so any late selection event does
            // nothing.
            if (currentConduit == null) 
                return;
            // A null entry sets Highlight to null, which the conduit treats as nothing to draw.
            // The redraw makes the change visible.
            currentConduit.Highlight = e?.Gems;
            doc.Views.Redraw();
        };

        window.Closing += (_, _) =>
        {
            // The handlers hang on static events, so they must be removed here or they would keep
            // rebuilding a report for a closed window.
            RhinoDoc.AddRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.ReplaceRhinoObject -= OnRhinoObjectReplaced;

            currentDebounceCts?.Cancel();
            currentDebounceCts = null;

            if (currentConduit != null)
            {
                // Disabling the conduit stops the highlight from being drawn in later redraws.
                currentConduit.Enabled = false;
                currentConduit = null;
            }

            currentWindow = null;
            currentDoc = null;

            // 表示をクリアしてRhinoに描画を再要求
            doc.Views.Redraw();
        };

        return Result.Success;
    }
}
