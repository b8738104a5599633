/*
 * Creates php.ini for one PHP version folder under DownloaderClass.pathPhp from the
 * php.ini-development beside it, uncommenting extension_dir and each extension in the fixed list.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace paui_installer.Classes
{
    public class PHPClass
    {
        private static readonly string[] extensions = { "curl", "fileinfo", "gd", "mbstring", "mysqli", "openssl", "zip" };

        public static void GeneratePHPIniDefault(string version, bool overwrite, out string GeneratedPath)
        {
            string phpFolder = Path.Combine(DownloaderClass.pathPhp, version);
            GeneratedPath = Path.Combine(phpFolder, "php.ini");

            // An existing php.ini is kept unless overwrite is true; GeneratedPath is set before
            // this check, so callers get the path either way.
            if (File.Exists(GeneratedPath) && !overwrite)
                return;

            string ini = File.ReadAllText(Path.Combine(phpFolder, "php.ini-development"));
            ini = Regex.Replace(ini, @"(?m)^;(extension_dir = ""ext"")", "$1");
            foreach (string extension in extensions)
            {
                // Only the setting lines: the file's examples, such as ";   extension=mysqli", stay comments.
                ini = Regex.Replace(ini, @"(?m)^;(extension=" + extension + @")\b", "$1");
            }

            File.WriteAllText(GeneratedPath, ini);
        }
    }
}
