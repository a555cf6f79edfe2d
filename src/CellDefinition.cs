/*
 * Builds an in-memory model of one cell definition, holding its ports, shells, signals and child
 * cell instances, each kept in an OrderedDictionary. Port instances are stored twice: once on the
 * owning CellInstance and once in the definition-wide m_portInstances lookup, so the two Connect
 * methods can find them by id alone. Ports are also registered in the design-wide Cavity2Port map
 * by cavity id, so AddPort for a cavity must run before ConnectPortInstanceToPortByCavity names
 * that cavity. Likewise, AddShell must precede AddShellPartNumber for the same shell id. Duplicate
 * keys in any of these collections throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Zalvevel.Saber.ESI.Annotations;

namespace Zalvevel.Saber.ESI
{
    /// <summary>
    /// A very high-level representation of a Saber cell-definition (aka component).
    /// </summary>
    public class CellDefinition
    {
        #region Inner Types
        /// <summary>
        /// The Port constructor starts every port at UNDEFINED; other values only arrive when
        /// callers set the public field.
        /// </summary>
        public enum PortDirectionEnum
        {
            UNDEFINED,
            INPUT,
            OUTPUT,
            BIDIRECTIONAL
        }

        public enum CellTypeEnum
        {
            COMPONENT,
            [UsedImplicitly] MODEL,
            FUNCTION_ARCHITECTURE,
            [UsedImplicitly] NETLIST,
            [UsedImplicitly] HIERARCHICAL_MODEL
        }

        public class Port
        {
            public readonly string Name;
            public readonly string UniqId;
            public readonly string ShellName;
            /// <summary>
            /// Starts null and is left for callers to fill; nothing in this class reads it.
            /// </summary>
            public string CavityName;
            public PortDirectionEnum PortDirection;
            public string ModelType;
            public readonly OrderedDictionary Properties;
            public readonly CellDefinition CellDef;

            public Port(CellDefinition p_CellDef, string p_Name, string p_UniqId, string p_ShellName)
            {
                CellDef = p_CellDef;
                Name = p_Name;
                UniqId = p_UniqId;
                ShellName = p_ShellName;
                CavityName = null;
                PortDirection = PortDirectionEnum.UNDEFINED;
                Properties = new OrderedDictionary();
            }
        }

        public class PortInstance
        {
            public readonly string UniqId;
            public readonly CellInstance CellInstance;
            /// <summary>
            /// Both links stay null until ConnectSignalToPortInstance and
            /// ConnectPortInstanceToPortByCavity fill them.
            /// </summary>
            public Signal Signal;
            public Port Port;

            public PortInstance(string p_UniqId, CellInstance p_CellInstance)
            {
                UniqId = p_UniqId;
                CellInstance = p_CellInstance;
                Signal = null;
                Port = null;
            }
        }

        public class CellInstance
        {
            public readonly string ReferenceDesignator;
            public readonly string UniqId;
            public readonly OrderedDictionary PortInstances;
            public readonly OrderedDictionary Properties;
            public CellDefinition CellDef;

            public CellInstance(CellDefinition p_CellDef, string p_ReferenceDesignator, string p_UniqId)
            {
                CellDef = p_CellDef;
                ReferenceDesignator = p_ReferenceDesignator;
                UniqId = p_UniqId;
                PortInstances = new OrderedDictionary();
                Properties = new OrderedDictionary();
            }

            /// <summary>
            /// The id must be unique within this instance and within the definition's lookup. If
            /// only the second add fails, the entry already placed in PortInstances stays there.
            /// </summary>
            public void AddPortInstance(string p_PortUniqId)
            {
                var newPortInstance = new PortInstance(p_PortUniqId, this);
                PortInstances.Add(p_PortUniqId, newPortInstance);
                // Registers under whatever CellDef holds at call time.
                // ConnectPortInstanceToPortByCavity reassigns CellDef, so port instances added
                // after that land in the other definition's lookup.
                CellDef.m_portInstances.Add(p_PortUniqId, newPortInstance);
            }
        }

        public class Shell
        {
            public readonly string Name;
            public string ComponentPartNumber;
            public readonly string UniqId;

            public Shell(string p_Name, string p_UniqId)
            {
                Name = p_Name;
                ComponentPartNumber = null;
                UniqId = p_UniqId;
            }
        }

        public abstract class Property
        {
            public readonly string Name;
            public readonly string Value;

            protected Property(string p_Name, string p_Value)
            {
                Name = p_Name;
                Value = p_Value;
            }
        }

        public class Signal
        {
            public readonly string Name;
            public readonly string UniqId;
            public string Technology;
            public string Type;
            public readonly OrderedDictionary PortInstances;

            public Signal(string p_Name, string p_UniqId)
            {
                Name = p_Name;
                UniqId = p_UniqId;
                // These are defaults only; they are public fields that callers may overwrite.
                Technology = "electrical";
                Type = "analog";
                PortInstances = new OrderedDictionary();
            }
        }
        #endregion

        /// <summary>A reference back to the overall design that created this instance.</summary>
        readonly CellDesign m_design;

        /// <summary>
        /// Keyed by port-instance id across every cell instance whose CellDef pointed here when
        /// AddPortInstance ran, so the Connect methods need not know which instance owns an id.
        /// </summary>
        readonly Dictionary<string, PortInstance> m_portInstances;

        /// <summary>
        /// Keyed by shell UniqId, whereas Shells is keyed by Name; AddShellPartNumber looks shells
        /// up here.
        /// </summary>
        readonly Dictionary<string, Shell> m_connectorHousing2Shell;

        /// <summary>
        /// Initializes a new CellDefinition.
        /// </summary>
        /// <param name="p_Design">An instance of a cell-design.</param>
        /// <param name="p_Name">The name of the new cell-definition instance.</param>
        public CellDefinition(CellDesign p_Design, string p_Name, CellTypeEnum p_CellType, string p_UniqId, string p_Version)
        {
            m_design = p_Design;
            Name = p_Name;
            CellType = p_CellType;
            UniqId = p_UniqId;
            Version = p_Version;
            Properties = new OrderedDictionary();
            ImplementationProperties = new OrderedDictionary();
            Ports = new OrderedDictionary();
            Shells = new OrderedDictionary();
            Signals = new OrderedDictionary();
            CellInstances = new OrderedDictionary();
            m_portInstances = new Dictionary<string, PortInstance>();

            m_connectorHousing2Shell = new Dictionary<string, Shell>();
        }

        public readonly CellTypeEnum CellType;
        public readonly string Name;

        public readonly string UniqId;
        public readonly string Version;
        public readonly OrderedDictionary Properties;
        public readonly OrderedDictionary Ports;
        public readonly OrderedDictionary Shells;
        public readonly OrderedDictionary ImplementationProperties;
        public readonly OrderedDictionary Signals;
        public readonly OrderedDictionary CellInstances;

        /// <summary>
        /// The port is keyed by name locally but by cavity id design-wide. If another definition in
        /// the same design already claimed the cavity, the second Add throws after Ports already
        /// holds the new port.
        /// </summary>
        public Port AddPort(string p_Name, string p_UniqId, string p_ShellName, string p_ReferencedCavity)
        {
            var newPort = new Port(this, p_Name, p_UniqId, p_ShellName);

            Ports.Add(p_Name, newPort);
            m_design.Cavity2Port.Add(p_ReferencedCavity, newPort);

            return newPort;
        }

        public void AddShell(string p_Name, string p_UniqId)
        {
            var newShell = new Shell(p_Name, p_UniqId);
            Shells.Add(p_Name, newShell);
            m_connectorHousing2Shell.Add(p_UniqId, newShell);
        }

        /// <summary>
        /// Throws KeyNotFoundException unless AddShell was called with this id first; repeated
        /// calls overwrite, so the last part number wins.
        /// </summary>
        public void AddShellPartNumber(string p_UniqId, string p_PartNumber)
        {
            m_connectorHousing2Shell[p_UniqId].ComponentPartNumber = p_PartNumber;
        }

        public void ConnectPortInstanceToPortByCavity(string p_CavityUniqId, string p_PortInstanceUniqId)
        {
            // Both indexers throw KeyNotFoundException for unknown ids. The port instance must
            // therefore already be added, and the cavity's port already defined through AddPort.
            var portInstance = m_portInstances[p_PortInstanceUniqId];
            var port = m_design.Cavity2Port[p_CavityUniqId];

            System.Diagnostics.Trace.Assert(portInstance != null, "portInstance != null");
            portInstance.Port = port;
            // The cell instance adopts the definition that owns the port reached through the
            // cavity. Every connected port instance of that cell repeats this, so if their ports
            // belong to different definitions, the last call wins.
            portInstance.CellInstance.CellDef = portInstance.Port.CellDef;
        }

        public void ConnectSignalToPortInstance(Signal p_Signal, string p_PortInstanceUniqId)
        {
            var portInstance = m_portInstances[p_PortInstanceUniqId];
            // Adding the same port instance to the same signal twice throws. Connecting it to a
            // second signal overwrites Signal but leaves it listed in the first signal's
            // PortInstances.
            p_Signal.PortInstances.Add(p_PortInstanceUniqId, portInstance);
            portInstance.Signal = p_Signal;
        }
    }
}
