using System.Windows;
using BraviLin.ViewModels;
using BraviLin.Views;

namespace BraviLin
{
    public partial class App : Application
    {
        /// <summary>
        /// Shows the main window over a new view model, then looks for devices.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            log4net.Config.BasicConfigurator.Configure();

            var vm = new MainViewModel();
            new MainWindow { DataContext = vm }.Show();
            await vm.Discover();
        }
    }
}
