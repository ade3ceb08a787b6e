// Stand-in for iMobileDevice-net and a connected iPhone (lockdown): see LibiMobileDevice.cs.
using System.Text.Json;
using Claunia.PropertyList;
using iMobileDevice.iDevice;
using iMobileDevice.Plist;

namespace iMobileDevice.Lockdown;

public enum LockdownError { Success = 0, InvalidArg = -1, PairingDialogResponsePending = -19 }

public class LockdownClientHandle : IDisposable
{
    internal LockdownClientHandle(string folder) => Folder = folder;
    internal string Folder { get; }
    public void Dispose() { }
}

public class LockdownServiceDescriptorHandle : IDisposable
{
    internal LockdownServiceDescriptorHandle(string folder) => Folder = folder;
    internal string Folder { get; }
    public void Dispose() { }
}

public interface ILockdownApi
{
    LockdownError lockdownd_client_new_with_handshake(iDeviceHandle device, out LockdownClientHandle client, string label);
    LockdownError lockdownd_start_service(LockdownClientHandle client, string identifier, out LockdownServiceDescriptorHandle service);
    LockdownError lockdownd_get_value(LockdownClientHandle client, string? domain, string key, out PlistHandle value);
}

internal class LockdownApi : ILockdownApi
{
    public LockdownError lockdownd_client_new_with_handshake(iDeviceHandle device, out LockdownClientHandle client, string label)
    {
        client = new LockdownClientHandle(device.Folder);
        // A phone that hasn't been told to trust this computer keeps asking on its screen.
        return Phone.Trusts(device.Folder) ? LockdownError.Success : LockdownError.PairingDialogResponsePending;
    }

    public LockdownError lockdownd_start_service(LockdownClientHandle client, string identifier, out LockdownServiceDescriptorHandle service)
    {
        service = new LockdownServiceDescriptorHandle(client.Folder);
        return LockdownError.Success;
    }

    public LockdownError lockdownd_get_value(LockdownClientHandle client, string? domain, string key, out PlistHandle value)
    {
        value = new PlistHandle(null);
        if (!Phone.Values(client.Folder).TryGetProperty(key, out var found)) return LockdownError.InvalidArg;
        value = new PlistHandle(new NSString(found.ValueKind == JsonValueKind.String ? found.GetString()! : found.GetRawText()));
        return LockdownError.Success;
    }
}
