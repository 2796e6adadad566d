/*
 * Starts the Avalonia desktop app by loading its XAML, then building the main view model, showing
 * it in the main window, telling its Schreibtisch how to build its extra window, and starting an
 * unawaited search.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.App.Views;

namespace ATEMcontrol.App;

public class App : Avalonia.Application {

  public override void Initialize() {
    AvaloniaXamlLoader.Load(this);
    }


  public override void OnFrameworkInitializationCompleted() {
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
      // The app ends when the main window closes, even if other windows are still open.
      desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;


      var hauptModell = new HauptFensterModell();

      desktop.MainWindow = new HauptFenster {
        DataContext = hauptModell
        };

      // wie der Schreibtisch sein Zusatzfenster baut
      hauptModell.Schreibtisch.FensterBauen = (m) => new SchreibtischFenster(m);

      // Not awaited, so startup finishes while the search keeps running.
      _ = hauptModell.SucheLeiseAsync();
      }

    base.OnFrameworkInitializationCompleted();
    }

  }
