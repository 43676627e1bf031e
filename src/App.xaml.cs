using System.Windows;

namespace FendeZo.Proxy.Tester;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
