/// <summary>
/// Holds the bundled game's version string and its SHA-256 hex digest.
/// </summary>
internal static class BuildInfo {
	public const string Version="2.9.1", Sha256="B89A644D93617450BBB380C421364044828153EB645834B52A02A13BF8D3ACD4";
}
