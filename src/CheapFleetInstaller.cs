/*
 * Checks that every file in a fixed release manifest is present under the executable's folder and
 * matches its recorded SHA-256, then, unless asked only to verify, runs the bundled PowerShell
 * install script and reports the outcome in a message box. Main calls VerifyComponents first,
 * which walks the Components table and hashes each file through HashFile. Any failure, whether a
 * bad argument, a missing or altered file or a nonzero script exit, ends in Fail, which returns
 * exit code 2 and shows an error box only outside verify-only mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class CheapFleetInstaller
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Verify-only mode needs exactly one argument, matched case-insensitively:
        // {"--VERIFY-ONLY"} sets quiet, while {"--verify-only", "x"} or {"-v"} leaves it false and
        // is rejected below.
        bool quiet = args.Length == 1 && string.Equals(args[0], "--verify-only", StringComparison.OrdinalIgnoreCase);
        if (args.Length != 0 && !quiet)
        {
            return Fail("This installer does not accept command-line options. Run install\\Install-CheapFleet.ps1 directly for an advanced or automated installation.", quiet);
        }

        try
        {
            // The base directory is the folder holding the executable, not the working directory,
            // so the manifest paths resolve beside the installer wherever it is launched from.
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            // Verification runs before the script path is built, so no bundled file is executed
            // until every manifest entry has passed.
            VerifyComponents(root);
            if (quiet)
            {
                return 0;
            }

            string script = Path.Combine(root, "install", "Install-CheapFleet.ps1");
            var startInfo = new ProcessStartInfo();
            // The full path under the system folder is tried first, and the bare name only when
            // that file is absent, leaving the search path to find it.
            startInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(startInfo.FileName))
            {
                startInfo.FileName = "powershell.exe";
            }
            // The script path is wrapped in quotes so folders with spaces stay one argument to
            // -File.
            startInfo.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script.Replace("\"", "\\\"") + "\" -LaunchAfterInstall";
            startInfo.WorkingDirectory = root;
            // With shell execution off the process is started directly, which lets the code wait
            // on it and read its exit code.
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("Windows could not start the verified installer.");
                }
                process.WaitForExit();
                // Any nonzero script exit is turned into an exception, so it reaches Fail through
                // the catch below and Main returns 2 rather than 0.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("CheapFleet Trial was not installed. The installer exited with code " + process.ExitCode + ". Review its message or open docs\\TROUBLESHOOTING.md.");
                }
            }

            MessageBox.Show(
                "CheapFleet Trial was installed separately and is opening in safe simulation mode. Use the CheapFleet Trial shortcut to return to it.",
                "CheapFleet Trial installation complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            // Exceptions from verification, file access and process launch all end here, and their
            // message becomes the error box text.
            return Fail(ex.Message, quiet);
        }
    }

    /// <summary>
    /// One manifest entry: a forward-slash path relative to the installer folder and the expected
    /// digest as lowercase hexadecimal.
    /// </summary>
    private sealed class Component
    {
        internal readonly string Path;
        internal readonly string Sha256;

        internal Component(string path, string sha256)
        {
            Path = path;
            Sha256 = sha256;
        }
    }

    /// <summary>
    /// Entries are checked in this order and the first failure stops the run, so later files are
    /// not hashed once one is missing or altered.
    /// </summary>
    private static readonly Component[] Components = new Component[]
    {
        new Component("cheapfleet-0.4.1-py3-none-any.whl", "0d445dfe81d8dd24b5881d71d8788cc84fb9b086c3db408b9cee7bdbf98d0566"), new Component("install/Start-CheapFleet.ps1", "c5906788e766d22de80615405595e9f5624331115415321953c5ab1c9496b7e0"), new Component("install/Install-CheapFleet.ps1", "2df99658d059e9a35eba8277c9dd2eba5f4b8194ab551db7788fe0be50cf44bf"), new Component("install/Create-SupportBundle.ps1", "70bf91ddc343d8ca5ab0e0efdddec5f016094f14f20f1a14cc2fb0fc8c7eb2d6"), new Component("install/Configure-VastApiKey.ps1", "04839062fc8dcc2498173a74e1dae7ab2021b485d1ef39cdf2592f4f3d3d110a"), new Component("install/Backup-CheapFleet.ps1", "51026af5f8f30754896ebff1e557df3c5e08e4984bf92af10bbcbed476f91198"), new Component("docs/walkthrough-assets/04-supervised-live.png", "dea53176d2ee3b68c58f9fa40985f1810338ad557e3b18a932dba461d6b4f0e0"), new Component("docs/walkthrough-assets/03-zero-spend-simulation.png", "4f102330acb1679d2f708f67bc260f8581fb63bbd4debf0f98ceded7692727c8"), new Component("docs/walkthrough-assets/02-workload-builder.png", "f4ac837c7729f2eb5ff7a1e88f4c9358effe807c53eeb7d7e2ab7bb84cf205a0"), new Component("docs/walkthrough-assets/01-command-center.png", "b152e78f231b9c6f3ba3c5b4c2ad36710fd867a9f57dc6dd09c0f53e565b8d8a"), new Component("docs/WORKLOADS.md", "1660fa45e5c042c8c92ca2572b4e26fc5bb0b5288a58cebad79b3303eda83d50"), new Component("docs/VERIFY_DOWNLOAD.md", "98d910d3554cd8a2c56e9119411d003573f62bf0061e5cb4d85cd3181e487e67"), new Component("docs/USER_GUIDE.md", "fa2dbe539ef360c14fdbd6c6da80b3012892b2bd4f790fbb6ca511ec2fcd3cfd"), new Component("docs/TROUBLESHOOTING.md", "e56a5f7f59088eea92b9bf0990823f2069affcd07f83e9f2cc41a8f16802af4c"), new Component("install/Stop-CheapFleet.ps1", "3d34e0977c7a763fe4960cf55179f683fbe9cec375a587f0e2ce517ff167fc9a"), new Component("docs/TRIAL-TERMS.txt", "d5cb8a3fe836b43503388a07578823fbe810909a67caa9080072288d3e8c8dc9"), new Component("docs/START-HERE.txt", "853a51d52af9e60d5b9ffe9e524a0b9861ada725b3803e5e54cbf605b473ff1a"), new Component("docs/PYTHON_LICENSE.txt", "e500ab9a4d49ca8830846364f79f1d5181b2e7249f03fe47a71d2652d7b615ab"), new Component("docs/PRODUCT_BOUNDARIES.md", "db0b5e964c7354550f706e3fe1e16290fc4aa29e23cf3e37ed193ff0f17bfdce"), new Component("docs/PRIVACY.md", "a909786f25fd21ce40961cf536526759215ea198478e454b17a46a839c1edfd7"), new Component("docs/INSTALLATION.md", "61d30e64b1981b169ed420548d27b91e0b14eab58cdeb997951bd783bfdf4de2"), new Component("docs/GUIDED_WALKTHROUGH.html", "aa67ccad048a64a81ca3168ca01832552a834161cffae90ca79fbe1c24b975ad"), new Component("START-HERE.txt", "dc323099224b73fe35a5d76bfb34cc20df2d891f29bbc91f195e71f4f098ee66"), new Component("LICENSE.txt", "c9b28b6dd2f8ce0136763ee716f34d5a0b2a9dc657ad8ecc1856a9ab17fa4c1f"), new Component("Create Support Bundle.cmd", "9c184baaddab7841c0765577e6906bd50c0f9595b631d8668b337abaec6a3fd8"), new Component("Configure Vast API Key.cmd", "1b441a6daacd0f9b3c689ba69ae60973e1c817f8ac29f1253c1645ad94b2e9a8"), new Component("config.example.json", "74d484cde3aea945a71c7280505e91e19dd59f5a4e4cefb9926cfce89286e70d"), new Component("CHECKSUMS.txt", "b896e167eeb8d2e815ac1d6048f1b2557931c9aaf874c53fdd0dfa894e942639"), new Component("CheapFleet.exe", "a6044bb32c365fcbe536f1b16ee6e5c8cc88bdde6a8ee023241d4f677ab608ed"), new Component("docs/SUPPORT_TERMS.md", "2890542776f109ee7cfd99bb811858769d95d4fec531371de3094cdb324f6e02"), new Component("install/Uninstall-CheapFleet.ps1", "c02b70d6e53b1f8e966a0133fc46ab17e66f085e3e5daef30e9c2075918374cc"),
    };

    private static void VerifyComponents(string root)
    {
        // Trailing separators are removed and one is added back, so "C:\App\" and "C:\App" both
        // give the prefix "C:\App\"; without the added separator a sibling such as "C:\AppOther\x"
        // would also match.
        string normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string rootPrefix = normalizedRoot + Path.DirectorySeparatorChar;
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Component component in Components)
        {
            // Paths are compared as written in the manifest, ignoring case, so "docs/a.md" and
            // "DOCS/A.md" count as a duplicate.
            if (!seenPaths.Add(component.Path))
            {
                throw new InvalidDataException("The embedded release manifest contains a duplicate path.");
            }
            // GetFullPath collapses any ".." segments, so an entry like "../x" resolves outside
            // the root and fails the prefix test below.
            string path = Path.GetFullPath(Path.Combine(root, component.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                throw new FileNotFoundException("The CheapFleet download is incomplete. Download and extract the full ZIP again. Missing: " + component.Path);
            }
            string actual = HashFile(path);
            // The comparison is ordinal and HashFile emits lowercase hex, so a manifest digest
            // written in uppercase would never match.
            if (!string.Equals(actual, component.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException(component.Path + " failed its SHA-256 integrity check. Do not install this copy; download it again from the authorized sales channel.");
            }
        }
    }

    /// <summary>
    /// Reads the whole file through the hash and returns 64 lowercase hex characters for the
    /// 32-byte digest; "x2" turns byte 10 into "0a".
    /// </summary>
    private static string HashFile(string path)
    {
        using (SHA256 sha256 = SHA256.Create())
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] bytes = sha256.ComputeHash(stream);
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Every failure path returns 2; quiet mode suppresses only the message box, leaving the exit
    /// code as the sole signal.
    /// </summary>
    private static int Fail(string message, bool quiet)
    {
        if (!quiet)
        {
            MessageBox.Show(message, "CheapFleet Trial installation stopped", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return 2;
    }
}
