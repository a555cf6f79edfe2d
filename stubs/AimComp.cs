// Stand-in for the host program's API (its script interpreter's result, list form and install
// paths), so that the plug-in builds and runs without the host. Not the host's code.
using System;
using System.IO;
using System.Linq;

namespace Zalvevel.Saber.AimInterp
{
    /// <summary>
    /// The interpreter's services to commands: the result text, the list form of words and the
    /// lookup of files under an install folder.
    /// </summary>
    public static class AimComp
    {
        private static string m_result = "";

        /// <summary>Sets the interpreter's result text, a value or an error message.</summary>
        public static void SetResult(string p_Result)
        {
            m_result = p_Result;
        }

        /// <summary>The result text of the last command.</summary>
        public static string GetResult()
        {
            return m_result;
        }

        /// <summary>
        /// Joins the elements into one list by single spaces. An element that is empty or holds
        /// white space or one of { } [ ] " $ ; \ is wrapped in braces, so it stays one element.
        /// </summary>
        public static string MergeList(string[] p_Elements)
        {
            return String.Join(" ", p_Elements.Select(l_Element =>
                l_Element.Length == 0 || l_Element.Any(l_Char => Char.IsWhiteSpace(l_Char) || "{}[]\"$;\\".IndexOf(l_Char) >= 0)
                    ? "{" + l_Element + "}"
                    : l_Element));
        }

        /// <summary>
        /// Returns p_RelativePath under the folder that the environment variable p_VariableName
        /// names.
        /// </summary>
        public static string Spath(string p_RelativePath, string p_VariableName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable(p_VariableName) ?? "", p_RelativePath);
        }
    }
}
