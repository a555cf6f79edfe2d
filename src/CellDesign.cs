/*
 * Holds the design-wide collections, including Cavity2Port, a lookup shared by every
 * CellDefinition built with this design. CellDefinition.AddPort fills it and
 * ConnectPortInstanceToPortByCavity reads it. Being internal, it is reachable only from this
 * assembly.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Zalvevel.Saber.ESI.Annotations;

namespace Zalvevel.Saber.ESI
{
    /// <summary>
    /// A very high-level representation of a Saber cell-design.
    /// </summary>
    [UsedImplicitly]
    public class CellDesign
    {
        /// <summary>
        /// Initializes a new CellDesign.
        /// </summary>
        public CellDesign()
        {
            Design = new OrderedDictionary();
            Parts = new OrderedDictionary();
            Cavity2Port = new Dictionary<string, CellDefinition.Port>();
        }

        /// <summary>
        /// An immutable record of four strings, each set once by the constructor.
        /// </summary>
        public class Part
        {
            public readonly string CompanyName;
            public readonly string Number;
            public readonly string Version;
            public readonly string PrimaryPartType;

            public Part(string p_CompanyName, string p_Number, string p_Version, string p_PrimaryPartType)
            {
                CompanyName = p_CompanyName;
                Number = p_Number;
                Version = p_Version;
                PrimaryPartType = p_PrimaryPartType;
            }
        }

        public readonly OrderedDictionary Design;
        public readonly OrderedDictionary Parts;

        /// <summary>
        /// Keyed by cavity id, with one port per cavity across the whole design; a second port for
        /// the same cavity throws in AddPort.
        /// </summary>
        internal readonly Dictionary<string, CellDefinition.Port> Cavity2Port;
    }
}
