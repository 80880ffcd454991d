/*
 * Fetches update files from an HTTPS folder or a local folder, and keeps verified release state on
 * disk. UpdateSource bounds every read by size and total time. UpdateStore starts from the bundled
 * game, then layers tickets cached in "Verified releases" over it to find the playable game, the
 * highest required version and the best pending release. Check caches a newly fetched ticket,
 * Install downloads and records the pending game, and Preview fetches its notes. Pending must be
 * set, by Check or a cached ticket, before Install runs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class UpdateSource {
	internal const string DefaultAddress = "https://updates.example/";
	private readonly string folder;
	private readonly Uri address;
	internal readonly string Label;
	internal UpdateSource(string source) {
		source=source.Trim();
		// A drive-letter path selects a local folder. Anything else must be an HTTPS address
		// without credentials, query or fragment.
		if(Regex.IsMatch(source,"^[a-zA-Z]:[\\\\/]")) {
			folder=Path.GetFullPath(source);
			Label=folder;
		} else {
			Uri parsed;
			if(Regex.IsMatch(source,@"^https://[^/?#\\@\s]+(?:/[^?#\\]*)?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant) && Uri.TryCreate(source,UriKind.Absolute,out parsed)
				&& parsed.Scheme==Uri.UriSchemeHttps && parsed.Host.Length>0 && parsed.UserInfo=="" && parsed.Query=="" && parsed.Fragment==""){
				// The trailing slash makes new Uri(address, filename) append the file name instead
				// of replacing the last path segment.
				address=new Uri(parsed.AbsoluteUri.TrimEnd('/')+"/");
				Label=address.AbsoluteUri;
			} else throw new ArgumentException("Use an HTTPS folder address or a synced folder on a local drive.");
		}
	}
	/// <summary>
	/// Any read or parse failure falls back to DefaultAddress.
	/// </summary>
	internal static string Load(string path) {
		try {
			if(File.Exists(path)) {
				string value=Encoding.UTF8.GetString(ReadFile(path,4096)).Trim();
				if(value.Length<=1024) return new UpdateSource(value).Label;
			}
		} catch(ArgumentException) { }
		catch(NotSupportedException) { }
		catch(IOException) { }
		catch(InvalidDataException) { }
		catch(UnauthorizedAccessException) { }
		return DefaultAddress;
	}
	internal static byte[] ReadFile(string path,int limit) {
		using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)) {
			// The size is checked here and again while reading, in case the file grows.
			if(stream.Length>limit) throw new InvalidDataException("The update file is too large.");
			return Consume(stream,limit,null);
		}
	}
	// Total elapsed time limits a slow trickle as well as one ordinary stalled read.
	private static byte[] Consume(Stream input,int limit,Action<int> progress) {
		System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
		using(MemoryStream output=new MemoryStream()) {
			byte[] buffer=new byte[65536];
			int last=-1,count;
			while((count=input.Read(buffer,0,buffer.Length))>0) {
				if(output.Length+count>limit) throw new InvalidDataException("The update is larger than expected.");
				if(clock.Elapsed.TotalSeconds>60) throw new IOException("Update download timed out.");
				output.Write(buffer,0,count);
				// Progress is a share of the limit. Install passes the exact game size, so
				// progress reaches 100 at completion.
				int percent=(int)(100L*output.Length/limit);
				if(progress!=null && percent!=last){last=percent;progress(percent);}
			}
			return output.ToArray();
		}
	}
	internal byte[] Fetch(string filename,int limit,Action<int> progress) {
		if(folder!=null) return ReadFile(Path.Combine(folder,filename),limit);
		System.Net.ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
		HttpWebRequest request=(HttpWebRequest)HttpWebRequest.Create(new Uri(address,filename));
		// Redirects are not followed, and any status other than OK is rejected.
		request.AllowAutoRedirect=false;
		request.UseDefaultCredentials=false;
		request.UserAgent="UnboundedLegacy/1";
		request.Timeout=5000;
		request.ReadWriteTimeout=10000;
		request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
		using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
			// ContentLength is -1 when unknown and passes this check, but Consume still enforces
			// the limit.
			if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>limit) throw new InvalidDataException("The update server did not return the expected file.");
			using(Stream body=response.GetResponseStream()) return Consume(body,limit,progress);
		}
	}
}

internal sealed class UpdateStore {
	/// <summary>
	/// known.txt holds the newest checked ticket, installed.txt the ticket of the cached game, and
	/// required.txt the ticket that raised the minimum.
	/// </summary>
	private readonly string cache,latest,installed,required;
	private readonly byte[] key,embedded;
	private readonly Version bundled;
	private string bundledDigest;
	internal Version Local { get; private set; }
	internal byte[] Game { get; private set; }
	internal Release Pending { get; private set; }
	internal Version Minimum { get; private set; }
	internal bool CanPlay { get { return Local>=Minimum; } }
	internal bool HasUpdate { get { return Pending!=null && Pending.Number>Local; } }
	internal bool CacheDamaged { get; private set; }
	internal UpdateStore(string directory,byte[] publicKey,Version version,byte[] game) {
		cache=Path.Combine(directory,"Verified releases");
		latest=Path.Combine(cache,"known.txt"); installed=Path.Combine(cache,"installed.txt"); required=Path.Combine(cache,"required.txt");
		key=publicKey; bundled=version; embedded=game;
		Refresh();
	}
	/// <summary>
	/// The data goes to a temporary file in the same folder and is flushed to disk before it is
	/// swapped in, so a failed write leaves the earlier file in place.
	/// </summary>
	internal static void Put(string path,byte[] data) {
		string folder=Path.GetDirectoryName(path); Directory.CreateDirectory(folder);
		string next=Path.Combine(folder,Guid.NewGuid().ToString("N")+".tmp");
		try {
			using(FileStream stream=new FileStream(next,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(data,0,data.Length);stream.Flush(true);}
			if(File.Exists(path)) File.Replace(next,path,null); else File.Move(next,path);
		} finally {
			if(File.Exists(next)) File.Delete(next);
		}
	}
	/// <summary>
	/// A missing ticket yields null quietly. An unreadable or invalid one also yields null but sets
	/// CacheDamaged.
	/// </summary>
	private Release ReadTicket(string path) {
		if(!File.Exists(path)) return null;
		try{return Release.Parse(UpdateSource.ReadFile(path,Release.MaxTicket),key);}
		catch(IOException){CacheDamaged=true;return null;}
		catch(InvalidDataException){CacheDamaged=true;return null;}
	}
	private void Refresh() {
		CacheDamaged=false;
		Local=bundled;Game=embedded;
		// Minimum only rises across refreshes and never drops below the bundled version.
		if(Minimum==null || Minimum<bundled) Minimum=bundled;
		// Keep one verified newer game and the strongest verified requirement.
		Release installedRelease=ReadTicket(installed);
		if(installedRelease!=null && installedRelease.Number>bundled) {
			// The installed version becomes a minimum, so a damaged cached game leaves CanPlay
			// false instead of falling back.
			if(Minimum<installedRelease.Number) Minimum=installedRelease.Number;
			try {
				byte[] installedGame=UpdateSource.ReadFile(Path.Combine(cache,installedRelease.FileName),installedRelease.Size);
				if(installedRelease.Matches(installedGame)) {Local=installedRelease.Number;Game=installedGame;}
				else CacheDamaged=true;
			}
			catch(IOException) { CacheDamaged=true; }
			catch(InvalidDataException) { CacheDamaged=true; }
		}
		foreach(Release other in new Release[]{installedRelease,ReadTicket(required),ReadTicket(latest)})
			if(other!=null) {
				if(Minimum<other.Minimum) Minimum=other.Minimum;
				// Refresh never clears Pending, so it keeps the highest number seen. An equal
				// number replaces it only with the same hash and a higher minimum.
				if(Pending==null || other.Number>Pending.Number || (other.Number==Pending.Number && other.Hash==Pending.Hash && other.Minimum>Pending.Minimum)) Pending=other;
			}
	}
	private void Validate(Release info) {
		// Rejects any rollback: a number below the minimum, the playable version or the pending
		// release; a lower minimum than pending; or the same number with a different hash.
		if(info.Number<Minimum || info.Number<Local ||
			(Pending!=null && (info.Number<Pending.Number || info.Minimum<Pending.Minimum || (info.Number==Pending.Number && info.Hash!=Pending.Hash))))
			throw new InvalidDataException("This source has an older or conflicting release.");
		if(info.Number==bundled) {
			// The digest of the embedded page, with its inline icon removed, is computed once and
			// kept.
			if(bundledDigest==null) bundledDigest=Release.Digest(Encoding.UTF8.GetBytes(Release.CanonicalPage(Encoding.UTF8.GetString(embedded))));
			if(info.Hash!=bundledDigest) throw new InvalidDataException("This source has an older or conflicting release.");
		}
	}
	internal void Check(UpdateSource source) {
		Refresh();
		Release info=Release.Parse(source.Fetch(Release.Index,Release.MaxTicket,null),key);
		Validate(info);
		Pending=info;
		// required.txt is written only when the minimum rises, and before known.txt.
		if(info.Minimum>Minimum){Minimum=info.Minimum;Put(required,info.Ticket);}
		Put(latest,info.Ticket);
	}
	internal void Install(UpdateSource source,Action<int> progress) {
		if(!HasUpdate) throw new InvalidOperationException("Check for an update first.");
		Release info=Pending;
		byte[] body=source.Fetch(info.FileName,info.Size,progress);
		if(!info.Matches(body)) throw new InvalidDataException("Game download failed verification.");
		// The refresh and second validation catch cache changes made during the download.
		Refresh();
		Validate(info);
		Put(Path.Combine(cache,info.FileName),body);
		if(!info.Matches(UpdateSource.ReadFile(Path.Combine(cache,info.FileName),info.Size))) throw new IOException("Could not verify the saved update.");
		// installed.txt is written last, so it only points to a game file whose saved copy has
		// verified.
		Put(installed,info.Ticket);
		Refresh();
		if(!CanPlay || Local!=info.Number) throw new IOException("The game was not installed correctly.");
	}
	internal string Preview(Release offer,UpdateSource source) {
		return offer.ReadNotes(source.Fetch(offer.NotesFile,Release.MaxNotes,null),key);
	}
}
