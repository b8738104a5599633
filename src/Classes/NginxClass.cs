using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace paui_installer.Classes
{
    public class NginxClass
    {
        /// <summary>
        /// Inserted with its own eight-space indent and a trailing blank line, so it sits as a
        /// sibling block just above the root location.
        /// </summary>
        private const string phpLocation = @"        location ~ \.php$ {
            root           html;
            fastcgi_pass   127.0.0.1:9000;
            fastcgi_param  SCRIPT_FILENAME  $document_root$fastcgi_script_name;
            include        fastcgi_params;
        }

";

        public static void ForceStop(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        // Only InvalidOperationException, for a process that ended on its own, is
                        // caught; any other error from Kill propagates to the caller.
                        process.Kill();
                        process.WaitForExit();
                    }
                    catch (InvalidOperationException)
                    {
                        // It has exited meanwhile.
                    }
                }
            }
        }

        public static void ModifyConfig()
        {
            string configPath = Path.Combine(DownloaderClass.pathNginxServer, "conf", "nginx.conf");
            string config = File.ReadAllText(configPath);

            // index.php first, in every index directive that doesn't have it first yet.
            config = Regex.Replace(config, @"(?m)^([ \t]*index\s+)(?!\s|index\.php\b)", "$1index.php ");

            // Hand *.php to php-cgi, once, beside the server's root location.
            Match rootLocation = Regex.Match(config, @"(?m)^[ \t]*location / \{");
            // A commented "#location ~ \.php$" line does not count, since the pattern allows only
            // spaces or tabs before "location".
            if (rootLocation.Success && !Regex.IsMatch(config, @"(?m)^[ \t]*location ~ \\\.php\$"))
            {
                // rootLocation.Index is the start of that line, indentation included, so the root
                // location keeps its layout below the new block.
                config = config.Insert(rootLocation.Index, phpLocation);
            }

            File.WriteAllText(configPath, config);
        }

        public static void GenerateDefaultHttpIndex()
        {
            string htmlFolder = Path.Combine(DownloaderClass.pathNginxServer, "html");
            Directory.CreateDirectory(htmlFolder);
            File.WriteAllText(Path.Combine(htmlFolder, "index.html"), @"<!DOCTYPE html>
<html>
<head>
<title>PAUI+</title>
</head>
<body>
<h1>PAUI+</h1>
<p>The web server is running.</p>
</body>
</html>
");
        }
    }
}
