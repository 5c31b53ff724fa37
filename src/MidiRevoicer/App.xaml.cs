/*
 * Hooks the three .NET unhandled-exception events at startup so failures show a warning box
 * instead of silently ending the app.
 */
using System.Windows;

namespace MidiRevoicer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // unhandled exceptionsをキャッチして、クラッシュの代わりにメッセージを出す
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"{Loc.Instance["UnexpectedError"]}\n{args.Exception.Message}", "MIDI Revoicer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the dispatcher exception as handled keeps the application running after the
            // message is closed.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                // Showing the box is wrapped so that a failure here is swallowed rather than
                // raised again.
                try
                {
                    MessageBox.Show($"{Loc.Instance["UnexpectedError"]}\n{ex.Message}", "MIDI Revoicer",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
        };
        // Faulted tasks that nobody awaited are marked observed, with no message shown.
        TaskScheduler.UnobservedTaskException += (_, args) => { args.SetObserved(); };
    }
}
