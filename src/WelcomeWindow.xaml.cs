using System.Windows;

namespace EvtaRio.Security;

public partial class WelcomeWindow : Window
{
    public WelcomeWindow(bool monitoringEnabled, bool suggestStartWithWindows)
    {
        InitializeComponent();
        MonitoringCheckBox.IsChecked = monitoringEnabled;
        StartWithWindowsCheckBox.IsChecked = suggestStartWithWindows;
    }

    public bool MonitoringEnabled => MonitoringCheckBox.IsChecked == true;

    public bool StartWithWindows => StartWithWindowsCheckBox.IsChecked == true;

    private void GetStartedButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
