using System.Windows;
using Prinetix.GelLady.UI.Properties;

namespace Prinetix.GelLady.UI
{
    /// <summary>
    /// Edition W's start: the EULA unless it was accepted with "Do not show this again", then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!Settings.Default.IsDoNotShowEULA)
            {
                EULAWindow eula = new EULAWindow();
                if (eula.ShowDialog() != true || !eula.IsAcceptEULA)
                {
                    Shutdown();
                    return;
                }
                Settings.Default.IsDoNotShowEULA = eula.IsDoNotShowEULA;
                Settings.Default.Save();
            }
            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
