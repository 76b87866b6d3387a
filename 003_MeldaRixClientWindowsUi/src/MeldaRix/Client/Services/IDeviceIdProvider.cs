namespace MeldaRix.Client.Services
{
    /// <summary>
    /// Exposes a settable identifier for this device; callers can overwrite it.
    /// </summary>
    public interface IDeviceIdProvider
    {
        /// <summary>
        /// Unique identifier of this device
        /// </summary>
        string DeviceId { get; set; }
    }
}
