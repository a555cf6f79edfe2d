using Xunit;
using static Zalvevel.Saber.ESI.Tests.Script;

namespace Zalvevel.Saber.ESI.Tests
{
    /// <summary>The script commands, run as the host runs them, on the sample file.</summary>
    public class CellCommandsTests
    {
        [Fact]
        public void GetDefinitionUids_ListsDefinitionsInFileOrder()
        {
            string l_Design = OpenSample();

            Assert.Equal("d1 d2", Ok("cell:Design", "getDefinitionUids", l_Design));
        }
    }
}
