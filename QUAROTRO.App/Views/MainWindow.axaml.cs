using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using QUAROTRO.App.ViewModels;

namespace QUAROTRO.App.Views;

/// <summary>
/// Chat-first shell: a conversation pane plus a collapsible side panel with everything the
/// product claims — what the AI is actually sent (local vs cloud payload + token lookup) and
/// the privacy/debug switches. The side panel is a showcase of what stays YOURS.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext!;

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open GDAT database",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("GDAT database") { Patterns = new[] { "*.db" } },
                FilePickerFileTypes.All
            }
        });

        // A cancelled picker returns an empty list, so nothing changes.
        if (files.Count == 1)
        {
            // Null when the picked item has no local file path; the current path is then left
            // unchanged.
            var path = files[0].TryGetLocalPath();
            if (path is not null) ViewModel.GdatPath = path;
        }
    }

    // Enter without modifiers sends.
    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // Enter is consumed even when sending is disabled, so the text box's default Enter
            // handling never runs; Shift+Enter and other modified keys pass through.
            e.Handled = true;
            if (ViewModel.SendCommand.CanExecute(null))
                ViewModel.SendCommand.Execute(null);
        }
    }
}
