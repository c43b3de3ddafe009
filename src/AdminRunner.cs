/*
 * Elevates the running program to administrator rights before work runs. EnsureRunningAsAdmin
 * returns true at once when the current Windows identity is in the Administrators role. Otherwise
 * it may first ask with an OK/Cancel box, then relaunch the same executable with the given
 * arguments through the shell "runas" verb and kill the current process. RunActionAsAdmin calls
 * the action only when that check returns true.
 */
using System;
using System.Security.Principal;
using System.Diagnostics;

namespace PcUninstaller
{
    public class AdminRunner
    {
        private bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private bool RestartAsAdmin(string argumentString)
        {
            bool notCancelled = true;
            // The executable path comes from the assembly's code base URI, and LocalPath turns it
            // into a file path for the shell to start.
            var exeName = new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = exeName.LocalPath,
                Arguments = argumentString,
                Verb = "runas"
            };
            try
            {
                Process.Start(startInfo);
                // Killing this process means the method only returns when starting the elevated
                // copy throws.
                Process.GetCurrentProcess().Kill();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Operation was canceled by the user.
                if (ex.NativeErrorCode == 1223)
                {
                    notCancelled = false;
                }
            }
            return notCancelled;
        }

        public void RunActionAsAdmin(string argumentString, Action action, string restartMessage)
        {
            if (EnsureRunningAsAdmin(argumentString, restartMessage))
            {
                action();
            }
        }

        public bool EnsureRunningAsAdmin(string argumentString, string restartMessage)
        {
            // Check for administrator mode first.
            if (IsAdministrator())
            {
                return true;
            }

            // Quit and elevate rights.
            if (String.IsNullOrEmpty(restartMessage))
            {
                // With no message, the relaunch happens without asking.
                return RestartAsAdmin(argumentString);
            }
            else if (System.Windows.MessageBox.Show(restartMessage, "Uninstaller", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Asterisk) == System.Windows.MessageBoxResult.Cancel)
            {
                return false;
            }
            return RestartAsAdmin(argumentString);
        }
    }
}
