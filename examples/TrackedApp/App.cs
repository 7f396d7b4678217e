using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;
using IXVEVO.PdsmqManaged.Extra.Tracking;

namespace TrackedApp
{
    /// <summary>
    /// A WPF app that asks for the user's opt-in, starts the auto-tracker, reports its frame's
    /// screens and stops the tracker when it exits.
    /// </summary>
    public sealed class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var tracker = AutoTracker.Instance;

            if (!await tracker.GetUserOptInAsync())
            {
                var answer = MessageBox.Show(
                    "TrackedApp sends usage information. Do you agree?", "TrackedApp", MessageBoxButton.YesNo);
                await tracker.SetUserOptInAsync(answer == MessageBoxResult.Yes);
            }

            // Tracking starts only for a user who opted in.
            if (await tracker.GetUserOptInAsync())
            {
                await tracker.StartupAsync("TrackedApp", new OnRamp());
            }

            var frame = new Frame();
            MainWindow = new Window { Title = "TrackedApp", Width = 480, Height = 320, Content = frame };
            tracker.Attach(frame);

            // The navigation's extra data is the screen name of the App.Displayed event.
            frame.Navigate(new Page { Content = new TextBlock { Text = "Home" } }, "Home");
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Waited off the UI thread, so the tracker's continuations never wait for this thread.
            Task.Run(() => AutoTracker.Instance.ShutdownAsync()).Wait();
            base.OnExit(e);
        }
    }
}
