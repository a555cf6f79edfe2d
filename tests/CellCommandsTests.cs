/*
 * Tests the cell: script commands the way the host runs them, through Script's Ok and Error
 * helpers, which send each word array through the command table. Ok fails a test unless the return
 * code is 0, and Error unless it is 1, so a wrong code is reported before any text is compared.
 * Most tests first open the sample file for a fresh design uid, then check the exact result text
 * of each option. Element uids such as d1, cn1 or pc1 are ids in the sample file.
 */
using System;
using System.IO;
using Xunit;
using static Zalvevel.Saber.ESI.Tests.Script;

namespace Zalvevel.Saber.ESI.Tests
{
    /// <summary>The script commands, run as the host runs them, on the sample file.</summary>
    public class CellCommandsTests
    {
        [Fact]
        public void Create_RegistersEachCommand()
        {
            // Script's static constructor has already run Create. Registering a name again
            // replaces its entry in the command table, so this repeat call adds no second copy.
            CellCommands.Create();

            // A name with no further words makes argv one word long. A registered command answers
            // with its usage message, while an unknown name would give "invalid command name"
            // instead.
            foreach (string l_Name in new[] { "cell:Definition", "cell:Design", "cell:Instance", "cell:Port", "cell:PortInstance", "cell:Shell", "cell:Signal" })
                Assert.Equal("wrong # args: should be \"" + l_Name + " option ?arg ...?\"", Error(l_Name));
        }

        [Fact]
        public void Open_ReturnsUidAndLeavesNoSideFile()
        {
            // The open command's result is the new design's uid, in Guid form.
            Assert.True(Guid.TryParse(OpenSample(), out _));
            Assert.False(File.Exists(SamplePath + ".dump"));
        }

        [Fact]
        public void GetDefinitionUids_ListsDefinitionsInFileOrderAndFiltersByType()
        {
            string l_Design = OpenSample();

            // With no type word, both definitions come back in file order. A type word keeps only
            // definitions of that type, and an unknown type name fails with a message that starts
            // by listing the valid names.
            Assert.Equal("d1 d2", Ok("cell:Design", "getDefinitionUids", l_Design));
            Assert.Equal("d1", Ok("cell:Design", "getDefinitionUids", l_Design, "component"));
            Assert.Equal("d2", Ok("cell:Design", "getDefinitionUids", l_Design, "functionArchitecture"));
            Assert.StartsWith("invalid type name \"wire\": must be component,", Error("cell:Design", "getDefinitionUids", l_Design, "wire"));
        }

        [Fact]
        public void Close_ForgetsTheDesign()
        {
            string l_Design = OpenSample();
            string l_NotFound = "cannot find opened design named \"" + l_Design + "\"";

            // A successful close gives an empty result. After it, any command naming the uid fails
            // with the not-found message, and so does a second close.
            Assert.Equal("", Ok("cell:Design", "close", l_Design));
            Assert.Equal(l_NotFound, Error("cell:Definition", "getName", l_Design, "d1"));
            Assert.Equal(l_NotFound, Error("cell:Design", "close", l_Design));
        }

        [Fact]
        public void Definition_AnswersEachOption()
        {
            string l_Design = OpenSample();

            Assert.Equal("cn1", Ok("cell:Definition", "getInstanceUids", l_Design, "d2"));
            Assert.Equal("ECU_A", Ok("cell:Definition", "getName", l_Design, "d1"));
            Assert.Equal("pc1 pc2", Ok("cell:Definition", "getPortUids", l_Design, "d1"));
            Assert.Equal("chs1", Ok("cell:Definition", "getShellUids", l_Design, "d1"));
            Assert.Equal("sig1 sig2", Ok("cell:Definition", "getSignalUids", l_Design, "d2"));
            Assert.Equal("2", Ok("cell:Definition", "getVersion", l_Design, "d1"));
        }

        [Fact]
        public void Instance_AnswersEachOption()
        {
            string l_Design = OpenSample();

            // The instance is created under SYS and matched to ECU_A through its ports' cavities.
            Assert.Equal("ECU_A", Ok("cell:Instance", "getDefinitionName", l_Design, "cn1"));
            // Lists come back as words joined by spaces, for example "cp1 cp2".
            Assert.Equal("cp1 cp2", Ok("cell:Instance", "getPortInstanceUids", l_Design, "cn1"));
            Assert.Equal("U1", Ok("cell:Instance", "getReferenceDesignator", l_Design, "cn1"));
        }

        [Fact]
        public void Signal_AnswersEachOption()
        {
            string l_Design = OpenSample();

            // The name holds a space but comes back without the braces MergeList would add, so a
            // single value is returned as plain text.
            Assert.Equal("CAN H", Ok("cell:Signal", "getName", l_Design, "sig1"));
            Assert.Equal("cp2", Ok("cell:Signal", "getPortInstanceUids", l_Design, "sig2"));
        }

        [Fact]
        public void Shell_AnswersEachOption()
        {
            string l_Design = OpenSample();

            Assert.Equal("CONN-123", Ok("cell:Shell", "getComponentPartNumber", l_Design, "chs1"));
            Assert.Equal("X1", Ok("cell:Shell", "getName", l_Design, "chs1"));
        }

        [Fact]
        public void Port_AnswersEachOption()
        {
            string l_Design = OpenSample();

            Assert.Equal("2", Ok("cell:Port", "getCavityName", l_Design, "pc2"));
            Assert.Equal("P2", Ok("cell:Port", "getName", l_Design, "pc2"));
            Assert.Equal("X1", Ok("cell:Port", "getShellName", l_Design, "pc2"));
        }

        [Fact]
        public void PortInstance_AnswersEachOption()
        {
            string l_Design = OpenSample();

            Assert.Equal("U1", Ok("cell:PortInstance", "getInstanceReferenceDesignator", l_Design, "cp1"));
            Assert.Equal("P1", Ok("cell:PortInstance", "getPortName", l_Design, "cp1"));
            Assert.Equal("CAN H", Ok("cell:PortInstance", "getSignalName", l_Design, "cp1"));

            // A port instance that no signal reaches is found by its uid too.
            string l_Unconnected = WithVariant("<ConnectedComponentPort>cp2</ConnectedComponentPort>", "", l_File => Ok("cell:Design", "open", l_File));
            // The variant removes the only signal link to cp2. The design is queried after
            // WithVariant has deleted its folder, so the open design does not need its file
            // afterwards.
            Assert.Equal("U1", Ok("cell:PortInstance", "getInstanceReferenceDesignator", l_Unconnected, "cp2"));
        }

        [Fact]
        public void ScriptErrors_GiveTheCommandsMessages()
        {
            string l_Design = OpenSample();

            // A bad option lists the valid ones. A wrong word count shows the usage line. A uid
            // that belongs to another kind of element, here a port given to cell:Signal, fails
            // with a different message than an unknown design does.
            Assert.Equal("bad option \"getUid\": must be getComponentPartNumber or getName", Error("cell:Shell", "getUid", l_Design, "chs1"));
            Assert.Equal("wrong # args: should be \"cell:Port getName designUid portUid\"", Error("cell:Port", "getName", l_Design));
            Assert.Equal("wrong # args: should be \"cell:Design open filePathName\"", Error("cell:Design", "open", SamplePath, "more"));
            Assert.Equal("cannot find opened design named \"nope\"", Error("cell:Signal", "getName", "nope", "sig1"));
            Assert.Equal("cannot find element object named \"pc1\"", Error("cell:Signal", "getName", l_Design, "pc1"));
        }
    }
}
