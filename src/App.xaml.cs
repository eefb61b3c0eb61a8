using System.Windows;

namespace SureUnzip;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
