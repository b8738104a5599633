/*
 * Provides static helpers an installer uses to build fixed folders under the system drive,
 * download files, unpack archives and run a setup program. ParallelDownloadAsync checks the URL
 * with a HEAD request and splits the byte range into parts that are fetched at the same time into
 * temp files. It reports combined progress, then joins the parts in order into the target file.
 * ExtractWithoutTopFolder either unpacks a whole archive while keeping an existing sites.json, or
 * unpacks only the entries under one top folder. DownloadExe and InstallExe work as a pair: fetch
 * an installer to the temp folder, then run it silently and return its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace paui_installer.Classes
{
    public class DownloaderClass
    {
        /// <summary>
        /// Reads the SystemDrive environment variable on every access. The path properties below
        /// append fixed subfolders to it, e.g. "C:" becomes "C:\paui\core".
        /// </summary>
        public static string systemDrive
        {
            get { return Environment.GetEnvironmentVariable("SystemDrive"); }
        }
        public static string pathPauiPlus
        {
            get { return systemDrive + @"\paui\core"; }
        }

        public static string pathPauiBackUp
        {
            get { return systemDrive + @"\paui\backup"; }
        }

        public static string pathNginxServer
        {
            get { return systemDrive + @"\paui\components\server\nginx"; }
        }

        public static string pathMySQL
        {
            get { return systemDrive + @"\paui\components\server\mysql"; }
        }

        public static string pathPhp
        {
            get { return systemDrive + @"\paui\components\php"; }
        }

        /// <summary>
        /// GetTempPath returns a path that ends in a separator, and callers add file names to it
        /// with Path.Combine.
        /// </summary>
        public static string pathTempFolder
        {
            get { return System.IO.Path.GetTempPath(); }
        }


        /// <summary>
        /// Creates the folder when it does not exist, so a missing folder reports empty and exists
        /// afterward. Both files and subfolders count as entries.
        /// </summary>
        public static bool IsFolderEmpty(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Returns true only when the key exists and its Installed value is an integer equal to 1.
        /// A missing key, a missing value or any other type gives false.
        /// </summary>
        public static bool IsVcRedistInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (key == null) return false;
                var value = key.GetValue("Installed");
                return value is int i && i == 1;
            }
        }

        /// <summary>
        /// Holds the whole response in memory, then writes it to the temp folder under the given
        /// name, replacing any file already there. The returned path is what InstallExe expects. A
        /// non-success status makes GetByteArrayAsync throw.
        /// </summary>
        public static async Task<string> DownloadExe(string url, string filename)
        {
            string installerPath = Path.Combine(Path.GetTempPath(), filename);
            using (var httpClient = new HttpClient())
            {
                var data = await httpClient.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(installerPath, data);
            }

            return installerPath;
        }


        /// <summary>
        /// Needs a positive parallelParts and a server that answers HEAD with Accept-Ranges: bytes
        /// and a Content-Length; otherwise it throws before any part starts. It returns true when
        /// it finishes, and every failure comes back as an exception, including a failed part
        /// through Task.WhenAll.
        /// </summary>
        public static async Task<bool> ParallelDownloadAsync(string url, string destinationPath, int parallelParts = 4, IProgress<(int percent, string speed, string size)>? progress = null)
        {
            var handler = new SocketsHttpHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");

            var headRequest = new HttpRequestMessage(HttpMethod.Head, url);
            var headResponse = await client.SendAsync(headRequest);
            if (!headResponse.IsSuccessStatusCode || !headResponse.Headers.AcceptRanges.Contains("bytes"))
                throw new InvalidOperationException("Server does not support partial content.");

            long totalSize = headResponse.Content.Headers.ContentLength ?? -1;
            if (totalSize <= 0)
                throw new Exception("Invalid content length.");

            // Each part gets chunkSize bytes, and the last part also takes the remainder. For
            // example, 10 bytes in 4 parts gives chunkSize 2 and the ranges 0-1, 2-3, 4-5 and 6-9.
            // Range ends are inclusive, hence the minus one.
            long chunkSize = totalSize / parallelParts;
            var tasks = new List<Task>();
            string[] tempFiles = new string[parallelParts];
            var stopwatch = Stopwatch.StartNew();
            // Shared by all part tasks and updated with Interlocked.Add, so progress reflects the
            // total across parts.
            long totalDownloaded = 0;

            for (int i = 0; i < parallelParts; i++)
            {
                long from = i * chunkSize;
                long to = (i == parallelParts - 1) ? totalSize - 1 : (from + chunkSize - 1);
                // Each part writes to its own temp file, and the array keeps these files in range
                // order for the join below.
                string tempPath = Path.GetTempFileName();
                tempFiles[i] = tempPath;

                // from, to and tempPath are declared inside the loop body, so each task captures
                // its own range and file.
                tasks.Add(Task.Run(async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Range = new RangeHeaderValue(from, to);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    // A non-success status throws here, and the exception ends this part's task.
                    response.EnsureSuccessStatusCode();

                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    byte[] buffer = new byte[4 << 20]; // 4MB
                    int read;

                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read));
                        Interlocked.Add(ref totalDownloaded, read);

                        if (progress != null)
                        {
                            // The percentage is integer division on the combined count; e.g. 5 MB
                            // of 20 MB gives 25. Reports can come from several part tasks at once.
                            int percent = (int)(totalDownloaded * 100 / totalSize);
                            // The speed is an average since the stopwatch started, not the current
                            // rate.
                            string speed = FormatSpeed(totalDownloaded / stopwatch.Elapsed.TotalSeconds);
                            string sizeInfo = $"{FormatSize(totalDownloaded)} of {FormatSize(totalSize)}";
                            progress.Report((percent, speed, sizeInfo));
                        }
                    }
                }));
            }

            // Waits for every part. If any part throws, the exception is rethrown here and the
            // join below does not run.
            await Task.WhenAll(tasks);

            // Overwrites destinationPath and appends the parts in index order, which puts the
            // bytes back in their original order. The temp files are deleted only after the join
            // completes.
            using var dest = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
            foreach (var file in tempFiles)
            {
                using var partStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                await partStream.CopyToAsync(dest);
            }
            foreach (var file in tempFiles)
                File.Delete(file);

            return true;
        }

        /// <summary>
        /// Switches units at 1,048,576 bytes. For example, 524,288 B/s shows as "512.00 KB/s" and
        /// 2,097,152 B/s as "2.00 MB/s". FormatSize uses the same threshold.
        /// </summary>
        private static string FormatSpeed(double bytesPerSec)
        {
            return bytesPerSec < 1_048_576 ? $"{bytesPerSec / 1024:0.00} KB/s" : $"{bytesPerSec / 1_048_576:0.00} MB/s";
        }

        private static string FormatSize(double bytes)
        {
            return bytes < 1_048_576 ? $"{bytes / 1024:0.00} KB" : $"{bytes / 1_048_576:0.00} MB";
        }

        /// <summary>
        /// A null or whitespace removeFolder extracts the whole archive. Any other value extracts
        /// only the entries under that top folder, with the prefix removed.
        /// </summary>
        public static void ExtractWithoutTopFolder(string zipPath, string destination, string? removeFolder = "wordpress")
        {
            if (string.IsNullOrWhiteSpace(removeFolder))
            {
                // sites.json in the destination is copied to the backup folder before extraction
                // and copied back afterward, so an archive entry with the same name cannot replace
                // it. The restore runs whenever the backup file exists.
                string sitesJson = System.IO.Path.Combine(destination, "sites.json");
                string sitesJsonBak = System.IO.Path.Combine(pathPauiBackUp, "sites.json.bak");

                if (!Directory.Exists(pathPauiBackUp))
                    Directory.CreateDirectory(pathPauiBackUp);

                if (File.Exists(sitesJson))
                    File.Copy(sitesJson, sitesJsonBak, true);

                ZipFile.ExtractToDirectory(zipPath, destination, true);

                if (File.Exists(sitesJsonBak))
                    File.Copy(sitesJsonBak, sitesJson, true);
            }
            else
            {
                using var archive = ZipFile.OpenRead(zipPath);
                foreach (var entry in archive.Entries)
                {
                    // Entries outside removeFolder are ignored. With "wordpress", the entry
                    // "wordpress/wp-admin/a.php" goes to destination\wp-admin\a.php. The folder's
                    // own entry leaves an empty relative path and is skipped.
                    if (entry.FullName.StartsWith(removeFolder + "/"))
                    {
                        string relativePath = entry.FullName.Substring((removeFolder + "/").Length);
                        if (string.IsNullOrWhiteSpace(relativePath)) continue;

                        // The resolved path must lie inside the destination, compared
                        // case-insensitively. An entry containing "../" that resolves outside
                        // stops the extraction with an IOException; entries written before it stay
                        // on disk.
                        string destPath = Path.GetFullPath(Path.Combine(destination, relativePath));
                        if (!destPath.StartsWith(Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new IOException($"Zip entry '{entry.FullName}' would be extracted outside '{destination}'.");

                        // Folder entries in a zip end with a slash and hold no data, so only a
                        // directory is created.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(destPath);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the installer directly with silent, no-restart switches and blocks the calling
        /// thread until it exits. The caller interprets the returned exit code.
        /// </summary>
        public static int InstallExe(string installerPath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = psi };
            process.Start();
            process.WaitForExit();

            return process.ExitCode;
        }
    }
}
