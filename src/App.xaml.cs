using System.Windows;
using System.Security;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Runtime;
using System.Security.Principal;

namespace ExcelInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
