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
		Simple,
		/// <summary>
		/// Names the capture commands and applications use: full correction is Normal, and defect
		/// correction only (no gain map) is Simple.
		/// </summary>
		NEW = Normal,
		Dynamic = Normal,
		GainMapCorrection = Normal,
		DefectCorrectionOnly = Simple
	}
}
