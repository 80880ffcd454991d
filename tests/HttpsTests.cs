/*
 * The update jobs over HTTPS, against the stand-in update host (stubs/update-server.py) on a free
 * loopback port, whose certificate the launcher validates as it would the real host's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class HttpsTests {
    [Fact]
    public void ChecksPreviewsAndInstallsOverHttpsAndRefusesRedirectsAndMissingFiles() {
        var folder = Fixture.Folder();
        Assert.Equal(0, Fixture.Publish(Fixture.Page("2.10.0"), "2.10.0", "2.9.1", folder));
        // moved/release.txt is a folder: the stand-in redirects to its slash form, which serves
        // the folder's index.html, a valid ticket that a followed redirect would accept.
        Directory.CreateDirectory(Path.Combine(folder, "moved", Release.Index));
        File.Copy(Path.Combine(folder, Release.Index), Path.Combine(folder, "moved", Release.Index, "index.html"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var script = Path.Combine(Fixture.Root, "stubs", "update-server.py");
        using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " \"" + folder + "\"") {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })) {
            try {
                // The stand-in prints one line once it listens.
                Assert.NotNull(server.StandardOutput.ReadLine());
                var address = "https://localhost:" + port + "/";
                var source = new UpdateSource(address);
                var store = Fixture.Store(Fixture.Folder());
                store.Check(source);
                Assert.StartsWith("Placeholder build", store.Preview(store.Pending, source));
                var progress = new List<int>();
                store.Install(source, progress.Add);
                Assert.Equal(new Version("2.10.0"), store.Local);
                Assert.Equal(100, progress[progress.Count - 1]);
                Assert.Throws<InvalidDataException>(() => store.Check(new UpdateSource(address + "moved/")));
                Assert.Throws<WebException>(() => store.Check(new UpdateSource(address + "missing/")));
            }
            finally {
                server.Kill();
            }
        }
    }
}
