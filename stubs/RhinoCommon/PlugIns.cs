// Part of the stand-in for the CAD host's API (RhinoCommon): plug-ins and how the host loads them.
using Rhino.UI;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>The host's part: loads a plug-in by calling its OnLoad, showing the error when it asks to.</summary>
        public static LoadReturnCode Load(PlugIn plugIn, out string errorMessage)
        {
            errorMessage = "";
            var code = plugIn.OnLoad(ref errorMessage);
            if (code == LoadReturnCode.ErrorShowDialog)
                Dialogs.ShowMessage(errorMessage, "Plug-in load error", ShowMessageButton.OK, ShowMessageIcon.Warning);
            return code;
        }
    }
}
