/*
 * Converts XML text into an Info that holds a list of email accounts, through an implicit
 * conversion from string. Empty or whitespace input is replaced by the serialized form of an Info
 * with an empty list, so that input still deserializes instead of failing. The text that was
 * actually parsed is kept on the result.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Evvinor.Unidanfe.Shared.Model.Information
{
    [XmlRoot(ElementName = "info")]
    public class Info
    {
        #region Properties

        /// <summary>
        /// Holds the exact text deserialized, which is the generated fallback when the input was
        /// blank.
        /// </summary>
        [XmlIgnore]
        internal string XML { get; set; }

        /// <summary>
        /// Contas de e-mail
        /// </summary>
        [XmlElement(ElementName = "contaEmail")]
        public List<ContaEmail> ContasEmail { get; set; }

        #endregion Properties

        #region Methods
        public static implicit operator Info(string xml)
        {
            var serializer = new XmlSerializer(typeof(Info));

            string EnsureXml()
            {
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    return xml;
                }

                var inf = new Info()
                {
                    ContasEmail = new List<ContaEmail>()
                };

                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, inf);
                    return writer.ToString();
                }                
            }

            // Reassigns the parameter, so the parse and XML both use the fallback text when the
            // input was blank.
            xml = EnsureXml();

            using (StringReader stringReader = new StringReader(xml))
            {
                var info = (Info)serializer.Deserialize(stringReader);
                info.XML = xml;

                return info;
            }
        }
        #endregion Methods
    }
}
