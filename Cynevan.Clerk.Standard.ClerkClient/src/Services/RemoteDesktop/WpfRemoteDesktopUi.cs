/*
 * The remote-desktop host's windows on the controlled machine, built in code on the app's
 * dispatcher: a topmost prompt that asks whether another machine may view or control this desktop
 * (refused by itself when the time runs out), and a small topmost banner at the top of the primary
 * screen that says who is connected and has a button to end the sharing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public sealed class WpfRemoteDesktopUi : IRemoteDesktopUi
    {
        private readonly Dispatcher _dispatcher;
        private Window? _banner;

        public WpfRemoteDesktopUi(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public Task<bool> AskConsentAsync(string controllerMachine, bool viewOnly, TimeSpan timeout)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _dispatcher.InvokeAsync(() =>
            {
                var what = viewOnly ? "查看" : "查看并控制";
                var text = new TextBlock
                {
                    Text = $"「{controllerMachine}」请求远程{what}本机桌面。是否允许？",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12),
                };
                var countdown = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 12) };
                var allow = new Button { Content = "允许", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
                var deny = new Button { Content = "拒绝", MinWidth = 80, IsCancel = true };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                buttons.Children.Add(allow);
                buttons.Children.Add(deny);
                var panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(text);
                panel.Children.Add(countdown);
                panel.Children.Add(buttons);
                var window = new Window
                {
                    Title = "远程桌面请求",
                    Content = panel,
                    Width = 360,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    ShowInTaskbar = true,
                };
                var left = (int)timeout.TotalSeconds;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                void Tick()
                {
                    countdown.Text = $"{left} 秒后自动拒绝";
                    if (left-- <= 0) window.Close();
                }
                timer.Tick += (_, _) => Tick();
                Tick();
                allow.Click += (_, _) => { tcs.TrySetResult(true); window.Close(); };
                deny.Click += (_, _) => window.Close();
                window.Closed += (_, _) => { timer.Stop(); tcs.TrySetResult(false); };
                timer.Start();
                window.Show();
                window.Activate();
            });
            return tcs.Task;
        }

        public void ShowBanner(string controllerMachine, bool viewOnly, Action stop)
        {
            _dispatcher.InvokeAsync(() =>
            {
                _banner?.Close();
                var label = new TextBlock
                {
                    Text = $"「{controllerMachine}」正在远程{(viewOnly ? "查看" : "控制")}本机",
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0),
                };
                var end = new Button { Content = "结束", MinWidth = 60 };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 6, 12, 6) };
                row.Children.Add(label);
                row.Children.Add(end);
                var banner = new Window
                {
                    Content = new Border { Background = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)), CornerRadius = new CornerRadius(0, 0, 6, 6), Child = row },
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Top = 0,
                };
                end.Click += (_, _) => { banner.Close(); stop(); };
                banner.Loaded += (_, _) => banner.Left = (SystemParameters.PrimaryScreenWidth - banner.ActualWidth) / 2;
                _banner = banner;
                banner.Show();
            });
        }

        public void HideBanner()
        {
            _dispatcher.InvokeAsync(() =>
            {
                _banner?.Close();
                _banner = null;
            });
        }
    }
}
