using System;
using System.IO;
using Xunit;
using Zalvevel.Saber.AimInterp;

// CellCommands and the host's command table are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvevel.Saber.ESI.Tests
{
    /// <summary>
    /// Runs script commands as the host does: CellCommands.Create() once, then each command's
    /// words through the host's command table.
    /// </summary>
    internal static class Script
    {
        /// <summary>The sample file, copied into the test output beside config/.</summary>
        public static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "data", "sample.vec");

        static Script()
        {
            Environment.SetEnvironmentVariable("SABER_HOME", AppContext.BaseDirectory);
            CellCommands.Create();
        }

        /// <summary>Runs a command that must succeed and returns its result text.</summary>
        public static string Ok(params string[] p_Argv)
        {
            Assert.True(AimCSCommands.Eval(p_Argv) == 0, AimComp.GetResult());
            return AimComp.GetResult();
        }

        /// <summary>Runs a command that must fail and returns its error message.</summary>
        public static string Error(params string[] p_Argv)
        {
            Assert.Equal(1, AimCSCommands.Eval(p_Argv));
            return AimComp.GetResult();
        }

        /// <summary>Opens the sample file and returns the new design's uid.</summary>
        public static string OpenSample()
        {
            return Ok("cell:Design", "open", SamplePath);
        }

        /// <summary>
        /// Writes the sample, with p_Find replaced by p_Replace, to a file in a new folder, runs
        /// p_Use on the file's path, removes the folder and returns what p_Use returned.
        /// </summary>
        public static string WithVariant(string p_Find, string p_Replace, Func<string, string> p_Use)
        {
            string l_Folder = Directory.CreateTempSubdirectory().FullName;
            string l_File = Path.Combine(l_Folder, "variant.vec");
            string l_Sample = File.ReadAllText(SamplePath);
            Assert.Contains(p_Find, l_Sample);
            File.WriteAllText(l_File, l_Sample.Replace(p_Find, p_Replace));
            try
            {
                return p_Use(l_File);
            }
            finally
            {
                Directory.Delete(l_Folder, true);
            }
        }
    }
}
