// Part of the stand-in for the CAD host's API (RhinoCommon): message boxes, printed to standard output.
namespace Rhino.UI
{
    public enum ShowMessageButton { OK }

    public enum ShowMessageIcon { Warning }

    public static class Dialogs
    {
        public static void ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
        }
    }
}
