/*
 * Two UI actions each call ApplicationManager.Init and then open a modal window: the about window,
 * or the login window with no settings tab chosen. InternalExecute has no await, so it blocks
 * until the dialog closes and then reports success.
 */
using System.Threading.Tasks;
using UiViewModels.Actions;
using Autodesk.Max;

namespace NortaRio
{
    public class CuiActionCommand_ShowAboutWindow : CuiActionCommandAdapterBase
    {
        public override string InternalActionText => "About TelvoNex";

        public override async Task<bool> InternalExecute()
        {
            ApplicationManager.Init();

            AboutWindow window = new AboutWindow();
            window.ShowDialog();

            return true;
        }
    }

    public class CuiActionCommand_ShowSettingsWindow : CuiActionCommandAdapterBase
    {
        public override string InternalActionText => "Show TelvoNex Settings";

        public override async Task<bool> InternalExecute()
        {
            ApplicationManager.Init();

            LoginWindow window = new LoginWindow(SettingsTabs.Unspecified);
            window.ShowDialog();

            return true;
        }
    }
}
