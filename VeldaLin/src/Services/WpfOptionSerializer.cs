/*
 * The XML of the program's account config files: the options of type T as XmlSerializer writes and
 * reads them (one serializer a type, made once). Validate reads the XML through and lists what does
 * not read. TryRepair keeps what it can of a damaged config: it starts from the XML of blank options
 * and takes over the damaged file's elements one at a time, dropping each that would keep the whole
 * from reading (the blank's value stays); it fails when the XML cannot be parsed or is not of these
 * options (another root element).
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace VeldaLin.Services
{
    public static class WpfOptionSerializer<T> where T : OptionModel
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        public static string Serialize(T options)
        {
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                    Serializer.Serialize(xmlWriter, options);
                return writer.ToString();
            }
        }

        public static T Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)Serializer.Deserialize(reader);
        }

        public static XmlOptionValidationResult Validate(string xml)
        {
            var result = new XmlOptionValidationResult();
            try
            {
                Deserialize(xml);
            }
            catch (InvalidOperationException ex)
            {
                result.Errors.Add(ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message);
            }
            return result;
        }

        public static bool TryRepair(string xml, T blank, out string repairedXml, out XmlOptionValidationResult validation)
        {
            validation = new XmlOptionValidationResult();
            XElement damaged;
            try
            {
                damaged = XElement.Parse(xml);
            }
            catch (XmlException ex)
            {
                validation.Errors.Add(ex.Message);
                repairedXml = null;
                return false;
            }

            XElement repaired = XElement.Parse(Serialize(blank));
            if (damaged.Name != repaired.Name)
            {
                validation.Errors.Add("The root element is " + damaged.Name.LocalName + ", not " + repaired.Name.LocalName + ".");
                repairedXml = null;
                return false;
            }
            foreach (XElement element in damaged.Elements())
            {
                XElement kept = repaired.Element(element.Name);
                var taken = new XElement(element);
                if (kept != null)
                    kept.ReplaceWith(taken);
                else
                    repaired.Add(taken);

                XmlOptionValidationResult check = Validate(repaired.ToString());
                if (check.IsValid)
                    continue;
                validation.Errors.Add(element.Name.LocalName + " dropped: " + check.Message);
                if (kept != null)
                    taken.ReplaceWith(kept);
                else
                    taken.Remove();
            }
            repairedXml = repaired.ToString();
            return true;
        }
    }
}
