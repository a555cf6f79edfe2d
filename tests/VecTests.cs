using System;
using System.IO;
using System.Text;
using Xunit;
using static Zalvevel.Saber.ESI.Tests.Script;

namespace Zalvevel.Saber.ESI.Tests
{
    /// <summary>The reader and the dump used as a library, and the reader's rules.</summary>
    public class VecTests
    {
        /// <summary>Reads the sample with p_Vec into a new design.</summary>
        private static CellDesign Read(Vec p_Vec)
        {
            var l_Design = new CellDesign();
            using (var l_Reader = new StreamReader(SamplePath))
                p_Vec.ReadVec(l_Reader, l_Design);
            return l_Design;
        }

        /// <summary>Runs p_Write on a writer and returns what it wrote.</summary>
        private static string Written(Action<StreamWriter> p_Write)
        {
            var l_Stream = new MemoryStream();
            using (var l_Writer = new StreamWriter(l_Stream))
                p_Write(l_Writer);
            return Encoding.UTF8.GetString(l_Stream.ToArray()).Replace("\r\n", "\n");
        }

        [Fact]
        public void Dump_ShowsEachSection()
        {
            CellDesign l_Design = Read(new Vec());

            string l_Dump = Written(l_Writer => DesignDump.Dump(l_Design, l_Writer));

            Assert.Contains("    Port: P1\n        UniqId: pc1\n        ShellName: X1\n        CavityName: 1\n        PortDirection: INPUT\n        ModelType: signal\n", l_Dump);
            Assert.Contains("    Shell: X1\n        UniqId: chs1\n        PartNumber: CONN-123\n", l_Dump);
            Assert.Contains("    Signal: CAN H\n        UniqId: sig1\n        Technology: electrical\n        Type: digital\n        Port Instance: P1\n", l_Dump);
            Assert.Contains("    CellInstance: U1\n        UniqId: cn1\n        CellDefinition: ECU_A\n", l_Dump);
            Assert.EndsWith("==== Part CONN-123 ====\n    Company Name: ACME\n    Part Version: A\n    Primary Part Type: ConnectorHousing\n", l_Dump);
        }

        [Fact]
        public void Echo_ReindentsByFourSpacesALevel()
        {
            string l_Echo = Written(l_Writer => Read(new Vec(l_Writer)));

            Assert.Contains("\n    <DocumentVersion id=\"d1\">\n        <DocumentNumber>ECU_A</DocumentNumber>\n", l_Echo);
            Assert.Contains("\n                <PinComponent id=\"pc1\">\n                    <Identification>P1</Identification>\n", l_Echo);
            Assert.Contains("\n                <Cavity id=\"cav1\">\n                    <CavityNumber>1</CavityNumber>\n                </Cavity>\n", l_Echo);
        }

        [Theory]
        [InlineData("vec/1.1.0/VEC_modelSchema\" xmlns:xsi", "vec/1.0.0/VEC_modelSchema\" xmlns:xsi", "vec/1.0.0/VEC_modelSchema:VecContent")]
        [InlineData("<SlotNumber>1</SlotNumber>", "<SlotName>1</SlotName>", "Slot contains unrecognized element 'SlotName'")]
        [InlineData("Function Architecture", "Netlist", "ProcessDocumentVersion Unknown DocumentType in DocumentVersion of Netlist")]
        [InlineData("<Coupleable>false", "<Coupleable>true", "Coupleable in a Specification is false. The value found was true")]
        [InlineData("<IsExternalEnd>true", "<IsExternalEnd>false", "In ConnectionEnd IsExternalEnd must be true instead of false")]
        [InlineData("Component</ComponentNodeType>", "Connector</ComponentNodeType>", "ComponentNode must be Component but was Connector")]
        [InlineData("<Slot id=\"sl1\">", "<Slot>", "Required id attribute is missing in Slot.")]
        [InlineData("vec:WireSpecification", "vec:CableSpecification", "Specification contains unsupported specification type 'vec:CableSpecification'")]
        public void Open_RefusesAFileThatBreaksARule(string p_Find, string p_Replace, string p_Message)
        {
            string l_Folder = Directory.CreateTempSubdirectory().FullName;
            string l_File = Path.Combine(l_Folder, "variant.vec");
            string l_Sample = File.ReadAllText(SamplePath);
            Assert.Contains(p_Find, l_Sample);
            File.WriteAllText(l_File, l_Sample.Replace(p_Find, p_Replace));
            try
            {
                Assert.Contains(p_Message, Error("cell:Design", "open", l_File));
            }
            finally
            {
                Directory.Delete(l_Folder, true);
            }
        }
    }
}
