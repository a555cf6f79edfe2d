/*
 * Writes a plain-text report of a CellDesign to a caller-supplied writer. Dump stores that writer
 * in a static field that every helper writes to, so the helpers work only after Dump has set it.
 * The report walks each definition: its header fields, properties and implementation properties,
 * then ports, shells, signals with their port instances, and cell instances with their properties
 * and port instances. It then lists each part. Indentation grows by four spaces per level of
 * nesting.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Zalvevel.Saber.ESI.Annotations;

namespace Zalvevel.Saber.ESI
{
    public static class DesignDump
    {
        /// <summary>
        /// Set by Dump and shared by every helper; it is not reset afterwards, so it keeps
        /// referring to the last writer passed in.
        /// </summary>
        private static StreamWriter m_dumpStreamWriter;


        /// <summary>
        /// Expects every entry value to be a CellDefinition.Property. Names and values are written
        /// at eight and twelve spaces of indent, under whatever header line the caller wrote.
        /// </summary>
        private static void DumpProperties(OrderedDictionary p_Properties)
        {
            foreach (DictionaryEntry entry in p_Properties)
            {
                var property = entry.Value as CellDefinition.Property;
                Trace.Assert(property != null, "property != null");

                m_dumpStreamWriter.WriteLine("        Property: {0}", property.Name);
                m_dumpStreamWriter.WriteLine("            Value: {0}", property.Value);
            }
        }


        /// <summary>
        /// Used for both a signal's and a cell instance's port instances, so one port instance can
        /// be printed twice, once under each owner.
        /// </summary>
        private static void DumpPortInstances(OrderedDictionary p_PortInstances)
        {
            foreach (DictionaryEntry entry in p_PortInstances)
            {
                var portInstance = entry.Value as CellDefinition.PortInstance;
                Trace.Assert(portInstance != null, "portInstance != null");

                // Port and Signal may be unset and print as "Undefined"; CellInstance is
                // dereferenced without a check.
                if (portInstance.Port != null)
                    m_dumpStreamWriter.WriteLine("        Port Instance: {0}", portInstance.Port.Name);
                else
                    m_dumpStreamWriter.WriteLine("        Port Instance: Undefined");

                m_dumpStreamWriter.WriteLine("            UniqId: {0}", portInstance.UniqId);

                if (portInstance.Signal != null)
                    m_dumpStreamWriter.WriteLine("            Signal: {0}", portInstance.Signal.Name);
                else
                    m_dumpStreamWriter.WriteLine("            Signal: Undefined");

                m_dumpStreamWriter.WriteLine("            CellInstance: {0}", portInstance.CellInstance.ReferenceDesignator);
            }
        }


        private static void DumpCellDef(CellDefinition p_CellDef)
        {
            // Writes the header fields first, then the two labelled property blocks, then ports,
            // shells, signals and instances, in that order.
            m_dumpStreamWriter.WriteLine("==== Cell {0} ====", p_CellDef.Name);
            m_dumpStreamWriter.WriteLine("    Type: {0}", p_CellDef.CellType);
            m_dumpStreamWriter.WriteLine("    UniqId: {0}", p_CellDef.UniqId);
            m_dumpStreamWriter.WriteLine("    Version: {0}", p_CellDef.Version);

            m_dumpStreamWriter.WriteLine("    Properties:");
            DumpProperties(p_CellDef.Properties);

            m_dumpStreamWriter.WriteLine("    Implementation Properties:");
            DumpProperties(p_CellDef.ImplementationProperties);

            // dump ports
            if (p_CellDef.Ports.Count > 0)
                foreach (DictionaryEntry entry in p_CellDef.Ports)
                {
                    var port = entry.Value as CellDefinition.Port;
                    Trace.Assert(port != null, "port != null");
                    m_dumpStreamWriter.WriteLine("    Port: {0}", port.Name);
                    m_dumpStreamWriter.WriteLine("        UniqId: {0}", port.UniqId);
                    m_dumpStreamWriter.WriteLine("        ShellName: {0}", port.ShellName);
                    m_dumpStreamWriter.WriteLine("        CavityName: {0}", port.CavityName);
                    m_dumpStreamWriter.WriteLine("        PortDirection: {0}", port.PortDirection);
                    m_dumpStreamWriter.WriteLine("        ModelType: {0}", port.ModelType);

                    // Port properties have no label line and sit directly under the port's fields,
                    // followed by a blank line.
                    DumpProperties(port.Properties);
                    m_dumpStreamWriter.WriteLine("");
                }

            // dump shells
            if (p_CellDef.Shells.Count > 0)
                foreach (DictionaryEntry entry in p_CellDef.Shells)
                {
                    var shell = entry.Value as CellDefinition.Shell;
                    Trace.Assert(shell != null, "shell != null");
                    m_dumpStreamWriter.WriteLine("    Shell: {0}", shell.Name);
                    m_dumpStreamWriter.WriteLine("        UniqId: {0}", shell.UniqId);
                    m_dumpStreamWriter.WriteLine("        PartNumber: {0}", shell.ComponentPartNumber);
                }

            // dump signals
            if (p_CellDef.Signals.Count > 0)
                foreach (DictionaryEntry entry in p_CellDef.Signals)
                {
                    var signal = entry.Value as CellDefinition.Signal;
                    Trace.Assert(signal != null, "signal != null");
                    m_dumpStreamWriter.WriteLine("    Signal: {0}", signal.Name);
                    m_dumpStreamWriter.WriteLine("        UniqId: {0}", signal.UniqId);
                    m_dumpStreamWriter.WriteLine("        Technology: {0}", signal.Technology);
                    m_dumpStreamWriter.WriteLine("        Type: {0}", signal.Type);

                    // Each signal port instance repeats its cell instance's reference designator,
                    // so a connection can be read from either side.
                    DumpPortInstances(signal.PortInstances);
                }
            // dump cell instances
            if (p_CellDef.CellInstances.Count > 0)
                foreach (DictionaryEntry entry in p_CellDef.CellInstances)
                {
                    var cellInstance = entry.Value as CellDefinition.CellInstance;
                    Trace.Assert(cellInstance != null, "cellInstance != null");
                    m_dumpStreamWriter.WriteLine("    CellInstance: {0}", cellInstance.ReferenceDesignator);
                    m_dumpStreamWriter.WriteLine("        UniqId: {0}", cellInstance.UniqId);
                    m_dumpStreamWriter.WriteLine("        CellDefinition: {0}", cellInstance.CellDef.Name);

                    DumpProperties(cellInstance.Properties);

                    DumpPortInstances(cellInstance.PortInstances);
                }
        }


        /// <summary>
        /// Entry point: sets the shared writer and writes the whole report. It does not flush or
        /// close the writer, so the caller keeps ownership of it.
        /// </summary>
        [UsedImplicitly]
        public static void Dump(CellDesign p_Design, StreamWriter p_DumpStreamWriter)
        {
            m_dumpStreamWriter = p_DumpStreamWriter;
            m_dumpStreamWriter.WriteLine("Dumping contents of the cell design.");

            m_dumpStreamWriter.WriteLine("==== Cell Definitions ====");
            // Definitions are written in the enumeration order of the Design collection.
            foreach (DictionaryEntry cell in p_Design.Design)
                DumpCellDef(cell.Value as CellDefinition);

            // dump parts
            m_dumpStreamWriter.WriteLine("==== Part Definitions ====");
            // Parts follow all definitions, each under its own header line with its number.
            foreach (DictionaryEntry entry in p_Design.Parts)
            {
                var part = entry.Value as CellDesign.Part;
                Trace.Assert(part != null, "part != null");
                m_dumpStreamWriter.WriteLine("==== Part {0} ====", part.Number);
                m_dumpStreamWriter.WriteLine("    Company Name: {0}", part.CompanyName);
                m_dumpStreamWriter.WriteLine("    Part Version: {0}", part.Version);
                m_dumpStreamWriter.WriteLine("    Primary Part Type: {0}", part.PrimaryPartType);
            }
        }
    }
}
