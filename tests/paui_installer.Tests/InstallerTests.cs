/*
 * Exercises the installer classes against a fresh temporary folder for each test: the constructor
 * creates it and points SystemDrive and TMPDIR into it, and Dispose deletes it. ServeAsync plays
 * the update server by serving the www subfolder over HTTP on a loopback port. MakeZip builds the
 * archives that the download and extraction tests use, and each test puts its files in place
 * before calling the code under test. Two tests start a shell script and a copy of /bin/sleep, so
 * they need a Unix-like system.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using paui_installer.Classes;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// The tests set SystemDrive and TMPDIR for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace paui_installer.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root from a new
        /// GUID.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "paui_tests_" + Guid.NewGuid().ToString("N"));
        private readonly string www;

        public InstallerTests()
        {
            www = Path.Combine(root, "www");
            Directory.CreateDirectory(www);
            Directory.CreateDirectory(Path.Combine(root, "tmp"));
            // Ends with a separator, as a drive root such as C:\ does.
            Environment.SetEnvironmentVariable("SystemDrive", root + Path.DirectorySeparatorChar);
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(root, "tmp"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", null);
            // Removes everything the test wrote, downloads and extracted files included.
            Directory.Delete(root, true);
        }

        // Serves www on 127.0.0.1 as the update server does.
        private async Task<WebApplication> ServeAsync()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the system pick a free port; after StartAsync, server.Urls holds the
            // real address that Url reads.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            // ServeUnknownFileTypes serves any file put in www, whatever its extension.
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(www), ServeUnknownFileTypes = true });
            await app.StartAsync();
            return app;
        }

        private static string Url(WebApplication server, string file)
        {
            return server.Urls.First() + "/" + file;
        }

        private static void MakeZip(string path, params (string name, byte[] data)[] entries)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                stream.Write(data);
            }
        }

        [Fact]
        public async Task UpdateCheckReadsAllComponentsAndGivesNullWithoutUpdateJson()
        {
            string[] names = { "paui", "nginx", "php", "php_runtime" };
            string updateJson = Path.Combine(www, "update.json");
            // Each value names its component, e.g.
            // "paui":{"version":"v-paui","download_url":"u-paui","filename":"f-paui"}, so a
            // component read from the wrong key fails the check below.
            File.WriteAllText(updateJson, "{" + string.Join(",", names.Select(n => $@"""{n}"":{{""version"":""v-{n}"",""download_url"":""u-{n}"",""filename"":""f-{n}""}}")) + "}");
            await using var server = await ServeAsync();
            // Read on every fetch, so setting it here points UpdateInfoClass at this server.
            Environment.SetEnvironmentVariable("PAUI_UPDATE_URL", Url(server, "update.json"));

            var info = await UpdateInfoClass.FetchUpdateInfoAsync();

            Assert.NotNull(info);
            foreach (var (name, component) in new[] { ("paui", info.paui), ("nginx", info.nginx), ("php", info.php), ("php_runtime", info.php_runtime) })
            {
                Assert.Equal(($"v-{name}", $"u-{name}", $"f-{name}"), (component.version, component.download_url, component.filename));
            }

            // Served but not JSON: the parse fails and the fetch gives null.
            File.WriteAllText(updateJson, "<html></html>");
            Assert.Null(await UpdateInfoClass.FetchUpdateInfoAsync());

            // Now the server answers 404, which also gives null.
            File.Delete(updateJson);
            Assert.Null(await UpdateInfoClass.FetchUpdateInfoAsync());
        }

        [Fact]
        public async Task CoreDownloadsInPartsAndExtractsKeepingSitesJson()
        {
            // 3 << 20 is 3,145,728 bytes; seed 1 makes the random content the same on every run.
            byte[] exe = new byte[3 << 20];
            new Random(1).NextBytes(exe);
            string zipPath = Path.Combine(www, "paui.zip");
            MakeZip(zipPath, ("paui.exe", exe), ("sites.json", Encoding.UTF8.GetBytes("[]")));
            Directory.CreateDirectory(DownloaderClass.pathPauiPlus);
            string sitesJson = Path.Combine(DownloaderClass.pathPauiPlus, "sites.json");
            // An existing sites.json with a site in it; the archive's own "[]" must not replace
            // it.
            File.WriteAllText(sitesJson, @"[""my-site""]");
            await using var server = await ServeAsync();
            string downloaded = Path.Combine(DownloaderClass.pathTempFolder, "paui.zip");

            // Four parts, with a progress sink that reports nowhere; the downloaded file must
            // match the served zip byte for byte.
            Assert.True(await DownloaderClass.ParallelDownloadAsync(Url(server, "paui.zip"), downloaded, 4, new Progress<(int percent, string speed, string size)>()));
            Assert.Equal(File.ReadAllBytes(zipPath), File.ReadAllBytes(downloaded));

            // null as the top folder, since this archive's entries sit at its root.
            DownloaderClass.ExtractWithoutTopFolder(downloaded, DownloaderClass.pathPauiPlus, null);
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(DownloaderClass.pathPauiPlus, "paui.exe")));
            Assert.Equal(@"[""my-site""]", File.ReadAllText(sitesJson));

            // A file the server does not have makes the download throw InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => DownloaderClass.ParallelDownloadAsync(Url(server, "missing.zip"), downloaded, 4));
        }

        [Fact]
        public void NginxExtractLaysFilesWithoutTopFolder()
        {
            string zipPath = Path.Combine(root, "nginx.zip");
            // Names ending in "/" are folder entries; the empty logs folder must still be created,
            // and the top folder itself must not appear.
            MakeZip(zipPath, ("nginx-1.28.0/", Array.Empty<byte>()), ("nginx-1.28.0/logs/", Array.Empty<byte>()),
                ("nginx-1.28.0/nginx.exe", Encoding.UTF8.GetBytes("exe")), ("nginx-1.28.0/conf/nginx.conf", Encoding.UTF8.GetBytes("conf")));

            DownloaderClass.ExtractWithoutTopFolder(zipPath, DownloaderClass.pathNginxServer, "nginx-1.28.0");

            Assert.Equal("exe", File.ReadAllText(Path.Combine(DownloaderClass.pathNginxServer, "nginx.exe")));
            Assert.Equal("conf", File.ReadAllText(Path.Combine(DownloaderClass.pathNginxServer, "conf", "nginx.conf")));
            Assert.True(Directory.Exists(Path.Combine(DownloaderClass.pathNginxServer, "logs")));
            Assert.False(Directory.Exists(Path.Combine(DownloaderClass.pathNginxServer, "nginx-1.28.0")));

            string climbingZipPath = Path.Combine(root, "nginx-climbing.zip");
            // An entry whose name climbs out of the top folder with ".." must make extraction
            // throw IOException and write nothing outside the target.
            MakeZip(climbingZipPath, ("nginx-1.28.0/../outside.txt", Encoding.UTF8.GetBytes("out")));
            Assert.Throws<IOException>(() => DownloaderClass.ExtractWithoutTopFolder(climbingZipPath, DownloaderClass.pathNginxServer, "nginx-1.28.0"));
            Assert.False(File.Exists(Path.Combine(DownloaderClass.pathNginxServer, "..", "outside.txt")));
        }

        [Fact]
        [SupportedOSPlatform("linux")]
        public async Task VcRuntimeIsDownloadedAndRunWithItsExitCode()
        {
            // A shell script under the installer's name that exits 42 only when given exactly
            // "/install /quiet /norestart" and 1 otherwise, so the asserted 42 shows that both the
            // arguments and the exit code pass through InstallExe.
            File.WriteAllText(Path.Combine(www, "vc_redist.x64.exe"), "#!/bin/sh\n[ \"$*\" = \"/install /quiet /norestart\" ] && exit 42\nexit 1\n");
            await using var server = await ServeAsync();

            string installerPath = await DownloaderClass.DownloadExe(Url(server, "vc_redist.x64.exe"), "vc_redist.x64.exe");
            // Sets execute permission so the script can be started.
            File.SetUnixFileMode(installerPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Equal(Path.Combine(DownloaderClass.pathTempFolder, "vc_redist.x64.exe"), installerPath);
            Assert.Equal(42, DownloaderClass.InstallExe(installerPath));
        }

        [Fact]
        public void NginxSetupHandsPhpToPhpCgiOnceAndWritesDefaultPage()
        {
            string conf = Path.Combine(DownloaderClass.pathNginxServer, "conf", "nginx.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(conf)!);
            // A small config with a root location and a commented-out PHP block.
            File.WriteAllText(conf, "http {\n    server {\n        listen       80;\n\n        location / {\n            root   html;\n            index  index.html index.htm;\n        }\n\n"
                + "        #location ~ \\.php$ {\n        #    fastcgi_pass   127.0.0.1:9000;\n        #}\n    }\n}\n");

            NginxClass.ModifyConfig();
            string once = File.ReadAllText(conf);
            // A second run must leave the file exactly as the first left it.
            NginxClass.ModifyConfig();

            Assert.Equal(once, File.ReadAllText(conf));
            Assert.Contains("index  index.php index.html index.htm;", once);
            // Exactly one active PHP location; the commented one does not match, since "#" comes
            // before "location".
            Assert.Single(Regex.Matches(once, @"(?m)^\s*location ~ \\\.php\$ \{\s*root\s+html;\s*fastcgi_pass\s+127\.0\.0\.1:9000;"));
            Assert.Contains("SCRIPT_FILENAME  $document_root$fastcgi_script_name;", once);
            Assert.Contains("include        fastcgi_params;", once);

            NginxClass.GenerateDefaultHttpIndex();
            Assert.Contains("PAUI+", File.ReadAllText(Path.Combine(DownloaderClass.pathNginxServer, "html", "index.html")));
        }

        [Fact]
        public void PhpIniEnablesExtensionsAndKeepsAnExistingIni()
        {
            string folder = Path.Combine(DownloaderClass.pathPhp, "8.4.1");
            Directory.CreateDirectory(folder);
            // The indented example line must stay commented, and pdo_mysql is not in the enabled
            // list, so it stays commented too.
            File.WriteAllText(Path.Combine(folder, "php.ini-development"), ";   extension=mysqli\n;extension_dir = \"ext\"\n;extension=mysqli\n;extension=pdo_mysql\n");

            PHPClass.GeneratePHPIniDefault("8.4.1", false, out string GeneratedPath);

            Assert.Equal(Path.Combine(folder, "php.ini"), GeneratedPath);
            Assert.Equal(";   extension=mysqli\nextension_dir = \"ext\"\nextension=mysqli\n;extension=pdo_mysql\n", File.ReadAllText(GeneratedPath));

            // A user's edit survives a later call with overwrite false.
            File.WriteAllText(GeneratedPath, "edited");
            PHPClass.GeneratePHPIniDefault("8.4.1", false, out _);
            Assert.Equal("edited", File.ReadAllText(GeneratedPath));
        }

        [Fact]
        public void ForceStopEndsTheProcessesOfThatName()
        {
            // A name of this test's own, within the 15 characters that Linux keeps of a process name.
            string name = "pauit" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A copy of /bin/sleep under the unique name, so ForceStop can reach only this
            // process.
            string exe = Path.Combine(root, name);
            File.Copy("/bin/sleep", exe);
            using var process = Process.Start(exe, "60");
            try
            {
                NginxClass.ForceStop(name);

                // ForceStop waits for each process to exit, so it has already exited here.
                Assert.True(process.HasExited);
            }
            finally
            {
                // Kills the process only if an assertion failed before it ended, so no sleeper
                // outlives the test.
                if (!process.HasExited)
                    process.Kill();
            }
        }
    }
}
