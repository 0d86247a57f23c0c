using System.Windows;
using EvtaRio.Security.Services;

namespace EvtaRio.Security;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + CloudMonitoringService.AgentVersion;
    }
}
