using System;
using Input;
using Velopack;

namespace TelraRo.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] _)
    {
        // Velopack hooks run and exit before any UI starts. Install and update both do the same
        // cleanup, so an update also clears shortcuts and old install files. A normal start goes on
        // to the app.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(v =>
            {
                UninstallCleaner.RemoveShortcutsOfThisApp();
                UninstallCleaner.CleanUpInstall();
            })
            .OnAfterUpdateFastCallback(v =>
            {
                UninstallCleaner.RemoveShortcutsOfThisApp();
                UninstallCleaner.CleanUpInstall();
            })
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
