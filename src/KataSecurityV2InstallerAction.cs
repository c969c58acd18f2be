/*
 * Checks a mode and a SID, reads a gzip-compressed PowerShell script embedded in the assembly, and
 * runs it in Windows PowerShell with those two values as parameters. The compressed bytes are
 * base64-encoded into a wrapper command that unpacks and invokes them, and the child's exit code
 * is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

internal static class KataSecurityV2InstallerAction
{
    private static int Main(string[] args)
    {
        // The SID pattern admits only digits and hyphens after an S-1-5-21 or S-1-12-1 prefix with
        // exactly four sub-authorities (e.g. S-1-5-21-1-2-3-4), so no quote can end the
        // single-quoted literals below.
        if (args.Length != 2
            || (args[0] != "Repair" && args[0] != "Verify")
            || !Regex.IsMatch(args[1], @"\AS-1-(?:5-21|12-1)(?:-[0-9]{1,10}){4}\z"))
        {
            return 2;
        }

        try
        {
            string encodedScript;
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("SecurityV2.ps1.gz"))
            using (var compressed = new MemoryStream())
            {
                resource.CopyTo(compressed);
                // The bytes stay compressed and are unpacked inside PowerShell.
                encodedScript = Convert.ToBase64String(compressed.ToArray());
            }

            var script =
                "$data=[Convert]::FromBase64String('" + encodedScript + "');" +
                "$memory=[IO.MemoryStream]::new($data);" +
                "$gzip=[IO.Compression.GZipStream]::new($memory,[IO.Compression.CompressionMode]::Decompress);" +
                "$reader=[IO.StreamReader]::new($gzip,[Text.Encoding]::UTF8);" +
                "try{$script=$reader.ReadToEnd()}finally{$reader.Dispose()};" +
                "& ([scriptblock]::Create($script)) -Mode '" + args[0] + "' -CadUserSid '" + args[1] + "'";

            var powershellDirectory = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0");
            var start = new ProcessStartInfo(Path.Combine(powershellDirectory, "powershell.exe"))
            {
                Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                WorkingDirectory = powershellDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception)
        {
            // Covers failures such as a missing resource stream or a failed process start.
            return 3;
        }
    }
}
