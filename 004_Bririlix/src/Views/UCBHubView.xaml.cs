namespace Bririlix.Views
{
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    /// <summary>
    /// The x:Class in UCBHubView.xaml must name this exact type for loading.
    /// </summary>
    public class UCBHubView : UserControl
    {
        public UCBHubView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
