/*
 * The rules that the update jobs rest on: which tickets, releases and notes are refused, and
 * when the bundled page's icon is stripped.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class RuleTests {
    /// <summary>
    /// This is the digest of the raw 2.10.0 page. Tickets built with it are parsed or checked but
    /// never installed, so the size 2048 beside it need not match any file.
    /// </summary>
    private static readonly string Hash = Release.Digest(Encoding.UTF8.GetBytes(Fixture.Page("2.10.0")));

    private static byte[] Changed(byte[] file, string from, string to) {
        // Tickets and notes are ASCII text with their signature appended. A replacement in the
        // body changes the signed bytes but leaves the old signature, which no longer matches.
        return Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(file).Replace(from, to));
    }

    [Fact]
    public void TamperedMalformedOrForeignTicketsAreRefused() {
        var good = Fixture.Ticket("2.10.0", "2.9.1", 2048, Hash);
        Assert.Equal(new Version("2.10.0"), Release.Parse(good, Fixture.Key).Number);
        using (var other = new RSACryptoServiceProvider(3072)) {
            // Each case is refused: a size altered after signing, version 1.02.3, a minimum of
            // 2.11.0 above the version 2.10.0, a size of 1023, and a signature from a fresh
            // 3072-bit key that is not the publisher's.
            foreach (var ticket in new[] {
                Changed(good, "\n2048\n", "\n2049\n"),
                Fixture.Ticket("1.02.3", "1.0.0", 2048, Hash),
                Fixture.Ticket("2.10.0", "2.11.0", 2048, Hash),
                Fixture.Ticket("2.10.0", "2.9.1", 1023, Hash),
                Fixture.Ticket("2.10.0", "2.9.1", 2048, Hash, other)
            }) {
                Assert.Throws<InvalidDataException>(() => Release.Parse(ticket, Fixture.Key));
            }
        }
    }

    [Fact]
    public void RollbacksAreRefused() {
        // A store over a new folder starts at the bundled version, with no cached release.
        var store = Fixture.Store(Fixture.Folder());
        // The bundled version is published without its inline icon, so the raw page's digest is
        // not that of the bundled version.
        foreach (var ticket in new[] {
            Fixture.Ticket("2.9.0", "2.9.0", 2048, Hash),
            Fixture.Ticket(BuildInfo.Version, BuildInfo.Version, Fixture.Game.Length, BuildInfo.Sha256)
        }) {
            Assert.Throws<InvalidDataException>(() => store.Check(Fixture.Offer(ticket)));
        }
        var canonical = Encoding.UTF8.GetBytes(Release.CanonicalPage(Encoding.UTF8.GetString(Fixture.Game)));
        // The bundled version with the canonical page's size and digest is accepted as the release
        // already held, so it offers no update.
        store.Check(Fixture.Offer(Fixture.Ticket(BuildInfo.Version, BuildInfo.Version, canonical.Length, Release.Digest(canonical))));
        Assert.False(store.HasUpdate);
        store.Check(Fixture.Offer(Fixture.Ticket("2.10.0", "2.9.1", 2048, Hash)));
        Assert.True(store.HasUpdate);
        // A 2.10.0 ticket carrying the raw bundled page's digest is refused, even though its
        // version is newer.
        Assert.Throws<InvalidDataException>(() => store.Check(Fixture.Offer(Fixture.Ticket("2.10.0", "2.9.1", 2048, BuildInfo.Sha256))));
        // After 2.10.0 has been offered, a 2.9.5 ticket is refused as a rollback.
        Assert.Throws<InvalidDataException>(() => store.Check(Fixture.Offer(Fixture.Ticket("2.9.5", "2.9.1", 2048, Hash))));
    }

    [Fact]
    public void NotesForAnotherReleaseOrTamperedAreRefused() {
        var source = Fixture.LocalSource();
        Assert.Equal(0, Fixture.Publish(Fixture.Page("2.10.0"), "2.10.0", "2.9.1", source));
        var release = Release.Parse(File.ReadAllBytes(Path.Combine(source, Release.Index)), Fixture.Key);
        var notes = File.ReadAllBytes(Path.Combine(source, release.NotesFile));
        Assert.StartsWith("Placeholder build", release.ReadNotes(notes, Fixture.Key));
        // The notes are bound to the release they were signed for. A Release with another number,
        // or with another hash, refuses the same file.
        Assert.Throws<InvalidDataException>(() => new Release(new Version("2.11.0"), release.Minimum, release.Size, release.Hash, null).ReadNotes(notes, Fixture.Key));
        Assert.Throws<InvalidDataException>(() => new Release(release.Number, release.Minimum, release.Size, BuildInfo.Sha256, null).ReadNotes(notes, Fixture.Key));
        var text = Encoding.ASCII.GetString(notes).Split('\n')[3];
        // Replacing the first character of the fourth line with 'A' keeps the file's length and
        // shape but alters signed content, so ReadNotes refuses it.
        Assert.Throws<InvalidDataException>(() => release.ReadNotes(Changed(notes, text, "A" + text.Substring(1)), Fixture.Key));
    }

    /// <summary>
    /// The installed version becomes the minimum, so a damaged copy leaves nothing to play rather
    /// than falling back to the bundled game, even when the release allows older versions.
    /// </summary>
    [Fact]
    public void ADamagedCachedGameLeavesNothingToPlay() {
        var folder = Fixture.LocalSource();
        Assert.Equal(0, Fixture.Publish(Fixture.Page("2.10.0"), "2.10.0", "2.9.1", folder));
        var directory = Fixture.Folder();
        var store = Fixture.Store(directory);
        var source = new UpdateSource(folder);
        store.Check(source);
        store.Install(source, null);
        // Install keeps the verified game under "Verified releases" in the store's folder, named
        // by its version.
        var game = Path.Combine(directory, "Verified releases", "game-2.10.0.bin");
        // Zero bytes of the same length leave the file's size intact, so only the content check
        // can tell the copy is damaged.
        File.WriteAllBytes(game, new byte[new FileInfo(game).Length]);
        var damaged = Fixture.Store(directory);
        Assert.True(damaged.CacheDamaged);
        Assert.False(damaged.CanPlay);
    }

    [Fact]
    public void CanonicalPageStripsTheIconOnlyDirectlyBeforeTheHead() {
        var page = Encoding.UTF8.GetString(Fixture.Game);
        Assert.DoesNotContain("image/png", Release.CanonicalPage(page));
        // A newline before </head> means the icon link no longer sits directly before the head's
        // end. CanonicalPage then returns the page unchanged.
        var moved = page.Replace("\"></head>", "\">\n</head>");
        Assert.Equal(moved, Release.CanonicalPage(moved));
    }
}
