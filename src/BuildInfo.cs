/// <summary>
/// Holds the bundled game's version string and its SHA-256 hex digest.
/// </summary>
internal static class BuildInfo {
	public const string Version="2.9.1", Sha256="B272DEC27CC9B514AD1F14DD22A309E318F11B059F4E7BEAF261B14B2ACC204D";
}
