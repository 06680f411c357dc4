namespace Prinetix.WPF.Framework
{
    /// <summary>
    /// How a channel is exposed. Names for one kind of exposure share its value.
    /// </summary>
    public enum GelManExposureType
    {
        Manual,
        Auto,
        MultiFrame,
        MultiFrameSummed,
        TimeLapse,
        BIAS,
        MultiImageMarker,
        MultiImageSample,
        AutoExposure = Auto,
        Automatic = Auto,
        Multiple = MultiFrame,
        MULTIPLE_EXPOSURE = MultiFrame,
        LowSignal = MultiFrame,
        Cumulative = MultiFrameSummed
    }
}
