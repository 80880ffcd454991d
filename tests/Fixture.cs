/*
 * Shared test helpers: the bundled game and publisher key as the launcher reads them, stores and
 * windows over new folders, releases made by the publisher command into local folder sources,
 * and tickets signed with the development key for the cases that the publisher refuses to make.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal static class Fixture {
    internal static readonly byte[] Game = Resource("Unbounded-Legacy.html");
    internal static readonly byte[] Key = Convert.FromBase64String(Encoding.ASCII.GetString(Resource("Release.pub")).Trim());

    /// <summary>
    /// The project's root, found upward from the test output by its stubs folder.
    /// </summary>
    internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    internal static readonly string KeyFile = Path.Combine(Root, "stubs", "publisher.key");

    private static string FindRoot(string directory) {
        return Directory.Exists(Path.Combine(directory, "stubs")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/', '\\')));
    }

    private static byte[] Resource(string name) {
        using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream(name))
        using (var copy = new MemoryStream()) {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    internal static string Folder() {
        var path = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A drive-letter local folder source; under Mono it resolves beneath the current directory.
    /// </summary>
    internal static string LocalSource() {
        return "C:/" + Guid.NewGuid().ToString("N");
    }

    internal static UpdateStore Store(string directory) {
        return new UpdateStore(directory, Key, new Version(BuildInfo.Version), Game);
    }

    /// <summary>
    /// A shown window over a store in the given folder, so that its buttons take clicks.
    /// </summary>
    internal static LaunchWindow Window(string directory) {
        var window = new LaunchWindow(directory, Store(directory), Game);
        window.Show();
        return window;
    }

    /// <summary>
    /// The bundled page made into another version: its title and patch notes name that version.
    /// </summary>
    internal static string Page(string version) {
        return Encoding.UTF8.GetString(Game).Replace(BuildInfo.Version, version);
    }

    internal static int Publish(string page, string version, string minimum, string folder) {
        var file = Path.Combine(Folder(), "page.html");
        File.WriteAllText(file, page);
        var main = typeof(global::Publish).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)main.Invoke(null, new object[] { new[] { file, version, minimum, KeyFile, folder } });
    }

    internal static byte[] Ticket(string number, string minimum, int size, string hash, RSACryptoServiceProvider signer = null) {
        using (var key = global::Publish.Signer(KeyFile)) {
            return global::Publish.Ticket(signer ?? key, number, minimum, size, hash);
        }
    }

    /// <summary>
    /// A local folder source that offers only the given ticket.
    /// </summary>
    internal static UpdateSource Offer(byte[] ticket) {
        var folder = LocalSource();
        UpdateStore.Put(Path.Combine(folder, Release.Index), ticket);
        return new UpdateSource(folder);
    }
}
