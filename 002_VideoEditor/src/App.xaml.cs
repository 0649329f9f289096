/*
 * Installs a last-chance handler for exceptions that no code catches. The handler writes the
 * exception's full text to a timestamped file in a MiniDump folder under the application
 * directory, then ends the process with exit code 0.
 */
using System;
using System.IO;
using System.Windows;

namespace VideoEditor
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // This runs for exceptions on any thread of the AppDomain, not only the UI thread.
            AppDomain.CurrentDomain.UnhandledException += (s, w) => {
                string resultDir = AppDomain.CurrentDomain.BaseDirectory + @"MiniDump\";
                // Each part is read from its own DateTime.Now call and is not zero-padded, so the
                // parts can come from different instants and names vary in length.
                string year = DateTime.Now.Year.ToString();
                string month = DateTime.Now.Month.ToString();
                string day = DateTime.Now.Day.ToString();
                string hour = DateTime.Now.Hour.ToString();
                string minute = DateTime.Now.Minute.ToString();
                string second = DateTime.Now.Second.ToString();
                string millisecond = DateTime.Now.Millisecond.ToString();
                if (!Directory.Exists(resultDir))
                {
                    Directory.CreateDirectory(resultDir);
                }
                string fileToSave = resultDir + @"video_" + year + @"_" + month + @"_" + day + @"_" + hour + @"_" + minute + @"_" + second + @"_" + millisecond + @"_.txt";
                Directory.CreateDirectory(Path.GetDirectoryName(fileToSave));
                using (StreamWriter SW = new StreamWriter(fileToSave, false))
                {
                    SW.WriteLine(w.ExceptionObject.ToString());
                }
                // The process exits here, so no other handler gets to act after the dump is
                // written.
                Environment.Exit(0);
            };
        }
    }
}
