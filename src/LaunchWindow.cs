/*
 * The launch window. It shows the playable version and its patch notes, and is where the user
 * reaches the update jobs: an update source saved in the launcher's folder, Check for updates
 * with the offered version's notes, and Install with a progress bar. Play is enabled only while
 * the store allows play and reports the choice through Chosen. Errors from the update jobs are
 * shown in the window, which stays open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed class LaunchWindow : Form {
    private readonly string settings;
    private readonly UpdateStore store;
    internal readonly Label Summary = new Label(), Status = new Label();
    internal readonly TextBox Notes = new TextBox(), Source = new TextBox();
    internal readonly Button CheckButton = new Button(), InstallButton = new Button(), PlayButton = new Button();
    internal readonly ProgressBar Progress = new ProgressBar();

    internal bool Chosen { get; private set; }

    internal LaunchWindow(string directory, UpdateStore store, byte[] game) {
        this.store = store;
        settings = Path.Combine(directory, "Update source.txt");
        Text = "Unbounded Legacy";
        ClientSize = new Size(480, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The bundled page carries the window icon as an inline PNG; installed updates have it
        // stripped, so the icon always comes from the bundled page.
        var icon = Regex.Match(Encoding.UTF8.GetString(game), "<link rel=\"icon\" type=\"image/png\" href=\"data:image/png;base64,([^\"]*)\">");
        using (var stream = new MemoryStream(Convert.FromBase64String(icon.Groups[1].Value)))
        using (var image = new Bitmap(stream)) {
            Icon = Icon.FromHandle(image.GetHicon());
        }
        Summary.SetBounds(12, 12, 456, 40);
        Notes.SetBounds(12, 56, 456, 180);
        Notes.Multiline = true;
        Notes.ReadOnly = true;
        Notes.ScrollBars = ScrollBars.Vertical;
        Notes.Text = Release.LocalNotes(store.Game, store.Local) ?? "";
        Source.SetBounds(12, 250, 326, 24);
        Source.Text = UpdateSource.Load(settings);
        CheckButton.SetBounds(346, 248, 122, 28);
        CheckButton.Text = "Check for updates";
        CheckButton.Click += (sender, e) => Run(Check);
        Status.SetBounds(12, 284, 456, 44);
        Progress.SetBounds(12, 330, 456, 20);
        InstallButton.SetBounds(12, 360, 122, 30);
        InstallButton.Text = "Install";
        InstallButton.Click += (sender, e) => Run(Install);
        PlayButton.SetBounds(346, 360, 122, 30);
        PlayButton.Text = "Play";
        PlayButton.Click += (sender, e) => {
            Chosen = true;
            Close();
        };
        Controls.AddRange(new Control[] { Summary, Notes, Source, CheckButton, Status, Progress, InstallButton, PlayButton });
        ActiveControl = PlayButton;
        if (store.HasUpdate) {
            Status.Text = "Version " + store.Pending.Number + " is available.";
        }
        Display();
    }

    private void Display() {
        var summary = "Version " + store.Local;
        if (store.Minimum > store.Local) {
            summary += "\r\nVersion " + store.Minimum + " is required: install the update before you play.";
        }
        if (store.CacheDamaged) {
            summary += "\r\nThe saved update is damaged. Install it again.";
        }
        Summary.Text = summary;
        InstallButton.Enabled = store.HasUpdate;
        PlayButton.Enabled = store.CanPlay;
    }

    /// <summary>
    /// The accepted source is saved before the check, so the next start loads it. A failure to
    /// fetch the offered version's notes is shown in place of the notes and leaves Install enabled.
    /// </summary>
    private void Check() {
        var source = new UpdateSource(Source.Text);
        UpdateStore.Put(settings, Encoding.UTF8.GetBytes(source.Label));
        store.Check(source);
        if (!store.HasUpdate) {
            Status.Text = "Version " + store.Local + " is the latest.";
            return;
        }
        Status.Text = "Version " + store.Pending.Number + " is available.";
        var failure = Failure(() => Notes.Text = store.Preview(store.Pending, source));
        if (failure != null) {
            Notes.Text = "The patch notes could not be shown. " + failure;
        }
    }

    private void Install() {
        Progress.Value = 0;
        store.Install(new UpdateSource(Source.Text), percent => {
            Progress.Value = percent;
            Progress.Update();
        });
        Notes.Text = Release.LocalNotes(store.Game, store.Local) ?? "";
        Status.Text = "Version " + store.Local + " is installed.";
    }

    private void Run(Action job) {
        var failure = Failure(job);
        if (failure != null) {
            Status.Text = failure;
        }
        Display();
    }

    private static string Failure(Action job) {
        try {
            job();
            return null;
        }
        catch (InvalidDataException error) { return error.Message; }
        catch (IOException error) { return error.Message; }
        catch (WebException error) { return error.Message; }
        catch (InvalidOperationException error) { return error.Message; }
        catch (UnauthorizedAccessException error) { return error.Message; }
        catch (ArgumentException error) { return error.Message; }
    }
}
