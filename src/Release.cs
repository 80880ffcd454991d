/*
 * Parses and checks signed release tickets and signed patch notes, and checks game pages against
 * them. A ticket is ASCII lines whose RSA signature covers every line before it. Parse returns a
 * Release only after both the format and the signature pass. That Release then checks game bytes
 * with Matches and notes files with ReadNotes, both pinned to its own number and hash.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

internal sealed class Release {
	/// <summary>
	/// Byte limits: game 64 MiB, ticket 2048 bytes, notes 64 KiB.
	/// </summary>
	internal const int MaxGame=1024*1024*64, MaxTicket=2048, MaxNotes=1024*64;
	internal const string Index="release.txt";
	internal readonly Version Number, Minimum;
	internal readonly int Size;
	internal readonly string Hash;
	internal readonly byte[] Ticket;
	/// <summary>
	/// Both names embed the release number, so each version gets its own game and notes file.
	/// </summary>
	internal string FileName { get { return "game-"+Number+".bin"; } }
	internal string NotesFile { get { return "notes-"+Number+".txt"; } }
	internal Release(Version number,Version minimum,int size,string hash,byte[] ticket) {
		Number=number;
		Minimum=minimum;
		Size=size;
		Hash=hash;
		Ticket=ticket;
	}
	internal static string Digest(byte[] content) {
		using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(content)).Replace("-","");
	}
	internal static string CanonicalPage(string page) {
		int head=page.IndexOf("</head>",StringComparison.Ordinal);
		if(head<0) throw new InvalidDataException("Missing game header.");
		int icon=page.IndexOf("<link rel=\"icon\" type=\"image/png\" href=\"data:image/png;base64,",StringComparison.Ordinal);
		// The icon link is removed only when it sits inside the head and its closing quote-bracket
		// is the last thing before </head>. For example, with the icon at 100, </head> at 300 and
		// the quote-bracket at 298, characters 100 to 299 go. Any other layout leaves the page
		// unchanged.
		if(icon>0 && icon<head && page.IndexOf("\">",icon,StringComparison.Ordinal)==head-2) return page.Remove(icon,head-icon);
		return page;
	}
	internal static Release Parse(byte[] ticket,byte[] publicKey) {
		if(ticket.Length>MaxTicket) throw new InvalidDataException("The publisher signature or update details could not be verified.");
		foreach(byte ch in ticket) if(ch>127) throw new InvalidDataException("The publisher signature or update details could not be verified.");
		// Expected lines: format tag, version, minimum, size, uppercase SHA-256 hex, 512 base64
		// signature characters, then an empty piece after the final newline.
		string[] values=Encoding.ASCII.GetString(ticket).Split('\n');
		Version number,minimum;
		int size;
		// Versions must have exactly three parts written canonically, so "1.02.3" fails because it
		// prints as "1.2.3". NumberStyles.None rejects signs and spaces in the size.
		if(values.Length!=7 || values[6]!="" || values[0]!="Unbounded-Legacy/v1" || !Version.TryParse(values[1],out number) || number.Build<0 || number.Revision>=0 || number.ToString()!=values[1] ||
			!Version.TryParse(values[2],out minimum) || minimum.Build<0 || minimum.Revision>=0 || minimum.ToString()!=values[2] || minimum>number ||
			!int.TryParse(values[3],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out size) || size<1024 || size>MaxGame ||
			!Regex.IsMatch(values[4],"^[A-F0-9]{64}$") || !Regex.IsMatch(values[5],"^[a-zA-Z0-9+/]{512}$"))
			throw new InvalidDataException("The publisher signature or update details could not be verified.");
		// The first five lines are rebuilt with their newlines, so the signature covers everything
		// except itself.
		byte[] body=Encoding.ASCII.GetBytes(String.Join("\n",values,0,5)+"\n");
		Verify(body,values[5],publicKey,"The publisher signature or update details could not be verified.");
		return new Release(number,minimum,size,values[4],ticket);
	}
	private static void Verify(byte[] body,string signature,byte[] publicKey,string failure) {
		using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(new CspParameters(24))) {
			rsa.PersistKeyInCsp=false;
			rsa.ImportCspBlob(publicKey);
			// Only a public-only 3072-bit key is accepted, and any failure throws the caller's
			// message.
			if(!rsa.PublicOnly || rsa.KeySize!=3072 || !rsa.VerifyData(body,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(signature))) throw new InvalidDataException(failure);
		}
	}
	[System.Runtime.Serialization.DataContract]
	private sealed class Entry  {
		[System.Runtime.Serialization.DataMember(Name="version")]
		internal string Number { get; set; }
		[System.Runtime.Serialization.DataMember(Name="title")]
		internal string Title { get; set; }
		[System.Runtime.Serialization.DataMember(Name="changes")]
		internal string[] Changes { get; set; }
	}
	internal static string LocalNotes(byte[] game,Version version) {
		string page=Encoding.UTF8.GetString(game);
		Match start=Regex.Match(page,@"<script>\s*window\.PatchNotes\s*=\s*(?=\[)");
		if(!start.Success) return null;
		int json=start.Index+start.Length, end=page.IndexOf("</script>",json,StringComparison.Ordinal);
		// end<json also catches a missing </script>, for which IndexOf returns -1.
		if(end<json || end-json>524288) throw new InvalidDataException("Invalid patch notes section.");
		string text=page.Substring(json,end-json).TrimEnd();
		while(text.EndsWith(";")) text=text.Substring(0,text.Length-1);
		Entry[] entries;using(MemoryStream stream=new MemoryStream(Encoding.UTF8.GetBytes(text)))entries=(Entry[])new DataContractJsonSerializer(typeof(Entry[])).ReadObject(stream);
		// Only the first entry is used, and it must name this exact version with a title and at
		// least one change.
		if(entries==null || entries.Length==0 || entries[0]==null || entries[0].Number!=version.ToString() || String.IsNullOrWhiteSpace(entries[0].Title) ||
			entries[0].Changes==null || entries[0].Changes.Length==0)
			throw new InvalidDataException("Patch notes do not match the game version.");
		StringBuilder notes=new StringBuilder(entries[0].Title.Trim());
		foreach(string change in entries[0].Changes) {
			if(String.IsNullOrWhiteSpace(change)) throw new InvalidDataException("Empty patch note.");
			// Title "Fixes" with changes a and b gives "Fixes", a blank line, "•  a", a blank
			// line, then "•  b".
			notes.Append("\r\n\r\n•  ").Append(change.Trim());
		}
		return notes.ToString();
	}
	internal static byte[] NotesBody(Version version,string hash,string text) {
		byte[] body=Encoding.ASCII.GetBytes("Unbounded-Legacy/notes-v1\n"+version+"\n"+hash+"\n"+Convert.ToBase64String(Encoding.UTF8.GetBytes(text))+"\n");
		// 513 leaves room for the 512-character signature and its newline, so the signed file
		// stays within MaxNotes.
		if(body.Length+513>MaxNotes) throw new InvalidDataException("The patch notes are too long.");
		return body;
	}
	internal string ReadNotes(byte[] file,byte[] publicKey) {
		if(file.Length>MaxNotes) throw new InvalidDataException("The patch notes could not be verified.");
		foreach(byte ch in file) if(ch>127) throw new InvalidDataException("The patch notes could not be verified.");
		string[] values=Encoding.ASCII.GetString(file).Split('\n');
		// Notes pass only for this release's exact number and hash.
		if(values.Length!=6 || values[0]!="Unbounded-Legacy/notes-v1" || values[1]!=Number.ToString() || values[2]!=Hash ||
			!Regex.IsMatch(values[4],"^[a-zA-Z0-9+/]{512}$") || values[5]!="") throw new InvalidDataException("The patch notes could not be verified.");
		Verify(Encoding.ASCII.GetBytes(String.Join("\n",values,0,4)+"\n"),values[4],publicKey,"The patch notes could not be verified.");
		string text;
		try{text=new UTF8Encoding(false,true).GetString(Convert.FromBase64String(values[3]));}
		catch(FormatException) { throw new InvalidDataException("The patch notes could not be verified."); }
		catch(DecoderFallbackException) { throw new InvalidDataException("The patch notes could not be verified."); }
		return text;
	}
	internal bool Matches(byte[] bytes) {
		if(bytes.Length!=Size || Digest(bytes)!=Hash) return false;
		// After size and digest pass, the first 4096 bytes must open with an HTML doctype and
		// title this version followed by a space.
		string prefix=Encoding.UTF8.GetString(bytes,0,Math.Min(4096,bytes.Length));
		return prefix.TrimStart().StartsWith("<!doctype html>",StringComparison.OrdinalIgnoreCase) &&
			prefix.Contains("<title>Unbounded Legacy "+Number+" ");
	}
}
