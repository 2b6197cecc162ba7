// Stand-in for Windows Management Instrumentation: the CIM-XML (DSP0201) text of an instance that
// ManagementBaseObject.GetText gives, and the reading back of such text where a method parameter carries an
// embedded instance.
//   <INSTANCE CLASSNAME="C">
//     <PROPERTY NAME="p" TYPE="string"><VALUE>v</VALUE></PROPERTY>                  (no VALUE: null)
//     <PROPERTY NAME="k" TYPE="string"><QUALIFIER NAME="key" TYPE="boolean"><VALUE>TRUE</VALUE></QUALIFIER><VALUE>v</VALUE></PROPERTY>
//     <PROPERTY.ARRAY NAME="a" TYPE="uint16"><VALUE.ARRAY><VALUE>1</VALUE></VALUE.ARRAY></PROPERTY.ARRAY>
//     <PROPERTY.REFERENCE NAME="r"><VALUE.REFERENCE>object path</VALUE.REFERENCE></PROPERTY.REFERENCE>
//     <PROPERTY NAME="e" TYPE="string" EmbeddedObject="object"><VALUE>escaped INSTANCE text</VALUE></PROPERTY>
//   </INSTANCE>
// A reference is written as its object path text (not as an INSTANCEPATH element).
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    internal static class CimXml
    {
        internal static string Write(ManagementBaseObject o)
        {
            return new XElement("INSTANCE", new XAttribute("CLASSNAME", o.ClassName ?? ""), o.Props.Select(Property)).ToString(SaveOptions.DisableFormatting);
        }

        static XElement Property(PropertyData p)
        {
            bool embedded = p.Type == CimType.Object, reference = p.Type == CimType.Reference && !p.IsArray;
            XElement e = new XElement(p.IsArray ? "PROPERTY.ARRAY" : reference ? "PROPERTY.REFERENCE" : "PROPERTY", new XAttribute("NAME", p.Name));
            if (!reference)
                e.Add(new XAttribute("TYPE", embedded ? "string" : Cim.NameOf(p.Type)));
            if (embedded)
                e.Add(new XAttribute("EmbeddedObject", "object"));
            if (p.IsKey)
                e.Add(new XElement("QUALIFIER", new XAttribute("NAME", "key"), new XAttribute("TYPE", "boolean"), new XElement("VALUE", "TRUE")));
            Func<object, XElement> value = v => new XElement(reference ? "VALUE.REFERENCE" : "VALUE",
                embedded ? Write((ManagementBaseObject)v) : v is bool ? ((bool)v ? "TRUE" : "FALSE") : Cim.Format(v));
            if (p.Value != null)
                e.Add(p.IsArray ? new XElement("VALUE.ARRAY", ((Array)p.Value).Cast<object>().Select(value)) : value(p.Value));
            return e;
        }

        /// <summary>The instance that CIM-XML <c>&lt;INSTANCE&gt;</c> text describes (not bound to any namespace).</summary>
        internal static ManagementObject Parse(string text)
        {
            XElement inst = XElement.Parse(text);
            ManagementObject o = new ManagementObject { ClassName = (string)inst.Attribute("CLASSNAME") };
            foreach (XElement p in inst.Elements().Where(x => x.Name.LocalName.StartsWith("PROPERTY")))
            {
                bool array = p.Name.LocalName == "PROPERTY.ARRAY", reference = p.Name.LocalName == "PROPERTY.REFERENCE";
                bool embedded = p.Attributes().Any(a => Cim.Same(a.Name.LocalName, "EmbeddedObject"));
                CimType type = reference ? CimType.Reference : embedded ? CimType.Object : Cim.TypeOf((string)p.Attribute("TYPE"));
                object[] values = (array ? p.Elements("VALUE.ARRAY").Elements("VALUE") : p.Elements(reference ? "VALUE.REFERENCE" : "VALUE"))
                    .Select(v => embedded ? Parse(v.Value) : Cim.Parse(v.Value, type)).ToArray();
                bool key = p.Elements("QUALIFIER").Any(q => Cim.Same((string)q.Attribute("NAME"), "key") && Cim.Same(q.Value, "TRUE"));
                object value = array ? (p.Element("VALUE.ARRAY") == null ? null : Cim.ToArray(type, values)) : values.FirstOrDefault();
                o.Props.Add(new PropertyData((string)p.Attribute("NAME"), type, array, value, key));
            }
            return o;
        }
    }
}
