using System.Windows;
using Newtonsoft.Json;
using Common;

namespace PcUninstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
