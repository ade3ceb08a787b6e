// Stand-in for iMobileDevice-net and a connected iPhone (AFC, the phone's file service): see LibiMobileDevice.cs.
using iMobileDevice.iDevice;
using iMobileDevice.Lockdown;

namespace iMobileDevice.Afc;

public enum AfcError { Success = 0, ObjectNotFound = 8, WriteError = 10, NoSpaceLeft = 18 }

public enum AfcFileMode { AfcFopenWronly = 3 }

public class AfcClientHandle : IDisposable
{
    internal AfcClientHandle(string folder) => Folder = folder;
    internal string Folder { get; }
    internal Dictionary<ulong, FileStream> Open { get; } = new();

    public void Dispose()
    {
        foreach (var file in Open.Values) file.Dispose();
        Open.Clear();
    }
}

public interface IAfcApi
{
    AfcError afc_client_new(iDeviceHandle device, LockdownServiceDescriptorHandle service, out AfcClientHandle client);
    AfcError afc_get_device_info_key(AfcClientHandle client, string key, out string value);
    AfcError afc_make_directory(AfcClientHandle client, string path);
    AfcError afc_file_open(AfcClientHandle client, string filename, AfcFileMode fileMode, ref ulong handle);
    AfcError afc_file_write(AfcClientHandle client, ulong handle, byte[] data, uint length, ref uint bytesWritten);
    AfcError afc_file_close(AfcClientHandle client, ulong handle);
    AfcError afc_remove_path(AfcClientHandle client, string path);
}

internal class AfcApi : IAfcApi
{
    public AfcError afc_client_new(iDeviceHandle device, LockdownServiceDescriptorHandle service, out AfcClientHandle client)
    {
        client = new AfcClientHandle(device.Folder);
        Directory.CreateDirectory(Phone.Files(device.Folder));
        return AfcError.Success;
    }

    // The phone's free space less what AFC has written to it.
    private static long Free(AfcClientHandle client)
        => Phone.Values(client.Folder).GetProperty("FSFreeBytes").GetInt64()
           - new DirectoryInfo(Phone.Files(client.Folder)).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    public AfcError afc_get_device_info_key(AfcClientHandle client, string key, out string value)
    {
        value = key == "FSFreeBytes" ? Free(client).ToString() : "";
        return key == "FSFreeBytes" ? AfcError.Success : AfcError.ObjectNotFound;
    }

    private static string PathOf(AfcClientHandle client, string path) => Path.Combine(Phone.Files(client.Folder), path);

    public AfcError afc_make_directory(AfcClientHandle client, string path)
    {
        Directory.CreateDirectory(PathOf(client, path));
        return AfcError.Success;
    }

    public AfcError afc_file_open(AfcClientHandle client, string filename, AfcFileMode fileMode, ref ulong handle)
    {
        var path = PathOf(client, filename);
        if (!Directory.Exists(Path.GetDirectoryName(path))) return AfcError.ObjectNotFound;
        handle = (ulong)client.Open.Count + 1;
        client.Open[handle] = File.Create(path);
        return AfcError.Success;
    }

    public AfcError afc_file_write(AfcClientHandle client, ulong handle, byte[] data, uint length, ref uint bytesWritten)
    {
        if (!client.Open.TryGetValue(handle, out var file)) return AfcError.WriteError;
        file.Flush();
        if (length > Free(client)) return AfcError.NoSpaceLeft;
        file.Write(data, 0, (int)length);
        bytesWritten = length;
        return AfcError.Success;
    }

    public AfcError afc_file_close(AfcClientHandle client, ulong handle)
    {
        if (!client.Open.Remove(handle, out var file)) return AfcError.ObjectNotFound;
        file.Dispose();
        return AfcError.Success;
    }

    public AfcError afc_remove_path(AfcClientHandle client, string path)
    {
        var full = PathOf(client, path);
        if (File.Exists(full)) File.Delete(full);
        else if (Directory.Exists(full)) Directory.Delete(full);
        else return AfcError.ObjectNotFound;
        return AfcError.Success;
    }
}
