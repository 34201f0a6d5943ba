using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FAR.App;

/// <summary>Small shared WPF helpers (bitmaps, modal prompts, path warnings).</summary>
public static class Util
{
    public static BitmapImage LoadImage(byte[] bytes)
    {
        BitmapImage img = new();
        using MemoryStream ms = new(bytes);
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>Single-line text prompt; null when the user cancels.</summary>
    public static string? Prompt(Window owner, string message, string title, string initial = "")
    {
        Window win = new()
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow
        };
        TextBox box = new() { Text = initial, Margin = new Thickness(0, 8, 0, 12) };
        Button ok = new() { Content = "OK", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        Button cancel = new() { Content = "Cancel", Width = 80, IsCancel = true };
        string? result = null;
        ok.Click += (_, _) => { result = box.Text; win.DialogResult = true; };
        StackPanel sp = new() { Margin = new Thickness(16) };
        sp.Children.Add(new TextBlock { Text = message });
        sp.Children.Add(box);
        StackPanel row = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(ok);
        row.Children.Add(cancel);
        sp.Children.Add(row);
        win.Content = sp;
        box.Focus();
        box.SelectAll();
        return win.ShowDialog() == true ? result : null;
    }

    /// <summary>Creating over an existing structure destroys it — say what happens to the displaced file and ask.</summary>
    public static bool ConfirmReplaceFardb(Window owner, string path)
    {
        MessageBoxResult r = MessageBox.Show(owner,
            $"\"{System.IO.Path.GetFileName(path)}\" already exists and will be PERMANENTLY REPLACED with a blank file.\n\n" +
            "This cannot be undone unless you have a separate backup.\n\n" +
            "Replace the existing file?",
            "Replace existing file?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        return r == MessageBoxResult.Yes;
    }

    /// <summary>Cloud-sync folders (OneDrive/Dropbox/...) can corrupt a database that is edited while synced — warn once.</summary>
    public static bool IsCloudSyncPath(string path)
    {
        string p = path.Replace('/', '\\');
        return p.Contains("\\OneDrive\\", StringComparison.OrdinalIgnoreCase) ||
               p.Contains("\\Dropbox\\", StringComparison.OrdinalIgnoreCase) ||
               p.Contains("\\Google Drive\\", StringComparison.OrdinalIgnoreCase) ||
               p.Contains("\\iCloudDrive\\", StringComparison.OrdinalIgnoreCase);
    }

    public static void MaybeWarnCloudPath(Window owner, string path)
    {
        if (!IsCloudSyncPath(path) || App.State.SuppressCloudSyncWarning)
        {
            return;
        }
        Window win = new()
        {
            Title = "Cloud folder warning",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow
        };
        StackPanel sp = new() { Margin = new Thickness(16) };
        sp.Children.Add(new TextBlock
        {
            Text = "This file is in a cloud-synced folder (OneDrive, Dropbox, etc.).\n\n" +
                   "Do not edit the same .fardb from two PCs at once — copy locally, edit, then copy back.\n\n" +
                   "Concurrent access can corrupt the database.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        CheckBox dont = new() { Content = "Don't show this again", Margin = new Thickness(0, 0, 0, 12) };
        sp.Children.Add(dont);
        Button ok = new() { Content = "OK", Width = 80, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => win.DialogResult = true;
        sp.Children.Add(ok);
        win.Content = sp;
        if (win.ShowDialog() == true && dont.IsChecked == true)
        {
            App.State.SuppressCloudSyncWarning = true;
            App.State.Save();
        }
    }
}
