using System.Reflection;
using Control = Eto.Forms.Control;
using LorleLix.Common.Settings;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorleLix.Tests;

/// <summary>
/// Does the host's part once, as the example host does: loads the plug-in and creates its
/// commands. Typed answers go through the command line; nothing is read from standard input.
/// </summary>
internal static class TestHost
{
    private static readonly Lazy<LoadReturnCode> load = new(() =>
    {
        Console.SetIn(TextReader.Null);
        var plugIn = new LorleLix();
        var code = plugIn.Load(out _);
        foreach (var type in typeof(LorleLix).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
        {
            Activator.CreateInstance(type);
        }

        return code;
    });

    public static LoadReturnCode Load() => load.Value;

    public static RhinoDoc Doc
    {
        get
        {
            Load();
            return RhinoDoc.ActiveDoc;
        }
    }

    /// <summary>Queues the answers, runs the command by name, and returns its result and what it printed.</summary>
    public static (Result result, string output) Run(string command, params string[] answers) =>
        Capture(() =>
        {
            Load();
            Type(answers);
            Assert.True(RhinoApp.RunScript(command, false));
            return Command.LastCommandResult;
        });

    /// <summary>
    /// Runs a settings command behind the licence check: as RunCommand(doc, mode) does once the
    /// check has passed, the command creates its dialog and holds it while it runs.
    /// </summary>
    public static Result RunBehindLicence<TDialog>(CommandWithSettingsDialog<TDialog> command, Action<TDialog> whenShown, params string[] answers)
        where TDialog : class, ISettingsDialog
    {
        Load();
        var dialog = command.CreateDialog(RhinoEtoApp.MainWindow);
        if (whenShown != null)
        {
            ((Control)(object)dialog).Shown += (_, _) => whenShown(dialog);
        }

        typeof(CommandWithSettingsDialog<TDialog>)
            .GetField("settingsDialog", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(command, dialog);
        Type(answers);
        var result = command.RunCommand(Doc, dialog);
        // The host is idle again once the command returns: a modeless dialog is shown now.
        RhinoApp.Idle();
        return result;
    }

    /// <summary>Deletes every object, so a test starts from an empty document.</summary>
    public static RhinoDoc EmptyDoc()
    {
        foreach (var obj in Doc.Objects.ToList())
        {
            Doc.Objects.Delete(obj.Id, true);
        }

        return Doc;
    }

    public static void Type(params string[] answers)
    {
        foreach (var answer in answers)
        {
            RhinoApp.SendKeystrokes(answer, true);
        }
    }

    public static (T result, string output) Capture<T>(Func<T> action)
    {
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            return (action(), writer.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }
}
