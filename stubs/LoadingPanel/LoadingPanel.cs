// Replacement for the LoadingPanel control of an outside "LoadingPanelSample" WPF sample, which no
// package registry serves. It is compiled into PeldeLia.exe (PeldeLia.csproj links this file),
// because UpdateScreen.xaml and RecoveryScreen.xaml map clr-namespace:LoadingPanelSample.Controls
// with no assembly. It offers only what those screens use: IsLoading (a dependency property, set
// from XAML), Message, SubMessage and DoneLoading(bool).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LoadingPanelSample.Controls
{
    /// <summary>
    /// A panel that shows a message, a sub-message and, while loading, a running progress bar.
    /// When loading is done it shows whether the work succeeded.
    /// </summary>
    public class LoadingPanel : UserControl
    {
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
            "IsLoading", typeof(bool), typeof(LoadingPanel), new PropertyMetadata(false, OnIsLoadingChanged));

        private readonly TextBlock _message = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _subMessage = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 5) };
        private readonly ProgressBar _progress = new ProgressBar { IsIndeterminate = true, Height = 14, Width = 200, Visibility = Visibility.Collapsed };
        private readonly TextBlock _result = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };

        public LoadingPanel()
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(_message);
            panel.Children.Add(_subMessage);
            panel.Children.Add(_progress);
            panel.Children.Add(_result);
            Content = panel;
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        public string Message
        {
            get { return _message.Text; }
            set { _message.Text = value; }
        }

        public string SubMessage
        {
            get { return _subMessage.Text; }
            set { _subMessage.Text = value; }
        }

        /// <summary>
        /// Stops the progress bar and shows a check mark on success or a cross on failure.
        /// </summary>
        public void DoneLoading(bool success)
        {
            IsLoading = false;
            _result.Text = success ? "\u2714" : "\u2716";
            _result.Foreground = success ? Brushes.Green : Brushes.Red;
            _result.Visibility = Visibility.Visible;
        }

        private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (LoadingPanel)d;
            bool isLoading = (bool)e.NewValue;
            panel._progress.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            if (isLoading)
            {
                panel._result.Visibility = Visibility.Collapsed;
            }
        }
    }
}
