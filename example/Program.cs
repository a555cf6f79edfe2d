// Stand-in for the host program's part: it calls CellCommands.Create(), as the host does when it
// loads the plug-in, and runs script commands through the host API stand-in's command table.
// "dump FILE" is the library example. Not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Zalvevel.Saber.AimInterp;

namespace Zalvevel.Saber.ESI.Example
{
    /// <summary>
    /// Runs a script (a file, or standard input) one line at a time and prints each command's
    /// result, or reads a VEC file and prints its dump.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] p_Args)
        {
            if (p_Args.Length == 2 && p_Args[0] == "dump")
            {
                var l_Design = new CellDesign();
                using (var l_Reader = new StreamReader(p_Args[1]))
                    new Vec().ReadVec(l_Reader, l_Design);
                using (var l_Writer = new StreamWriter(Console.OpenStandardOutput()))
                    DesignDump.Dump(l_Design, l_Writer);
                return;
            }

            CellCommands.Create();
            var l_Variables = new Dictionary<string, string>();
            TextReader l_Script = p_Args.Length > 0 ? new StreamReader(p_Args[0]) : Console.In;
            string l_Line;
            while ((l_Line = l_Script.ReadLine()) != null)
            {
                if (l_Line.Trim().Length == 0 || l_Line.TrimStart().StartsWith("#"))
                    continue;

                // "set name [command word ...]" keeps the command's result as the variable name.
                Match l_Set = Regex.Match(l_Line, @"^\s*set\s+(\S+)\s+\[(.*)\]\s*$");
                string[] l_Words = (l_Set.Success ? l_Set.Groups[2].Value : l_Line)
                    .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l_Word => l_Word.StartsWith("$") ? l_Variables.GetValueOrDefault(l_Word.Substring(1), l_Word) : l_Word)
                    .ToArray();

                if (AimCSCommands.Eval(l_Words) != 0)
                {
                    Console.WriteLine("error: " + AimComp.GetResult());
                    continue;
                }
                if (l_Set.Success)
                    l_Variables[l_Set.Groups[1].Value] = AimComp.GetResult();
                Console.WriteLine(AimComp.GetResult());
            }
        }
    }
}
