// Stand-in for the CAD host's SDK: the host's dialogs and its main Eto window.
namespace Rhino.UI
{
    public enum ShowMessageResult
    {
        None = 0,
        OK = 1,
    }

    public static class Dialogs
    {
        /// <summary>A message box writes its text to the command line and answers OK.</summary>
        public static ShowMessageResult ShowMessage(string message, string title)
        {
            RhinoApp.WriteLine($"[{title}] {message}");
            return ShowMessageResult.OK;
        }
    }

    public static class RhinoEtoApp
    {
        private static Eto.Forms.Window mainWindow;

        public static Eto.Forms.Window MainWindow => mainWindow ??= new Eto.Forms.Form { Title = "Host" };
    }
}
