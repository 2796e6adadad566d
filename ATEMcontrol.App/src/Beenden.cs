using System;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace ATEMcontrol.App;

/// <summary>Beendet das Programm von allein.</summary>
internal static class Beenden
{
    public static async Task Jetzt()
    {
        // Notnagel: beendet sich der Dispatcher nicht von selbst, geht der Prozess.
        // Erst nach drei Sekunden, und dann hart.
        _ = Task.Run(async () =>
        {
            // The fallback runs off the UI thread, so it fires even if the dispatcher hangs during
            // shutdown.
            await Task.Delay(TimeSpan.FromSeconds(3));
            Environment.Exit(0);
        });

        // Shutdown must run on the UI thread; the fallback is started before it so a blocked
        // dispatcher cannot stop it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Without a classic desktop lifetime there is nothing to shut down gently, so the
            // process exits directly.
            if (Avalonia.Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime klassisch)
                klassisch.Shutdown(0);
            else
                Environment.Exit(0);
        });
    }
}
