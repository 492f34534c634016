// Stand-in for the CAD host's SDK: the application object and its command line.
// The command line writes to standard output; typed input is a queue of lines that
// SendKeystrokes fills, and when it is empty the next line of standard input is read.
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly Queue<string> typedLines = new Queue<string>();
        private static readonly Queue<Action> idleActions = new Queue<Action>();
        private static string pendingKeystrokes = string.Empty;

        public static event EventHandler EscapeKeyPressed;

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void SetCommandPrompt(string prompt) => Console.WriteLine($"{prompt}:");

        /// <summary>Types text on the command line; with a return it completes a line (an empty text with a return is an Enter).</summary>
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            pendingKeystrokes += characters;
            if (appendReturn)
            {
                typedLines.Enqueue(pendingKeystrokes);
                pendingKeystrokes = string.Empty;
            }
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);

        /// <summary>The host's part: runs a command by its English name in the active document.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim().TrimStart('_', '!', ' ');
            if (echo)
            {
                WriteLine($"Command: {name}");
            }

            var found = Command.Run(name, RhinoDoc.ActiveDoc);
            Idle();
            return found;
        }

        /// <summary>Queues work for the next idle moment, as the host's UI loop does after a window is shown.</summary>
        internal static void OnIdle(Action action) => idleActions.Enqueue(action);

        /// <summary>
        /// Runs the queued work. The host is idle when the command line waits for input and when a
        /// command has returned.
        /// </summary>
        internal static void Idle()
        {
            while (idleActions.Count > 0)
            {
                idleActions.Dequeue()();
            }
        }

        /// <summary>
        /// The next typed line, trimmed; null for Escape or the end of input. Escape and the end of
        /// input also raise EscapeKeyPressed, as pressing Escape does in the host. Keystrokes that
        /// its handlers send to end the pending prompt are dropped: the Escape has ended it already.
        /// </summary>
        internal static string ReadLine()
        {
            Idle();
            var line = typedLines.Count > 0 ? typedLines.Dequeue() : Console.In.ReadLine();
            if (line == null || line.Trim().Equals("Escape", StringComparison.OrdinalIgnoreCase))
            {
                var waiting = typedLines.ToList();
                EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
                typedLines.Clear();
                waiting.ForEach(typedLines.Enqueue);
                return null;
            }

            return line.Trim();
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        /// <summary>The host runs in English (US).</summary>
        public static int LanguageIdentifier => 1033;
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }

    public enum RunMode
    {
        Interactive = 0,
    }

    public abstract class Command
    {
        private static readonly List<Command> commands = new List<Command>();

        protected Command()
        {
            commands.Add(this);
        }

        public abstract string EnglishName { get; }

        /// <summary>The host's part: the result of the command that ran last.</summary>
        public static Result LastCommandResult { get; private set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static bool Run(string englishName, RhinoDoc doc)
        {
            var command = commands.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                RhinoApp.WriteLine($"Unknown command: {englishName}");
                return false;
            }

            LastCommandResult = command.RunCommand(doc, RunMode.Interactive);
            return true;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
    }

    public class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>The host's part: loads the plug-in as the host does once it has created it.</summary>
        public LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = string.Empty;
            return OnLoad(ref errorMessage);
        }
    }
}
