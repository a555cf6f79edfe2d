/*
 * Tests the VEC reader and the dump as a library, with no command table involved. Read parses XML
 * text from memory into a new design. Written captures what a writer produced and turns CRLF into
 * LF, so the expected strings can use \n. The tests check the dump's sections, the echo written
 * when Vec is given a writer, that equivalent files give the same dump, and that opening a file
 * which breaks one reader rule fails with that rule's message.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static Zalvevel.Saber.ESI.Tests.Script;

namespace Zalvevel.Saber.ESI.Tests
{
    /// <summary>The reader and the dump used as a library, and the reader's rules.</summary>
    public class VecTests
    {
        /// <summary>
        /// Read once. Every variant in these tests is built from this text by string or regex
        /// replacement.
        /// </summary>
        private static readonly string Sample = File.ReadAllText(SamplePath);

        /// <summary>Reads p_Xml with p_Vec into a new design.</summary>
        private static CellDesign Read(Vec p_Vec, string p_Xml)
        {
            var l_Design = new CellDesign();
            // The XML is encoded as UTF-8 into a memory stream, so ReadVec gets a StreamReader,
            // just as it does for a file.
            using (var l_Reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(p_Xml))))
                p_Vec.ReadVec(l_Reader, l_Design);
            return l_Design;
        }

        /// <summary>Reads p_Xml and returns the design's dump.</summary>
        private static string DumpOf(string p_Xml)
        {
            CellDesign l_Design = Read(new Vec(), p_Xml);
            return Written(l_Writer => DesignDump.Dump(l_Design, l_Writer));
        }

        /// <summary>Runs p_Write on a writer and returns what it wrote.</summary>
        private static string Written(Action<StreamWriter> p_Write)
        {
            var l_Stream = new MemoryStream();
            using (var l_Writer = new StreamWriter(l_Stream))
                p_Write(l_Writer);
            // The using block has already disposed the writer, which flushes its buffer; ToArray
            // still works on the closed MemoryStream.
            return Encoding.UTF8.GetString(l_Stream.ToArray()).Replace("\r\n", "\n");
        }

        [Fact]
        public void Dump_ShowsEachSection()
        {
            string l_Dump = DumpOf(Sample);

            // Section headers are indented four spaces and their fields eight.
            Assert.Contains("    Port: P1\n        UniqId: pc1\n        ShellName: X1\n        CavityName: 1\n        PortDirection: INPUT\n        ModelType: signal\n", l_Dump);
            Assert.Contains("    Shell: X1\n        UniqId: chs1\n        PartNumber: CONN-123\n", l_Dump);
            Assert.Contains("    Signal: CAN H\n        UniqId: sig1\n        Technology: electrical\n        Type: digital\n        Port Instance: P1\n", l_Dump);
            Assert.Contains("    CellInstance: U1\n        UniqId: cn1\n        CellDefinition: ECU_A\n", l_Dump);
            // The part section comes last in the dump.
            Assert.EndsWith("==== Part CONN-123 ====\n    Company Name: ACME\n    Part Version: A\n    Primary Part Type: ConnectorHousing\n", l_Dump);
        }

        [Fact]
        public void Echo_ReindentsByFourSpacesALevel()
        {
            // A Vec built with a writer echoes the XML as it reads it, four spaces per nesting
            // level. DocumentVersion, one level deep, gets 4 spaces; PinComponent and Cavity, four
            // levels deep, get 16.
            string l_Echo = Written(l_Writer => Read(new Vec(l_Writer), Sample));

            Assert.Contains("\n    <DocumentVersion id=\"d1\">\n        <DocumentNumber>ECU_A</DocumentNumber>\n", l_Echo);
            Assert.Contains("\n                <PinComponent id=\"pc1\">\n                    <Identification>P1</Identification>\n", l_Echo);
            Assert.Contains("\n                <Cavity id=\"cav1\">\n                    <CavityNumber>1</CavityNumber>\n                </Cavity>\n", l_Echo);

            // An element with an id, written self-closing, is echoed as it was.
            string l_EmptyPort = "<ComponentPort id=\"cp2\"/>";
            // The echo keeps cp2 in self-closing form, followed by the closing ComponentNode at 12
            // spaces.
            l_Echo = Written(l_Writer => Read(new Vec(l_Writer), Sample.Replace("<ComponentPort id=\"cp2\"><Identification>P2</Identification></ComponentPort>", l_EmptyPort)));
            Assert.Contains("\n                " + l_EmptyPort + "\n            </ComponentNode>\n", l_Echo);
        }

        [Theory]
        [InlineData(@">\s+<", "><")]
        [InlineData(@"<ComponentPort id=""cp2"">.*?</ComponentPort>", @"<ComponentPort id=""cp2""/>")]
        public void Dump_IsTheSameForAnEquivalentFile(string p_Pattern, string p_Replacement)
        {
            string l_Variant = Regex.Replace(Sample, p_Pattern, p_Replacement);

            // This guards that the pattern matched, so the next line really compares two different
            // texts.
            Assert.NotEqual(Sample, l_Variant);
            Assert.Equal(DumpOf(Sample), DumpOf(l_Variant));
        }

        /// <summary>
        /// Each case swaps one fragment of the sample to break a single rule. For example, moving
        /// the schema namespace from 1.1.0 to 1.0.0 gives a message naming the root element under
        /// the old namespace.
        /// </summary>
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
            // WithVariant first asserts that the fragment exists in the sample. The test then
            // needs the open command to fail, and checks that its message contains the expected
            // text.
            Assert.Contains(p_Message, WithVariant(p_Find, p_Replace, l_File => Error("cell:Design", "open", l_File)));
        }
    }
}
