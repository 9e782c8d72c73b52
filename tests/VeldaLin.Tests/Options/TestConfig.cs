using System.Xml.Serialization;
using VeldaLin.Services;

namespace VeldaLin.Tests.Options
{
    // The options model with the program's serializer, saved under Option's root element, without
    // Option's WPF views (which do not run here).
    [XmlRoot("Option")]
    public class TestConfig : OptionModel
    {
        protected override string SerializeXml() => WpfOptionSerializer<TestConfig>.Serialize(this);
        protected override XmlOptionValidationResult ValidateXml(string xml) => WpfOptionSerializer<TestConfig>.Validate(xml);
        protected override OptionModel DeserializeXml(string xml) => WpfOptionSerializer<TestConfig>.Deserialize(xml);
        protected override bool TryRepairXml(string xml, out string repairedXml, out XmlOptionValidationResult validation) =>
            WpfOptionSerializer<TestConfig>.TryRepair(xml, new TestConfig(), out repairedXml, out validation);
    }
}
