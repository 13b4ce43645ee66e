/*
 * Starts the program: exactly the two arguments "--cleanup-session" and a value run only the
 * orphan cleanup and exit, while any other arguments open the support window.
 */
using System.Windows;

namespace Belrario.Driver.AiSupport
{
    internal static class App
    {
        [System.STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--cleanup-session")
            {
                try { WindowsConnection.CleanupOrphan(args[1]); }
                catch
                {
                    // Exit code 2 marks the failed cleanup before the warning appears.
                    System.Environment.ExitCode = 2;
                    var strings = new Strings(System.Globalization.CultureInfo.CurrentUICulture.Name);
                    System.Windows.MessageBox.Show(strings["CleanupFailed"], strings["Title"],
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
                return;
            }
            new Application().Run(new SupportWindow(args, null));
        }
    }
}
