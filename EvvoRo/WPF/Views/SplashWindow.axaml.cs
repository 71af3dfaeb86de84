/*
 * Topmost Avalonia splash window: ShowAsync shows it and completes after a minimum delay, but a
 * separate CloseSplash call closes it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Styling;
using System;
using System.Threading.Tasks;

namespace EvvoRo.WPF.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent(true);
        Topmost = true;
    }

    public async Task ShowAsync(TimeSpan minimumDisplayTime)
    {
        Show();
        // The window stays open after this returns.
        await Task.Delay(minimumDisplayTime);
    }

    public void CloseSplash()
    {
        Close();
    }
}
