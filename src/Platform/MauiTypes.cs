// The parts of the Maui API that the Linux shims in Nuages.gen.cs implement.
namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
}

namespace Microsoft.Maui.Devices
{
    public interface IDeviceInfo
    {
        string Model { get; }
        string Manufacturer { get; }
        string VersionString { get; }
        DevicePlatform Platform { get; }
        DeviceIdiom Idiom { get; }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public interface IClipboard
    {
        Task SetTextAsync(string text);
    }
}
