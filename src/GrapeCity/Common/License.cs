/*
 * Declares version text constants and an enum of activation outcomes, with no behaviour or state.
 */
#region ** Activation

internal static class VersionInfo
{
	private const string BuildSuffix = ".20242.688";
	private const string MajorMinor = "8.0";
	/// <summary>
	/// Same text as MajorMinor followed by BuildSuffix.
	/// </summary>
	internal const string FullVersion = "8.0.20242.688";
	internal const string VersionString = "8.0.20242.688";
}

namespace GrapeCity.Common
{
	internal enum ActivationState
	{
		NoLicense,
		InvalidLicense,
		ProductActivated,
		ProductExpired,
		TrialActivated,
		TrialExpired,
	}
}

#endregion
