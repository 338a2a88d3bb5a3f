/*
 * A setting written as an XML element that can create its defaults.
 */
using System.Xml;

namespace ComplianceInterfaces
{
    public interface ISaveableSetting
    {
        void Save(XmlWriter xml);
        string ElementName { get; }
        void CreateDefault(IDevice device, object data);
    }
}
