// Stand-in for iMobileDevice-net and a connected iPhone (libplist): see LibiMobileDevice.cs.
using System.Text;
using Claunia.PropertyList;

namespace iMobileDevice.Plist;

public class PlistHandle : IDisposable
{
    internal PlistHandle(NSObject? value) => Value = value;
    internal NSObject? Value { get; }
    public void Dispose() { }
}

public interface IPlistApi
{
    void plist_from_xml(string xml, uint length, out PlistHandle plist);
    void plist_to_xml(PlistHandle plist, out string xml, ref uint length);
    void plist_get_string_val(PlistHandle node, out string value);
}

internal class PlistApi : IPlistApi
{
    public void plist_from_xml(string xml, uint length, out PlistHandle plist)
        => plist = new PlistHandle(PropertyListParser.Parse(Encoding.UTF8.GetBytes(xml[..(int)length])));

    public void plist_to_xml(PlistHandle plist, out string xml, ref uint length)
    {
        xml = plist.Value?.ToXmlPropertyList() ?? "";
        length = (uint)Encoding.UTF8.GetByteCount(xml);
    }

    public void plist_get_string_val(PlistHandle node, out string value)
        => value = (node.Value as NSString)?.Content ?? "";
}
