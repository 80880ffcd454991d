/*
 * The publisher's command: Publish.exe <game page> <version> <minimum> <private key file> <folder>
 * makes a release that the launcher accepts. The game file is the page without its inline icon,
 * as the launcher checks it; the ticket covers its version, minimum, size and digest, and the
 * notes file carries the page's own patch notes, both signed with the private key. The output is
 * checked with the launcher's own rules before anything is written, and the ticket is written
 * last, so a folder never offers a release whose files are missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class Publish {
    internal static RSACryptoServiceProvider Signer(string path) {
        var rsa = new RSACryptoServiceProvider(new CspParameters(24));
        rsa.PersistKeyInCsp = false;
        // Lines starting with '#' are comments; the rest is the Base64 private key blob.
        rsa.ImportCspBlob(Convert.FromBase64String(string.Concat(File.ReadAllLines(path).Where(line => !line.StartsWith("#")))));
        return rsa;
    }

    internal static byte[] Signed(RSACryptoServiceProvider rsa, byte[] body) {
        var signature = Convert.ToBase64String(rsa.SignData(body, CryptoConfig.MapNameToOID("SHA256")));
        return body.Concat(Encoding.ASCII.GetBytes(signature + "\n")).ToArray();
    }

    /// <summary>
    /// The five lines that Release.Parse reads, each ending in a newline, then their signature.
    /// </summary>
    internal static byte[] Ticket(RSACryptoServiceProvider rsa, string number, string minimum, int size, string hash) {
        return Signed(rsa, Encoding.ASCII.GetBytes("Unbounded-Legacy/v1\n" + number + "\n" + minimum + "\n" + size + "\n" + hash + "\n"));
    }

    private static int Main(string[] args) {
        if (args.Length != 5) {
            Console.Error.WriteLine("Usage: Publish.exe <game page> <version> <minimum> <private key file> <folder>");
            return 1;
        }
        try {
            var game = Encoding.UTF8.GetBytes(Release.CanonicalPage(File.ReadAllText(args[0], Encoding.UTF8)));
            var hash = Release.Digest(game);
            using (var rsa = Signer(args[3])) {
                var ticket = Ticket(rsa, args[1], args[2], game.Length, hash);
                var release = Release.Parse(ticket, rsa.ExportCspBlob(false));
                if (!release.Matches(game)) {
                    throw new InvalidDataException("The page must open with a doctype and the title of version " + release.Number + ".");
                }
                var notes = Release.LocalNotes(game, release.Number);
                var file = notes == null ? null : Signed(rsa, Release.NotesBody(release.Number, hash, notes));
                UpdateStore.Put(Path.Combine(args[4], release.FileName), game);
                if (file != null) {
                    UpdateStore.Put(Path.Combine(args[4], release.NotesFile), file);
                }
                UpdateStore.Put(Path.Combine(args[4], Release.Index), ticket);
                Console.WriteLine("Published version " + release.Number + " (minimum " + release.Minimum + ") to " + Path.GetFullPath(args[4]) + ".");
                return 0;
            }
        }
        catch (Exception error) {
            Console.Error.WriteLine("Could not publish: " + error.Message);
            return 1;
        }
    }
}
