namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Exposure type for image capture.
	/// </summary>
	public enum ExposureType
	{
		/// <summary>
		/// Values are explicit, so they stay stable if stored as numbers.
		/// </summary>
		Normal = 0,
		Dark = 1,
		Bias = 2,
		Standard = Normal
	}
}
