using System.Windows;
using FastSend.Desktop.ViewModels;

namespace FastSend.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Files and folders dropped on the window join the send queue.</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && DataContext is MainViewModel viewModel)
        {
            viewModel.AddPathsToSendQueue(paths);
            viewModel.SelectedNavIndex = 1;
        }
    }
}
