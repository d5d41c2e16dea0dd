/*
 * Starts the WPF application by hand: Main points StartupUri at MainWindow.xaml, then Run shows
 * it.
 */
using System;
using System.Windows;

namespace ModemInstaller
{
    public class App : Application
    {
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [System.STAThread]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
