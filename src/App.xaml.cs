namespace EvtaRio.Security;

public partial class App : System.Windows.Application
{
}
