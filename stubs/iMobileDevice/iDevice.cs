// Stand-in for iMobileDevice-net and a connected iPhone (idevice): see LibiMobileDevice.cs.
using System.Collections.ObjectModel;

namespace iMobileDevice.iDevice;

public enum iDeviceError { Success = 0, NoDevice = -3 }

public class iDeviceHandle : IDisposable
{
    internal iDeviceHandle(string folder) => Folder = folder;
    internal string Folder { get; }
    /// <summary>
    /// Dispose does nothing in this stub, whereas the library's handle frees the native device when
    /// disposed.
    /// </summary>
    public void Dispose() { }
}

public interface IiDeviceApi
{
    iDeviceError idevice_get_device_list(out ReadOnlyCollection<string> devices, ref int count);
    iDeviceError idevice_new(out iDeviceHandle device, string udid);
}

internal class iDeviceApi : IiDeviceApi
{
    public iDeviceError idevice_get_device_list(out ReadOnlyCollection<string> devices, ref int count)
    {
        var udids = Directory.Exists(Phone.Root)
            ? Directory.GetDirectories(Phone.Root).Select(d => Path.GetFileName(d)).ToList()
            : new List<string>();
        devices = udids.AsReadOnly();
        count = udids.Count;
        return udids.Count == 0 ? iDeviceError.NoDevice : iDeviceError.Success;
    }

    public iDeviceError idevice_new(out iDeviceHandle device, string udid)
    {
        var folder = Path.Combine(Phone.Root, udid);
        device = new iDeviceHandle(folder);
        return Directory.Exists(folder) ? iDeviceError.Success : iDeviceError.NoDevice;
    }
}
