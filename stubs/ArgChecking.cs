// Stand-in for the host program's API (its word-count check for script commands), so that the
// plug-in builds and runs without the host. Not the host's code.
namespace Zalvevel.Saber.Support
{
    /// <summary>Checks of a script command's words.</summary>
    public static class ArgChecking
    {
        /// <summary>True when p_Argv, argv[0] counted, has fewer than p_Min words.</summary>
        public static bool WrongNumberArgs(int p_Min, string[] p_Argv)
        {
            return p_Argv.Length < p_Min;
        }

        /// <summary>
        /// True when p_Argv, argv[0] counted, has fewer than p_Min or more than p_Max words.
        /// </summary>
        public static bool WrongNumberArgs(int p_Min, string[] p_Argv, int p_Max)
        {
            return p_Argv.Length < p_Min || p_Argv.Length > p_Max;
        }
    }
}
