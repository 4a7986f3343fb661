/*
 * Loads the application's XAML in Initialize, then, only under a classic desktop lifetime, opens a
 * new MainWindow as the main window.
 */
using Avalonia;
using Avalonia.Markup.Xaml;

namespace ValviRix;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes, such as single-view ones, get no window here.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
