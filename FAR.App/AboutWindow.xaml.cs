using System.Windows;
using FAR.App.Services;

namespace FAR.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // Brand brushes go into this window's own resources, so the DynamicResource Brand.Primary
        // on the title resolves here.
        App.ApplyBrandTo(this, App.Branding.PrimaryColor, App.Branding.AccentColor);

        Title             = "About " + App.Branding.AppTitle;
        AppTitleTxt.Text  = App.Branding.AppTitle;
        var v = typeof(App).Assembly.GetName().Version;
        VersionTxt.Text   = "Version " + (v?.ToString(3) ?? "1.0.0");
        PublisherTxt.Text = App.Branding.FirmName;
        CopyrightTxt.Text = $"© {System.DateTime.Today.Year} {App.Branding.FirmName}. All rights reserved.";
    }

    void Close_Click(object s, RoutedEventArgs e) => Close();
    void CheckForUpdates_Click(object s, RoutedEventArgs e) => Updater.CheckInteractive(this);
}
