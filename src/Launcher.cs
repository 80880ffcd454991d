/*
 * Checks the embedded game file against a fixed SHA-256 digest, copies it into a per-user folder
 * through a verified temporary file, and opens it in an Edge or Chrome app window or, failing
 * that, the default handler. Main reads and checks the game, then either runs Verify, a self-test
 * that returns a numeric exit code, or takes a named mutex, shows the launch window and asks
 * Prepare for the local path. Prepare and IsCurrent share one rule: a copy counts as current only
 * when both its length and its digest match the given bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Launcher {
    private const string GameName = "Unbounded-Legacy.html";

    /// <summary>
    /// Reads the embedded resource fully into memory and rejects it unless its uppercase, dash-free
    /// SHA-256 hex equals the fixed digest, so every later step works on checked bytes.
    /// </summary>
    private static byte[] ReadGame() {
        using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream(GameName)) {
            if (stream == null) {
                throw new InvalidDataException("The game is missing from this copy.");
            }
            using (var copy = new MemoryStream()) {
                stream.CopyTo(copy);
                var game = copy.ToArray();
                using (var sha = SHA256.Create()) {
                    var digest = BitConverter.ToString(sha.ComputeHash(game)).Replace("-", "");
                    if (digest != BuildInfo.Sha256) {
                        throw new InvalidDataException("The game data is incomplete. Download a fresh copy.");
                    }
                }
                return game;
            }
        }
    }

    private static bool IsCurrent(string path, byte[] game) {
        // Comparing length first rejects a wrong-sized file without hashing it; only a same-size
        // file is read and its digest compared ordinally with Release.Digest of the game bytes.
        if (!File.Exists(path) || new FileInfo(path).Length != game.Length) {
            return false;
        }
        using (var input = File.OpenRead(path))
        using (var sha = SHA256.Create()) {
            return string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), Release.Digest(game), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// An already matching destination is returned untouched, keeping its timestamp. Otherwise the
    /// bytes go to a uniquely named temp file in the same directory, which is verified before being
    /// swapped in, so the destination is never left half-written.
    /// </summary>
    private static string Prepare(string directory, byte[] game) {
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, GameName);
        if (IsCurrent(destination, game)) {
            return destination;
        }
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // CreateNew with no sharing makes the write fail rather than overwrite if the
            // generated name already exists.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                output.Write(game, 0, game.Length);
            }
            if (!IsCurrent(temporary, game)) {
                throw new IOException("Unable to verify the local game copy.");
            }
            try {
                if (File.Exists(destination)) {
                    File.Replace(temporary, destination, null);
                }
                else {
                    File.Move(temporary, destination);
                }
            }
            catch (IOException) {
                // A failed swap is tolerated when the destination matches anyway, for example
                // because another copy was put in place first; any other failure propagates.
                if (!IsCurrent(destination, game)) {
                    throw;
                }
            }
            return destination;
        }
        finally {
            // After a successful Move or Replace the temp file is gone, so this removes it only
            // when the swap did not happen.
            if (File.Exists(temporary)) {
                File.Delete(temporary);
            }
        }
    }

    private static string AppArgument(string path) {
        // Builds a file URI so the path is escaped for the browser; Verify checks that a '#' in
        // the folder name comes out as %23.
        return "--app=\"" + new Uri(path, UriKind.Absolute).AbsoluteUri + "\"";
    }

    /// <summary>
    /// Tries Edge, then Chrome, each under the 32-bit and then the 64-bit Program Files folder, and
    /// returns true at the first process started. A start failure moves on to the next candidate,
    /// and false leaves the caller to use the default handler.
    /// </summary>
    private static bool OpenAppWindow(string path) {
        var roots = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        foreach (var browser in new[] {
            @"Microsoft\Edge\Application\msedge.exe",
            @"Google\Chrome\Application\chrome.exe"
        }) {
            foreach (var root in roots) {
                if (string.IsNullOrWhiteSpace(root)) {
                    continue;
                }
                var executable = Path.Combine(root, browser);
                if (!File.Exists(executable)) {
                    continue;
                }
                try {
                    using (var process = Process.Start(new ProcessStartInfo(executable, AppArgument(path)) {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(executable)
                    })) {
                        if (process != null) {
                            return true;
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
        return false;
    }

    /// <summary>
    /// Self-test of Prepare. It returns 0 on success, otherwise the code of the first failed step:
    /// 2 wrong or unverified path, 3 unencoded '#', 4 a current copy was rewritten, 5 or 6 a
    /// shorter or same-length corrupt copy was not repaired, 7 stray files remain.
    /// </summary>
    private static int Verify(byte[] game) {
        var directory = Path.Combine(Path.GetTempPath(), "Legacy QA # " + Guid.NewGuid().ToString("N"));
        var expected = Path.Combine(directory, GameName);
        try {
            var first = Prepare(directory, game);
            if (first != expected || !IsCurrent(first, game)) {
                return 2;
            }
            if (AppArgument(first).IndexOf("%23", StringComparison.Ordinal) < 0) {
                return 3;
            }
            // Backdating the file makes a rewrite detectable, because an unchanged timestamp shows
            // Prepare kept the current copy.
            var old = DateTime.UtcNow.Date.AddDays(-2);
            File.SetLastWriteTimeUtc(first, old);
            if (Prepare(directory, game) != first || File.GetLastWriteTimeUtc(first) != old) {
                return 4;
            }
            File.WriteAllText(first, "Simulate an earlier version.");
            if (!IsCurrent(Prepare(directory, game), game)) {
                return 5;
            }
            // A zeroed file of the right length passes the size check, so this case forces the
            // digest comparison.
            File.WriteAllBytes(first, new byte[game.Length]);
            if (!IsCurrent(Prepare(directory, game), game)) {
                return 6;
            }
            return Directory.GetFiles(directory).Length == 1 ? 0 : 7;
        }
        finally {
            if (File.Exists(expected)) {
                File.Delete(expected);
            }
            if (Directory.Exists(directory)) {
                // The non-recursive delete expects the directory to be empty once the game file
                // above is removed.
                Directory.Delete(directory, false);
            }
        }
    }

    private static byte[] Publisher() {
        using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("Release.pub"))
        using (var reader = new StreamReader(stream)) {
            // A missing resource gives a null stream, which the StreamReader constructor rejects
            // with an exception; otherwise the Base64 text is decoded with surrounding whitespace
            // trimmed.
            return Convert.FromBase64String(reader.ReadToEnd().Trim());
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        // The self-test runs only when --verify is the sole argument, and in that mode errors give
        // exit code 1 without a message box.
        var selfTest = args.Length == 1 && args[0] == "--verify";
        try {
            var game = ReadGame();
            var publisher = Publisher();
            var version = new Version(BuildInfo.Version);
            var release = new Release(version, version, game.Length, BuildInfo.Sha256, null);
            // The decoded publisher key must be exactly 404 bytes, and the Release built from the
            // fixed version and digest must match the game bytes.
            if (publisher.Length != 404 || !release.Matches(game)) {
                throw new InvalidDataException("Could not verify the bundled game.");
            }
            if (selfTest) {
                return Verify(game);
            }
            var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(data)) {
                throw new IOException("Your Windows profile is unavailable.");
            }
            var directory = Path.Combine(data, "LorroNo Co", "Unbounded Legacy");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string path;
            // WaitOne(0) tries to take the per-session mutex without waiting. An
            // AbandonedMutexException still grants ownership, so it is ignored and the launch
            // continues.
            using (var single = new System.Threading.Mutex(false, @"Local\LorroNoUnbounded-Launcher")) {
                try {
                    if (!single.WaitOne(0)) {
                        MessageBox.Show("The launcher is already open.", "Unbounded Legacy");
                        return 0;
                    }
                }
                catch (System.Threading.AbandonedMutexException) { }
                try {
                    var store = new UpdateStore(directory, publisher, version, game);
                    using (var window = new LaunchWindow(directory, store, game)) {
                        Application.Run(window);
                        // Nothing is copied or opened unless the window reports a choice and the
                        // store allows play; Prepare then writes store.Game.
                        if (!window.Chosen || !store.CanPlay) {
                            return 0;
                        }
                    }
                    path = Prepare(directory, store.Game);
                }
                finally {
                    single.ReleaseMutex();
                }
            }
            if (!OpenAppWindow(path)) {
                // The fallback hands the file to the shell, so whichever program is registered for
                // the file type opens it.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            return 0;
        }
        catch (Exception error) {
            if (!selfTest) {
                MessageBox.Show("Unbounded Legacy could not open.\n\n" + error.Message + "\n\nTry the browser edition in a desktop browser with WebGL 2.",
                    "Unbounded Legacy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return 1;
        }
    }
}
