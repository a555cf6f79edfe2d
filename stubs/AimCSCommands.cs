// Stand-in for the host program's API (its script interpreter's command table), so that the
// plug-in builds and runs without the host. Not the host's code.
using System;
using System.Collections.Generic;

namespace Zalvevel.Saber.AimInterp
{
    /// <summary>
    /// The interpreter's command table: plug-ins register procedures under command names, and
    /// the interpreter hands each script command's words to the procedure named by the first.
    /// </summary>
    public static class AimCSCommands
    {
        private static readonly Dictionary<string, Func<string[], int>> m_commands = new Dictionary<string, Func<string[], int>>();

        /// <summary>
        /// Keeps p_Proc under p_Name; it is called with argv, argv[0] the command name, and
        /// returns 0 on success or 1 on failure, with the result text set through AimComp.
        /// </summary>
        public static void CreateCSCommand(string p_Name, Func<string[], int> p_Proc)
        {
            m_commands[p_Name] = p_Proc;
        }

        /// <summary>
        /// Runs the command registered under p_Argv[0] and returns its code; the result starts
        /// empty. An unknown name sets the error result and returns 1.
        /// </summary>
        public static int Eval(string[] p_Argv)
        {
            AimComp.SetResult("");
            Func<string[], int> l_Proc;
            if (!m_commands.TryGetValue(p_Argv[0], out l_Proc))
            {
                AimComp.SetResult(String.Format("invalid command name \"{0}\"", p_Argv[0]));
                return 1;
            }
            return l_Proc(p_Argv);
        }
    }
}
