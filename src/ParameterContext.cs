using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DataSetting
{
    /// <summary>
    /// The drive's parameter table, as kept in a parameter file.
    /// </summary>
    public class ParameterContext
    {
        public List<ParameterAttribute> Attributes { get; set; } = new List<ParameterAttribute>();

        /// <summary>
        /// Reads a parameter file written as XML.
        /// </summary>
        public static ParameterContext Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (ParameterContext)new XmlSerializer(typeof(ParameterContext)).Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// One parameter. ID is "command-n" with the command in the driver's base_number; Meta is
    /// "size" for a whole register or "size,shift,mask" for a packed field.
    /// </summary>
    public class ParameterAttribute
    {
        [XmlAttribute]
        public string ID { get; set; }
        [XmlAttribute]
        public string Meta { get; set; }
        [XmlAttribute]
        public string Value { get; set; } = "0";
        [XmlAttribute]
        public bool IsSecret { get; set; }
        [XmlAttribute]
        public bool SkipWrite { get; set; }
    }
}
