using System.Windows;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd
{
    /// <summary>
    /// Application start and end: keeps the arguments, sets up the dispatcher and the log.
    /// </summary>
    public partial class App : Application
    {
        // Command line arguments (the first may be the zip file)
        public static string[] CommandLineArgs { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            CommandLineArgs = e.Args;
            Livet.DispatcherHelper.UIDispatcher = Dispatcher;
            // log4net settings from App.config
            log4net.Config.XmlConfigurator.Configure();
            Log.GetInstance().LogDelate();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Deletes the extracted files
            Gloval.GetInstance().Dispose();
            base.OnExit(e);
        }
    }
}
