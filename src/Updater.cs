/*
 * Checks a remote XML manifest at startup and then either launches the installed program or
 * downloads and runs a newer installer. The constructor calls ProgramUpdate, which compares the
 * local executable's product version with root/install/version and starts an asynchronous download
 * into the temp folder when the manifest's version is newer. Download events drive the progress
 * bar. On completion the installer runs on a worker thread, and dispatcher callbacks update the
 * install bar, the changelog and the run button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Installer file name from root/install/path, set before the download starts and read
        /// again on completion to rebuild the same temp path.
        /// </summary>
        private string path;
        /// <summary>
        /// Kept after ProgramUpdate so OnUpdateInstall can still read root/changelog from it.
        /// </summary>
        private XmlDocument document = new XmlDocument();
        public MainWindow()
        {
            InitializeComponent();
            ProgramUpdate();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if(e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void ProgramUpdate()
        {
            var request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"]);

            try
            {
                var response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // With no resolver, LoadXml does not fetch external DTDs or entities
                    // referenced by the manifest.
                    document.XmlResolver = null;
                    document.LoadXml(new StreamReader(response.GetResponseStream()).ReadToEnd());
                    Version userVersion;
                    Version.TryParse(FileVersionInfo.GetVersionInfo(System.AppDomain.CurrentDomain.BaseDirectory + "AmalvaRotor.exe").ProductVersion, out userVersion);
                    // A malformed version or a missing element throws, and the outer catch reports
                    // it in a message box.
                    var programVersion = Version.Parse(document["root"]["install"]["version"].InnerText);

                    // Example: local 1.2.0 against manifest 1.3.0 is true and starts the download;
                    // an equal or newer local version takes the launch branch.
                    if (userVersion < programVersion)
                    {
                        DownloadProgress.Visibility = System.Windows.Visibility.Visible;
                        var client = new WebClient();
                        client.DownloadProgressChanged += ClientProgressChanged;
                        client.DownloadFileCompleted += ClientDownloadFileCompleted;
                        var url = document["root"]["install"]["url"].InnerText;
                        path = document["root"]["install"]["path"].InnerText;
                        // Target is the temp directory joined with the manifest's path value, for
                        // example the temp folder plus setup.exe.
                        client.DownloadFileAsync(new Uri(url), (Path.GetTempPath() + path));
                        client.Dispose();
                    }
                    else
                    {
                        var runProgram = new ProcessStartInfo
                        {
                            FileName = (System.AppDomain.CurrentDomain.BaseDirectory + "AmalvaRotor.exe"),
                        };

                        var process = new Process { StartInfo = runProgram };

                        try
                        {
                            process.Start();
                            Environment.Exit(0);
                            process.WaitForExit();
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    // GetResponse throws for most error statuses, so those reach the catch below
                    // instead of this branch.
                    MessageBox.Show(String.Concat("Could not retrieve document from the URL, response code: ", response.StatusCode), "Update error");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Update error");
            }

        }

        private void ClientProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // TotalBytesToReceive is -1 when the server sends no length, so the bar is left as it
            // is rather than divided by it.
            if (e.TotalBytesToReceive < 0) return;
            var bytesIn = double.Parse(e.BytesReceived.ToString());
            var totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            // Example: 512 of 2048 bytes gives 25, truncated to 25 for the bar.
            var percentage = bytesIn / totalBytes * 100;
            DownloadProgress.Value = int.Parse(Math.Truncate(percentage).ToString());
        }

        private async void ClientDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failed download stops here, so no installer is run and the install bar stays
            // unchanged.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "Update error");
                return;
            }
            var upd = new ProcessStartInfo();
            var proc = new Process();
            // The installer gets /S and a /D= target set to the updater's own base directory.
            upd.Arguments = "/S /D=" + System.AppDomain.CurrentDomain.BaseDirectory;
            upd.FileName = Path.GetTempPath() + path;
            try
            {
                // The installer runs on a pool thread so the window stays responsive, and UI
                // changes go through Dispatcher because only the UI thread may touch controls.
                await Task.Factory.StartNew(() =>
                {
                    Dispatcher.BeginInvoke(new Action(OnStartInstall));

                    proc  = Process.Start(upd);
                    proc.WaitForExit();

                    // This is queued only after the installer process has exited.
                    Dispatcher.BeginInvoke(new Action(OnUpdateInstall));
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Update error");
                // Await resumes here on the UI thread, so the bar can be reset directly.
                InstallProgress.IsIndeterminate = false;
            }
        }
        private void OnStartInstall()
        {
            InstallProgress.IsIndeterminate = true;
        }

        private void OnUpdateInstall()
        {
            InstallProgress.IsIndeterminate = false;
            InstallProgress.Value = 100;
            // Needs root/changelog in the manifest, otherwise this throws on the dispatcher.
            Changelog.Text = document["root"]["changelog"].InnerText;
            RunAmalvaRotor.Visibility = System.Windows.Visibility.Visible;
        }

        private void Changelog_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void RunAmalvaRotor_Click(object sender, RoutedEventArgs e)
        {
            // This is the same launch as the up-to-date branch of ProgramUpdate, reached through
            // the button that OnUpdateInstall reveals.
            var runProgram = new ProcessStartInfo
            {
                FileName = (System.AppDomain.CurrentDomain.BaseDirectory + "AmalvaRotor.exe"),
            };

            var process = new Process { StartInfo = runProgram };

            try
            {
                process.Start();
                Environment.Exit(0);
                process.WaitForExit();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
