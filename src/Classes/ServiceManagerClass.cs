/*
 * Removes a Windows service and its files: it stops the named service if it is installed, waits
 * for it to stop, deletes it with sc.exe, then deletes the service executable and each given
 * folder with everything in it. A missing service, file or folder is skipped rather than treated
 * as an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace paui_installer.Classes
{
    public class ServiceManagerClass
    {
        public static void StopUninstallAndCleanup(string serviceName, TimeSpan timeout, string serviceExePath, params string[] folders)
        {
            using (var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
            {
                if (service != null)
                {
                    if (service.CanStop)
                        service.Stop();
                    // Throws if the service has not stopped within timeout, so nothing is deleted
                    // then; this wait also runs when CanStop is false.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    var psi = new ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = $"delete \"{serviceName}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var process = Process.Start(psi)!;
                    process.WaitForExit();
                    // A failed delete throws before any file or folder is touched.
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException($"sc.exe delete {serviceName} exited with code {process.ExitCode}.");
                }
            }

            if (File.Exists(serviceExePath))
                File.Delete(serviceExePath);

            foreach (string folder in folders)
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
