using Velopack;
using Quavefen.App.Infrastructure;

namespace Quavefen.App;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // velopack hooks first; it may exit the process during installation
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Failures while removing the autostart entry are ignored so they cannot block
                // uninstalling.
                try { StartupRegistration.Set(false); } catch { }
            })
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
