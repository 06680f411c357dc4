namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Enum for the image correction does in the capture image command
	/// </summary>
	public enum CorrectionType
	{
		/// <summary>
		/// Normal is the default value of this enum.
		/// </summary>
		Normal,
		Simple
	}
}
