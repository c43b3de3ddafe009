/*
 * Code-behind for the uninstaller window. It first hooks assembly resolution so referenced DLLs
 * can be loaded from embedded resources, then hands InitializeUninstall two static callbacks that
 * close the window and apply branding on the UI thread. Labels come from the uninstaller's text
 * lookup. With "/s" on the command line the window hides and uninstalls at once. Otherwise the
 * button uninstalls under admin rights and then becomes an OK button that exits without the
 * closing prompt.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PcUninstaller
{
    public partial class MainWindow
    {
        private readonly InitializeUninstall uninstall;
        /// <summary>
        /// Starts true so the first click uninstalls. The click's completion action sets it false,
        /// so the next click exits.
        /// </summary>
        private bool buttonActionIsUninstall = true;

        public MainWindow()
        {
            try
            {
                // Registered before anything else, so assemblies that are not found on disk during
                // the remaining setup can be served from embedded copies.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
                InitializeComponent();

                // Assigned before the instance is created, so both callbacks are already in place
                // during its construction.
                InitializeUninstall.SendClose = SendClose;
                InitializeUninstall.InitializeBranding = InitializeBranding;

                uninstall = new InitializeUninstall();
                // Lets the uninstaller end the application while bypassing the confirmation in
                // Window_Closing.
                uninstall.RequestNoPromptShutdown += NoPromptShutdown;

                UninstallerButton.Content = uninstall.GetText("l_Uninstall");

                DisplayText2.Text = uninstall.GetText("l_UninstallMessage");

                var commandLineArgs = Environment.GetCommandLineArgs();
                // Matches only an argument exactly equal to "/s", case-sensitive. "/S" does not
                // trigger it.
                if (commandLineArgs.Contains("/s"))
                {
                    Hide();
                    uninstall.Uninstall();
                }
            }
            catch (Exception e)
            {
                // Setup errors are shown with the full exception text and then swallowed, so the
                // constructor still returns.
                MessageBox.Show("Сan not start the installer, error: " + e);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (buttonActionIsUninstall)
            {
                var admin = new AdminRunner();

                // Runs the action through AdminRunner with the restart prompt text. After
                // Uninstall returns, the message and button switch to the finished state.
                admin.RunActionAsAdmin(string.Empty,
                    () =>
                    {
                        uninstall.Uninstall();

                        DisplayText2.Text = uninstall.GetText("l_UninstalledSuccess");

                        buttonActionIsUninstall = false;
                        UninstallerButton.Content = uninstall.GetText("lbl_ok");
                    }, uninstall.GetText("AdminRestart"));
            }
            else
            {
                NoPromptShutdown();
            }
        }

        private void NoPromptShutdown()
        {
            // Unhooked first so the shutdown's close does not raise the cancel prompt.
            Closing -= Window_Closing;
            Application.Current.Shutdown();
        }

        private Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var dllName = args.Name.Split(new[] { ',' })[0].Trim();

            var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"PcUninstaller.Dll.{dllName}.dll");

            if (stream == null)
            {
                return null;
            }

            byte[] assemblyBytes = null;
            // Copied in 16 KB chunks into memory because Assembly.Load here takes a byte array.
            var buffer = new byte[16 * 1024];

            using (stream)
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }

                assemblyBytes = ms.ToArray();
            }

            return Assembly.Load(assemblyBytes);
        }

        #region InitializeUninstall methods

        /// <summary>
        /// Marshals to the UI thread through Dispatcher.Invoke so callers on other threads can
        /// close the window. Failures are logged rather than thrown.
        /// </summary>
        public void SendClose(int close)
        {
            try
            {
                Dispatcher.Invoke(() => { CheckClose(close); });
            }
            catch (Exception e)
            {
                InitializeUninstall.WriteTolog("001: SendClose: " + e.GetBaseException());
            }
        }

        private void CheckClose(int close)
        {
            // Any value other than 1 is ignored.
            if (close.Equals(1))
            {
                Close();
            }
        }

        private void InitializeBranding(string path)
        {
            try
            {
                Dispatcher.Invoke(() => { SetBranding(path); });
            }
            catch (Exception e)
            {
                InitializeUninstall.WriteTolog("001.01: : SetBranding" + e.GetBaseException());
            }
        }

        #endregion

        /// <summary>
        /// Each skin file is applied only if it exists under path/FirstTime/Skinning. The .ico icon
        /// is preferred. root.png is used when the .ico is absent or its conversion throws.
        /// </summary>
        private void SetBranding(string path)
        {
            var imagePath = path + "//FirstTime//Skinning//about page.bmp";
            var icoPath = path + "//FirstTime//Skinning//programIcon.ico";
            var pngIconPath = path + "//FirstTime//Skinning//root.png";

            if (File.Exists(imagePath))
            {
                var uriSource = new Uri(imagePath);
                ImageSideBar.Source = new BitmapImage(uriSource);
            }

            var usePngIcon = true;

            if (File.Exists(icoPath))
            {
                try
                {
                    using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(icoPath))
                    using (var bitmap = icon.ToBitmap())
                    {
                        // The icon is re-encoded as PNG in memory so BitmapFrame can decode it as
                        // a WPF image.
                        var stream = new MemoryStream();
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        Icon = BitmapFrame.Create(stream);
                        // Cleared only after the icon was set, so any exception above leaves the
                        // PNG fallback enabled.
                        usePngIcon = false;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (usePngIcon && File.Exists(pngIconPath))
            {
                Icon = BitmapFrame.Create(new Uri(pngIconPath));
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Yes removes auto-start and lets the close proceed. No cancels the close.
            if (MessageBox.Show(
                    uninstall.GetText("l_UninstallCancelMessage")
                    , "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                uninstall.RemoveAutoStart();
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void MainWindow_OnSourceInitialized(object sender, EventArgs e)
        {
            var admin = new AdminRunner();

            // If admin rights cannot be ensured, the window closes.
            if (!admin.EnsureRunningAsAdmin(string.Empty, uninstall.GetText("AdminRestart")))
            {
                Close();
            }
        }
    }
}
