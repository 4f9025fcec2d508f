using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ObneMex;

namespace GarraTix.UI;

/// <summary>
/// A small borderless window shown while the app starts: the image, the title, the version and the
/// last line reported.
/// </summary>
internal sealed class StartupSplash : IDisposable
{
    private readonly Window window;
    private readonly TextBlock line;
    private readonly Stopwatch shown = Stopwatch.StartNew();
    private bool closed;

    private StartupSplash(string title, string version, Uri image)
    {
        var body = new StackPanel { Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
        // Inherited by every line below.
        body.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        body.Children.Add(new Image { Source = new BitmapImage(image), Width = 72, Height = 72 });
        body.Children.Add(Ui.Text(title, 20, "TextBrush", FontWeights.Bold, new Thickness(0, 14, 0, 0)));
        body.Children.Add(Ui.Text(version, 11, "MutedBrush"));
        line = Ui.Text("", 12, "MutedBrush", null, new Thickness(0, 18, 0, 0));
        body.Children.Add(line);
        window = new Window
        {
            Title = title, Content = body, Width = 420, Height = 280,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true,
        };
        HubTheme.Apply(window, HubTheme.Dark);
        window.SetResourceReference(Control.BackgroundProperty, "PageBrush");
    }

    internal static StartupSplash Start(string title, string version, Uri image)
    {
        var splash = new StartupSplash(title, version, image);
        splash.window.Show();
        return splash;
    }

    internal void Report(string text) => line.Text = text;

    /// <summary>Waits out what is left of the minimum time since the splash was shown.</summary>
    internal Task WaitForMinimumDisplayAsync(TimeSpan minimum) =>
        minimum > shown.Elapsed ? Task.Delay(minimum - shown.Elapsed) : Task.CompletedTask;

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        window.Close();
    }
}
