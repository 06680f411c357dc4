namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Enum for master file type.
	/// </summary>
	public enum MasterFileType
	{
		/// <summary>
		/// Bias is the default value of this enum.
		/// </summary>
		Bias,
		Dark,
		Flat
	}
}
