using System.Windows;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// The program's start; App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
