/*
 * Drives the installer window. On startup a background task fetches update information, compares
 * it with the saved version, and enables the launch and install buttons. The install button starts
 * a chain of three stages: the core application (id 1), the server package (id 2) and PHP (id 3).
 * Each stage runs on a pool thread and starts the next one when it finishes. The shared _isUpdate
 * flag decides, for each stage, whether DoUpdate downloads and unpacks the package. Every change
 * to a control goes through the dispatcher, because this work never runs on the UI thread.
 */
using paui_installer.Classes;
using paui_installer.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace paui_installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until the background fetch completes, and remains null if the fetch returns
        /// nothing. The install button is enabled only when this is non-null, and the stage chain
        /// reads it without checks.
        /// </summary>
        private UpdateInfoModel? _updateInfo;
        private Properties.Settings _settings;
        /// <summary>
        /// Set by the startup check, reset at the start of every stage, and then set again by that
        /// stage's own checks. It decides whether DoUpdate runs and whether the new version is
        /// saved.
        /// </summary>
        private bool _isUpdate;

        public MainWindow()
        {
            InitializeComponent();

            _settings = new Properties.Settings();
            
            _isUpdate = false;

            // Fire background update check
            _ = Task.Run(async () =>
            {
                // Controls can be changed only on the UI thread, so this background task wraps
                // every change in Dispatcher.Invoke.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    btnPauiLaunch.IsEnabled = false;
                    btnPauiDownload.IsEnabled = false;
                    txtTitle.Text = "PAUI+ 2025.x.x";
                    txtUpdateStatus.Text = "Checking new updates...";
                }));

                await Task.Delay(2000);
                // The result may be null, and the code after this line allows for that.
                _updateInfo = await UpdateInfoClass.FetchUpdateInfoAsync();

                // If the fetch returned null, the right side is null, so this branch is taken
                // unless the saved version is also null. The install button still stays disabled
                // at the end of this task in that case.
                if (_settings.current_version != _updateInfo?.paui.version)
                {
                    _isUpdate = true;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        txtUpdateStatus.Text = $"New version available: {_updateInfo?.paui.version}";
                        btnPauiDownload.Content = "Install/Update Now";
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        txtUpdateStatus.Text = "You are using the latest version.";
                        btnPauiDownload.Content = "Install/Repair";
                    }));
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // The title shows the saved, installed version, not the fetched one.
                    txtTitle.Text = $"PAUI+ {_settings.current_version}";
                    btnPauiDownload.IsEnabled = _updateInfo != null;
                }));

                // pauiPlusPath is a field initializer, so it is already set before this background
                // task runs.
                if (File.Exists(pauiPlusPath))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        btnPauiLaunch.IsEnabled = true;
                    }));
                }
            });
        }

        /// <summary>
        /// Stops and removes the PAUIWS service with a 20-second timeout and deletes its executable
        /// and folders. Errors are shown in a message box instead of being thrown, so the core
        /// stage goes on to download even if removal fails.
        /// </summary>
        private void UninstallWS()
        {
            try
            {
                string svcFile = DownloaderClass.pathPauiPlus + @"\paui_ws\paui_ws.exe";
                string svcFolder = DownloaderClass.pathPauiPlus + @"\paui_ws";
                string svcFolder2 = DownloaderClass.pathPauiPlus + @"\service";

                ServiceManagerClass.StopUninstallAndCleanup("PAUIWS", TimeSpan.FromSeconds(20), svcFile, svcFolder, svcFolder2);
                MessageBox.Show("Service uninstalled successfully.", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to uninstall service:\n\n{ex}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Full path of the core executable. The launch button uses it, and the startup check uses
        /// its existence to enable that button.
        /// </summary>
        string pauiPlusPath = System.IO.Path.Combine(DownloaderClass.pathPauiPlus, "paui.exe");

        /// <summary>
        /// Starts the core executable from its own folder, then closes this window.
        /// </summary>
        private void btnPauiLaunch_Click(object sender, RoutedEventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                FileName = pauiPlusPath,
                WorkingDirectory = DownloaderClass.pathPauiPlus,
                Arguments = "",
                UseShellExecute = true,
                CreateNoWindow = true
            };
            Process.Start(psi);
            Dispatcher.Invoke(new Action(() =>
            {
                Close();
            }));
        }

        private void btnPauiDownload_Click(object sender, RoutedEventArgs e)
        {
            // Safe to dereference only because the button is enabled after _updateInfo has been
            // fetched and is non-null.
            StartPauiDownload(1, "PAUI+", _updateInfo.paui.download_url, _updateInfo.paui.filename, DownloaderClass.pathPauiPlus, _updateInfo.paui.version);
        }

        /// <summary>
        /// Runs one stage on a pool thread. The id selects which executable to check and which
        /// stage to start next, so one click runs stages 1, 2 and 3 in sequence. The caller does
        /// not await, so exceptions that escape the try below are lost with the task.
        /// </summary>
        void StartPauiDownload(int id, string name, string url, string filename, string destination, string version, string? removeZipFolder = null)
        {
            _ = Task.Run(async () =>
            {
                // Each stage decides on its own whether to reinstall, so the result of the startup
                // check does not carry over into stage 1.
                _isUpdate = false;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    btnPauiLaunch.IsEnabled = false;
                    btnPauiDownload.IsEnabled = false;

                    StatusText.Text = $"Checking '{name}'";

                    StatusText.Visibility = Visibility.Visible;
                    DownloadProgressBar.Visibility = Visibility.Hidden;
                }));

                await Task.Delay(2000);

                // Runs in every stage, before the destination is checked or overwritten.
                NginxClass.ForceStop("paui");
                NginxClass.ForceStop("port4wrd2");
                NginxClass.ForceStop("php-cgi");
                NginxClass.ForceStop("nginx");

                // IsFolderEmpty creates a missing folder. In a non-empty folder, answering No
                // leaves _isUpdate false, so this stage skips DoUpdate while the chain still
                // continues. In an empty folder the executable can never exist, so ids 1 to 3
                // always set _isUpdate.
                if (!DownloaderClass.IsFolderEmpty(destination))
                {
                    // ask to reinstall
                    if (MessageBox.Show($"{name} is already installed. Do you want to reinstall it? Click YES to continue.",
                        "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        _isUpdate = true;
                    }
                }
                else
                {
                    if (id == 1 && !File.Exists(Path.Combine(destination, "paui.exe")))
                    {
                        _isUpdate = true;
                    }
                    if (id == 2 && !File.Exists(Path.Combine(destination, "nginx.exe")))
                    {
                        _isUpdate = true;
                    }
                    if (id == 3 && !File.Exists(Path.Combine(destination, "php-cgi.exe")))
                    {
                        _isUpdate = true;
                    }
                }

                // If DoUpdate throws, the error is shown and the return ends the chain, so later
                // stages do not run.
                if (_isUpdate)
                {
                    try
                    {
                        if (id == 1)
                        {
                            // The service is removed before the core files are replaced.
                            UninstallWS();
                        }

                        await DoUpdate(id, name, url, destination, filename, version, removeZipFolder);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                if (id == 1)
                {
                    if (_isUpdate)
                    {
                        // The fetched version is saved only when the core stage actually
                        // reinstalled and DoUpdate completed without throwing.
                        _settings.current_version = _updateInfo.paui.version;
                        _settings.Save();
                    }
                    // The fixed removeZipFolder makes ExtractWithoutTopFolder unpack only the
                    // entries under that folder name inside the server archive.
                    StartPauiDownload(2, "NGINX Server", _updateInfo.nginx.download_url, _updateInfo.nginx.filename, DownloaderClass.pathNginxServer, _updateInfo.nginx.version, removeZipFolder: "nginx-1.28.0");
                }
                else if (id == 2)
                {
                    // Config generation runs after the server stage even when its download was
                    // skipped.
                    NginxClass.ModifyConfig();
                    NginxClass.GenerateDefaultHttpIndex();
                    // For id 3, DoUpdate extracts into a subfolder named after the version, under
                    // the PHP path.
                    StartPauiDownload(3, $"PHP {_updateInfo.php.version}", _updateInfo.php.download_url, _updateInfo.php.filename, DownloaderClass.pathPhp, _updateInfo.php.version);
                }
                else if (id == 3)
                {
                    // This status appears even when the runtime is already installed and nothing
                    // is downloaded.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        StatusText.Text = $"Installing VC++ Runtime...";
                    }));

                    // The out value is discarded. The ini is generated before the runtime check,
                    // whatever the check returns.
                    PHPClass.GeneratePHPIniDefault(_updateInfo.php.version, false, out _);

                    if (!DownloaderClass.IsVcRedistInstalled())
                    {

                        string installerPath = await DownloaderClass.DownloadExe(_updateInfo.php_runtime.download_url, _updateInfo.php_runtime.filename);

                        await Task.Delay(2000);

                        int exitCode = DownloaderClass.InstallExe(installerPath);

                        bool installed = false;
                        string message = string.Empty;

                        // Exit codes 0 and 3010 count as installed. Any other code shows a
                        // warning, and the stage still goes on to "Finished!".
                        switch (exitCode)
                        {
                            case 0: installed = true; message = "Installed successfully."; break;
                            case 3010: installed = true; message = "Installation successful but requires reboot. Restarting system..."; break;
                            case 1603: message = "Fatal error during installation."; break;
                            case 1618: message = "Another installation is in progress."; break;
                            default: message = $"Installer exited with code: {exitCode}"; break;
                        }
                        if (installed)
                        {
                            // For 3010 the message is shown first, then a forced restart is
                            // scheduled in 3 seconds. The return skips the final status update.
                            if (exitCode == 3010) // Reboot only when needed.
                            {
                                MessageBox.Show(message, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "shutdown",
                                    Arguments = "/r /t 3 /f",
                                    CreateNoWindow = true,
                                    UseShellExecute = false
                                });
                                return;
                            }
                        }
                        else
                            MessageBox.Show(message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    await Task.Delay(1000);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        StatusText.Text = $"Finished!";
                        btnPauiLaunch.IsEnabled = true;
                    }));
                }
                else
                {
                    // Reached only for an id outside 1 to 3, because stages 1 and 2 hand off to
                    // the next stage above.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        StatusText.Text = $"Finished!";
                        btnPauiLaunch.IsEnabled = true;
                    }));
                }
            });
        }

        /// <summary>
        /// Shows status, downloads the package in four parallel parts into the temp folder under
        /// filename, and then either unpacks it or runs it. Extraction errors are shown in the
        /// status text and rethrown to StartPauiDownload.
        /// </summary>
        private async Task DoUpdate(int id, string name, string url, string destination, string filename, string version, string? removeZipFolder = null)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                StatusText.Text = $"Please wait...";

                StatusText.Visibility = Visibility.Visible;
                DownloadProgressBar.Visibility = Visibility.Visible;
            }));

            await Task.Delay(1000);

            // download updates.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                StatusText.Text = $"Downloading {name}";

                StatusText.Visibility = Visibility.Visible;
                DownloadProgressBar.Visibility = Visibility.Visible;
            }));

            await Task.Delay(1000);

            // This Progress is created on a pool thread with no synchronization context, so its
            // callback runs on pool threads. The callback therefore still needs Dispatcher.Invoke.
            var progress = new Progress<(int percent, string speed, string size)>(report =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DownloadProgressBar.Value = report.percent;
                    StatusText.Text = $"Downloading... {report.percent}% @ {report.speed} — {report.size}";
                });
            });

            // Download errors come back as exceptions, and StartPauiDownload's catch handles them.
            bool downloadSuccess = await DownloaderClass.ParallelDownloadAsync(url, Path.Combine(DownloaderClass.pathTempFolder, filename), 4, progress);

            if (downloadSuccess)
            {

                Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText.Text = $"Extracting...";
                });

                try
                {
                    await Task.Delay(1000);

                    // A name containing ".zip" is unpacked. Any other file is started as a program
                    // and not waited for.
                    if (filename.Contains(".zip"))
                    {
                        // Stage 3 unpacks into destination\<version>. Stages 1 and 3 pass a null
                        // removeZipFolder, so the whole archive is extracted and sites.json is
                        // preserved.
                        destination = (id == 3 ? Path.Combine(destination, version) : destination);
                        DownloaderClass.ExtractWithoutTopFolder(Path.Combine(DownloaderClass.pathTempFolder, filename), destination, removeZipFolder);
                    }
                    else
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = Path.Combine(DownloaderClass.pathTempFolder, filename),
                            WorkingDirectory = DownloaderClass.pathTempFolder,
                            Arguments = "",
                            UseShellExecute = false,
                            CreateNoWindow = false
                        };
                        Process.Start(psi);
                    }

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        StatusText.Text = $"Done!";
                    }));
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        StatusText.Text = "Extraction failed: " + ex.Message;
                    }));
                    // Rethrowing lets StartPauiDownload show the error and stop the chain after
                    // the status text is set.
                    throw;
                }
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    StatusText.Text = "Download failed.";
                }));
            }
        }
    }
}
