/*
 * The launcher's jobs as the program joins them: the self-test through Main, and the launch
 * window's own controls over a store on the real bundled game and key.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class LauncherTests {
    [Fact]
    public void MainVerifyReturnsZero() {
        // Main is non-public, so it is found by reflection; Invoke returns the exit code boxed,
        // and the test expects zero for the --verify argument.
        var main = typeof(Launcher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--verify" } }));
    }

    [Fact]
    public void WindowRefusesAnEmptySourceAndPlaySetsChosen() {
        using (var window = Fixture.Window(Fixture.Folder())) {
            Assert.Contains("Version " + BuildInfo.Version, window.Summary.Text);
            // Check builds an UpdateSource from this text as its first step, so an empty source
            // throws before anything is saved or checked. Run then puts the message in Status, and
            // the window stays open.
            window.Source.Text = "";
            window.CheckButton.PerformClick();
            Assert.Contains("HTTPS folder address", window.Status.Text);
            Assert.True(window.Visible);
            // PerformClick raises Click only on an enabled, visible button. This step therefore
            // also relies on a fresh store allowing play.
            window.PlayButton.PerformClick();
            Assert.True(window.Chosen);
        }
    }

    /// <summary>
    /// A published 2.10.0 that is also the minimum: Play stays disabled until it is installed, and
    /// the next start plays it.
    /// </summary>
    [Fact]
    public void WindowChecksPreviewsAndInstallsARequiredUpdateFromALocalFolder() {
        var source = Fixture.LocalSource();
        // The renamed notes set the preview apart from the bundled notes. The minimum equals the
        // version, so after the check the local version is below the minimum.
        Assert.Equal(0, Fixture.Publish(Fixture.Page("2.10.0").Replace("Placeholder build", "Second build"), "2.10.0", "2.10.0", source));
        var directory = Fixture.Folder();
        using (var window = Fixture.Window(directory)) {
            window.Source.Text = source;
            window.CheckButton.PerformClick();
            Assert.Equal("Version 2.10.0 is available.", window.Status.Text);
            Assert.StartsWith("Second build", window.Notes.Text);
            // Check saves the source's Label rather than the typed text, so the expected file
            // content comes from a new UpdateSource over the same text.
            Assert.Equal(new UpdateSource(source).Label, File.ReadAllText(Path.Combine(directory, "Update source.txt")));
            Assert.Contains("Version 2.10.0 is required", window.Summary.Text);
            // With the checked minimum above the local version, Display turns Play off through
            // CanPlay, and the summary asks for the update.
            Assert.False(window.PlayButton.Enabled);
            window.InstallButton.PerformClick();
            Assert.Equal("Version 2.10.0 is installed.", window.Status.Text);
            Assert.True(window.PlayButton.Enabled);
        }
        // A new store over the same folder reads only what Install left there, as the next start
        // of the launcher would.
        var next = Fixture.Store(directory);
        Assert.Equal(new Version("2.10.0"), next.Local);
        Assert.True(next.CanPlay);
        // The installed game must equal the published game file byte for byte. That file is the
        // page after CanonicalPage has stripped its icon.
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "game-2.10.0.bin")), next.Game);
    }

    [Fact]
    public void WindowShowsANotesFailureAndStillOffersInstall() {
        var source = Fixture.LocalSource();
        Assert.Equal(0, Fixture.Publish(Fixture.Page("2.10.0"), "2.10.0", "2.9.1", source));
        // With the notes file gone, Preview fails while the ticket still offers 2.10.0. Check
        // catches this through Failure and writes it into Notes, and Run's Display keeps Install
        // enabled from HasUpdate.
        File.Delete(Path.Combine(source, "notes-2.10.0.txt"));
        using (var window = Fixture.Window(Fixture.Folder())) {
            window.Source.Text = source;
            window.CheckButton.PerformClick();
            Assert.Equal("Version 2.10.0 is available.", window.Status.Text);
            Assert.StartsWith("The patch notes could not be shown.", window.Notes.Text);
            Assert.True(window.InstallButton.Enabled);
        }
    }
}
