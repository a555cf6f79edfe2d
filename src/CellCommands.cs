/*
 * Exposes opened cell designs to an interpreter through seven "cell:" commands. The static
 * constructor registers every name with CommandProc, which dispatches on argv[0] to one handler
 * per element kind. "cell:Design open" parses a file, indexes each definition and its child
 * elements by UniqId, and stores the design under a fresh GUID in OpenedDesigns. Every other query
 * resolves that design uid first, then an element uid inside it, and writes a name, uid list or
 * value as the interpreter result. A design uid is therefore usable only after open and before
 * close. Handlers report errors by throwing, and CommandProc turns the exception into the result
 * text and a return code of 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalvevel.Saber.AimInterp;
using Zalvevel.Saber.Support;

namespace Zalvevel.Saber.ESI
{
    public static class CellCommands
    {
        /// <summary>
        /// Opened designs, keyed by the GUID string each CellDesign generates in its constructor.
        /// Every command except "cell:Design open" looks designs up here. Opening the same file
        /// twice yields two independent entries with different uids.
        /// </summary>
        private static readonly Dictionary<string, CellDesign> OpenedDesigns = new Dictionary<string, CellDesign>();


        /// <summary>
        /// Runs once, before the first access to any static member, and registers all seven command
        /// names with the same handler; CommandProc tells them apart by argv[0].
        /// </summary>
        static CellCommands()
        {
            AimCSCommands.CreateCSCommand("cell:Definition", CommandProc);
            AimCSCommands.CreateCSCommand("cell:Design", CommandProc);
            AimCSCommands.CreateCSCommand("cell:Instance", CommandProc);
            AimCSCommands.CreateCSCommand("cell:Port", CommandProc);
            AimCSCommands.CreateCSCommand("cell:PortInstance", CommandProc);
            AimCSCommands.CreateCSCommand("cell:Shell", CommandProc);
            AimCSCommands.CreateCSCommand("cell:Signal", CommandProc);
        }

        /// <summary>
        /// Has an empty body: calling it is enough to make the runtime run the static constructor,
        /// which is what registers the commands.
        /// </summary>
        public static void Create()
        {
        }

        /// <summary>
        /// Interpreter entry point for every cell command. Handlers report success by setting the
        /// result and returning normally, which gives 0. Any exception they throw becomes the
        /// interpreter result text and a return of 1.
        /// </summary>
        private static int CommandProc(string[] p_Wargv)
        {
            if (p_Wargv == null)
                throw new ArgumentNullException("p_Wargv");

            // The interpreter passes the registered command name as the first element, so this
            // value selects the handler.
            string subCmdName = p_Wargv[0];

            try
            {
                switch (subCmdName)
                {
                case "cell:Definition":
                    DefinitionCommand(p_Wargv);
                    break;
                case "cell:Design":
                    DesignCommand(p_Wargv);
                    break;
                case "cell:Instance":
                    InstanceCommand(p_Wargv);
                    break;
                case "cell:Port":
                    PortCommand(p_Wargv);
                    break;
                case "cell:PortInstance":
                    PortInstanceCommand(p_Wargv);
                    break;
                case "cell:Shell":
                    ShellCommand(p_Wargv);
                    break;
                case "cell:Signal":
                    SignalCommand(p_Wargv);
                    break;
                default:
                    throw new Exception(String.Format("invalid command name \"{0}\": must be " +
                                                      "cell:Definition, cell:Design, cell:Instance, cell:Port, cell:PortInstance, cell:Shell or cell:Signal", subCmdName));
                }
            }
            catch (Exception e)
            {
                // Only the message survives; the exception type and stack trace are dropped.
                AimComp.SetResult(e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Handles the design lifecycle and listing: open parses a file and returns the new design
        /// uid, close forgets a uid, and getDefinitionUids lists definitions, optionally filtered
        /// by type.
        /// </summary>
        private static void DesignCommand(string[] p_Wargv)
        {
            // WrongNumberArgs counts argv[0], so at least the command name and an option are
            // required.
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:Design option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "close":
                    // The three-argument form bounds the count from both sides, again counting
                    // argv[0]; here exactly three words are required, as in "cell:Design close
                    // <uid>".
                    if (ArgChecking.WrongNumberArgs(3, p_Wargv, 3))
                        throw new Exception("wrong # args: should be \"cell:Design close designUid\"");

                    String designUid = p_Wargv[2];
                    // Throws for an unknown uid, so closing a design that is unknown or already
                    // closed is an error rather than a no-op.
                    CellDesign design = GetDesignByUid(designUid);
                    // Only the registry entry is removed; after this, every uid lookup on this
                    // design fails.
                    CloseDesign(design);
                    break;

                case "getDefinitionUids":
                    // Accepts three or four words; the optional fourth one is the type filter.
                    if (ArgChecking.WrongNumberArgs(3, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Design getDefinitionUids designUid ?typeName?\"");

                    if (p_Wargv.Length == 4)
                    {
                        CellDefinition.CellTypeEnum typeEnum;
                        // Maps the script-level type name to the enum. Any other spelling is
                        // rejected here, before the design uid is even looked up.
                        switch (p_Wargv[3])
                        {
                            case "component":
                                typeEnum = CellDefinition.CellTypeEnum.COMPONENT;
                                break;
                            case "functionArchitecture":
                                typeEnum = CellDefinition.CellTypeEnum.FUNCTION_ARCHITECTURE;
                                break;
                            case "hierarchicalModel":
                                typeEnum = CellDefinition.CellTypeEnum.HIERARCHICAL_MODEL;
                                break;
                            case "model":
                                typeEnum = CellDefinition.CellTypeEnum.MODEL;
                                break;
                            case "netlist":
                                typeEnum = CellDefinition.CellTypeEnum.NETLIST;
                                break;
                            default:
                                throw new Exception(String.Format("invalid type name \"{0}\": must be " +
                                                                  "component, functionArchitecture, hierarchicalModel, model or netlist",
                                                                  p_Wargv[3]));
                        }
                        // Design.Values is a non-generic collection, so Cast is needed before
                        // LINQ. Every value is expected to be a CellDefinition, and any other
                        // value fails the cast.
                        AimComp.SetResult(AimComp.MergeList(GetDesignByUid(p_Wargv[2]).Design.Values.Cast<CellDefinition>().
                            Where(definition => definition.CellType == typeEnum).Select(definition =>
                                definition.UniqId).ToArray()));
                    }
                    else
                    {
                        // Without a filter, every definition uid is returned, in the enumeration
                        // order of the Design collection.
                        AimComp.SetResult(AimComp.MergeList(GetDesignByUid(p_Wargv[2]).
                            Design.Values.Cast<CellDefinition>().Select(definition => definition.UniqId).
                            ToArray()));
                    }

                    break;
                case "open":
                    if (ArgChecking.WrongNumberArgs(3, p_Wargv, 3))
                        throw new Exception("wrong # args: should be \"cell:Design open filePathName\"");

                    string filePathName = p_Wargv[2];
                    // Exceptions from opening or parsing propagate to CommandProc. The design is
                    // registered only when parsing and indexing both finish.
                    CellDesign openedDesign = OpenDesign(filePathName);
                    // The result is the generated GUID, not the file name; later commands take
                    // this value as designUid.
                    AimComp.SetResult(openedDesign.UniqId);
                    break;
                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be close, " +
                    "getDefinitionUids or open", p_Wargv[1]));
            }
        }


        /// <summary>
        /// Queries a single definition: the uid lists of its instances, ports, shells and signals,
        /// plus its name and version. Every subcommand takes exactly a design uid and a definition
        /// uid.
        /// </summary>
        private static void DefinitionCommand(string[] p_Wargv)
        {
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:Definition option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "getInstanceUids":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Definition getInstanceUids designUid definitionUid\"");
                    // GetElementByUid also checks the element's runtime type. Passing the uid of
                    // an instance or port here therefore fails with "cannot find element object",
                    // even though that uid exists in the design.
                    AimComp.SetResult(AimComp.MergeList(GetElementByUid<CellDefinition>(p_Wargv[2],
                         p_Wargv[3]).CellInstances.Values.Cast<CellDefinition.CellInstance>()
                        .Select(instance => instance.UniqId)
                        .ToArray()));
                    break;

                case "getName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Definition getName designUid definitionUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition>(p_Wargv[2], p_Wargv[3]).Name);
                    break;

                case "getPortUids":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Definition getPortUids designUid definitionUid\"");

                    // Ports are listed in the enumeration order of the definition's Ports
                    // collection, and each uid can be passed back to cell:Port.
                    AimComp.SetResult(AimComp.MergeList(GetElementByUid<CellDefinition>(p_Wargv[2], p_Wargv[3]).Ports.Values.Cast<CellDefinition.Port>()
                        .Select(port => port.UniqId).ToArray()));
                    break;

                case "getShellUids":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Definition getShellUids designUid definitionUid\"");
                    AimComp.SetResult(AimComp.MergeList(GetElementByUid<CellDefinition>(p_Wargv[2], p_Wargv[3]).Shells.Values.Cast<CellDefinition.Shell>()
                        .Select(shell => shell.UniqId).ToArray()));
                    break;

                case "getSignalUids":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Definition getSignalUids designUid definitionUid\"");
                    AimComp.SetResult(AimComp.MergeList(GetElementByUid<CellDefinition>(p_Wargv[2], p_Wargv[3]).Signals.Values.Cast<CellDefinition.Signal>()
                        .Select(signal => signal.UniqId).ToArray()));
                    break;

                case "getVersion":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Definition getVersion designUid definitionUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition>(p_Wargv[2], p_Wargv[3]).Version);
                    break;

                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be " +
                                                      "getInstanceUids, getName, getPortUids, getShellUids, getSignalUids or getVersion", p_Wargv[1]));
            }
        }


        /// <summary>
        /// Queries a cell instance found by uid in an open design; the definition name is read
        /// through the instance's CellDef reference.
        /// </summary>
        private static void InstanceCommand(string[] p_Wargv)
        {
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:Instance option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "getDefinitionName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Instance getDefinitionName designUid instanceUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.CellInstance>(p_Wargv[2], p_Wargv[3]).CellDef.Name);
                    break;

                case "getPortInstanceUids":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Instance getPortInstanceUids designUid instanceUid\"");

                    // Lists the uids of the instance's own port instances. These were indexed by
                    // OpenDesign, so each one can be queried with cell:PortInstance.
                    AimComp.SetResult(AimComp.MergeList(GetElementByUid<CellDefinition.CellInstance>(p_Wargv[2], p_Wargv[3]).PortInstances.Values.Cast<CellDefinition.PortInstance>()
                        .Select(portInstance => portInstance.UniqId).ToArray()));
                    break;

                case "getReferenceDesignator":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Instance getReferenceDesignator designUid instanceUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.CellInstance>(p_Wargv[2], p_Wargv[3]).ReferenceDesignator);
                    break;

                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be getDefinitionName, getPortInstanceUids or getReferenceDesignator",
                        p_Wargv[1]));
            }
        }


        /// <summary>
        /// Queries a signal: its name, and the uids of the port instances attached to it.
        /// </summary>
        private static void SignalCommand(string[] p_Wargv)
        {
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:Signal option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "getName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Signal getName designUid signalUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.Signal>(p_Wargv[2], p_Wargv[3]).Name);
                    break;

                case "getPortInstanceUids":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Signal getPortInstanceUids designUid signalUid\"");

                    // OpenDesign indexes port instances only through cell instances. A uid listed
                    // here therefore resolves with cell:PortInstance only if the same uid was also
                    // reached from some cell instance.
                    AimComp.SetResult(AimComp.MergeList(GetElementByUid<CellDefinition.Signal>(p_Wargv[2], p_Wargv[3]).PortInstances.Values.Cast<CellDefinition.PortInstance>()
                        .Select(portInstance => portInstance.UniqId).ToArray()));
                    break;
                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be getName or getPortInstanceUids", p_Wargv[1]));
            }
        }


        /// <summary>
        /// Queries a shell: its component part number and its name.
        /// </summary>
        private static void ShellCommand(string[] p_Wargv)
        {
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:Shell option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "getComponentPartNumber":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Shell getComponentPartNumber designUid shellUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.Shell>(p_Wargv[2], p_Wargv[3]).ComponentPartNumber);
                    break;

                case "getName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Shell getName designUid shellUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.Shell>(p_Wargv[2], p_Wargv[3]).Name);
                    break;

                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be getComponentPartNumber or getName",
                        p_Wargv[1]));
            }
        }


        /// <summary>
        /// Queries a port of a definition: cavity name, name and shell name, each read directly
        /// from the Port object.
        /// </summary>
        private static void PortCommand(string[] p_Wargv)
        {
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:Port option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "getCavityName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Port getCavityName designUid portUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.Port>(p_Wargv[2], p_Wargv[3]).CavityName);
                    break;

                case "getName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Port getName designUid portUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.Port>(p_Wargv[2], p_Wargv[3]).Name);
                    break;

                case "getShellName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:Port getShellName designUid portUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.Port>(p_Wargv[2], p_Wargv[3]).ShellName);
                    break;

                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be getCavityName, getName or getShellName",
                        p_Wargv[1]));
            }
        }


        /// <summary>
        /// Queries a port instance by following one reference: to the owning cell instance, the
        /// port, or the signal.
        /// </summary>
        private static void PortInstanceCommand(string[] p_Wargv)
        {
            if (ArgChecking.WrongNumberArgs(2, p_Wargv))
                throw new Exception("wrong # args: should be \"cell:PortInstance option ?arg ...?\"");

            switch (p_Wargv[1])
            {
                case "getInstanceReferenceDesignator":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:PortInstance getInstanceReferenceDesignator designUid portInstanceUid\"");

                    // Each option of this command returns a name or a designator, not a uid.
                    AimComp.SetResult(GetElementByUid<CellDefinition.PortInstance>(p_Wargv[2], p_Wargv[3]).CellInstance.ReferenceDesignator);
                    break;

                case "getPortName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:PortInstance getPortName designUid portInstanceUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.PortInstance>(p_Wargv[2], p_Wargv[3]).Port.Name);
                    break;

                case "getSignalName":
                    if (ArgChecking.WrongNumberArgs(4, p_Wargv, 4))
                        throw new Exception("wrong # args: should be \"cell:PortInstance getSignalName designUid portInstanceUid\"");

                    AimComp.SetResult(GetElementByUid<CellDefinition.PortInstance>(p_Wargv[2], p_Wargv[3]).Signal.Name);
                    break;

                default:
                    throw new Exception(String.Format("bad option \"{0}\": must be " +
                        "getInstanceReferenceDesignator, getPortName or getSignalName", p_Wargv[1]));
            }
        }


        /// <summary>
        /// Parses a design file with Vec into a new CellDesign, then flattens every definition and
        /// its children into the design's Elements map, keyed by UniqId. Finally the design is
        /// registered in OpenedDesigns. A temporary file, named as the path plus ".dump", is
        /// created for Vec's output and deleted afterwards.
        /// </summary>
        private static CellDesign OpenDesign(string p_FilePathName)
        {
            // Create cell design and open DESIGN for reading and output-dump.
            var design = new CellDesign();
            // Declared outside the try so the finally block can close whichever streams were
            // actually opened. If the reader constructor throws, outputDump is still null and
            // there is no dump file to delete.
            StreamReader reader = null;
            StreamWriter outputDump = null;
            try
            {
                reader = new StreamReader(p_FilePathName);
                // Opened after the reader, so a missing input file fails before any dump file is
                // created. For example, "a/b.vec" writes to "a/b.vec.dump".
                outputDump = new StreamWriter(p_FilePathName + ".dump");

                // Construct input DESIGN from input stream READER.
                var vec = new Vec(outputDump);
                // If parsing throws, the finally block still closes both streams and removes the
                // .dump file, and the design is never registered.
                vec.ReadVec(reader, design);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (outputDump != null)
                {
                    // Closing first releases the writer's handle on the file before it is deleted.
                    outputDump.Close();
                    // Remove name-dump file after read.
                    File.Delete(p_FilePathName + ".dump");
                }
            }

            // Runs only after parsing succeeded. Dictionary.Add throws ArgumentException on a
            // duplicate key, so two elements sharing a UniqId abort the open, and the design is
            // not registered.
            foreach (CellDefinition definition in design.Design.Values)
            {
                // Definitions are indexed too, so cell:Definition can find them by uid.
                design.Elements.Add(definition.UniqId, definition);

                // Instances and their port instances are indexed, so a port instance that no
                // signal reaches can be looked up too.
                foreach (CellDefinition.CellInstance instance in definition.CellInstances.Values)
                {
                    design.Elements.Add(instance.UniqId, instance);
                    foreach (CellDefinition.PortInstance portInstance in instance.PortInstances.Values)
                        design.Elements.Add(portInstance.UniqId, portInstance);
                }

                // Signals, shells and ports hang off the definition directly, not off its
                // instances.
                foreach (CellDefinition.Signal signal in definition.Signals.Values)
                    design.Elements.Add(signal.UniqId, signal);

                foreach (CellDefinition.Shell shell in definition.Shells.Values)
                    design.Elements.Add(shell.UniqId, shell);

                foreach (CellDefinition.Port port in definition.Ports.Values)
                    design.Elements.Add(port.UniqId, port);
            }

            // The key is the GUID generated when this design object was constructed.
            OpenedDesigns.Add(design.UniqId, design);
            return design;
        }



        /// <summary>
        /// Callers reach this only through GetDesignByUid, which has already rejected unknown uids.
        /// </summary>
        private static void CloseDesign(CellDesign p_Design)
        {
            OpenedDesigns.Remove(p_Design.UniqId);
        }


        /// <summary>
        /// Shared design lookup for every command. An unknown uid becomes an exception whose
        /// message ends up as the command result.
        /// </summary>
        private static CellDesign GetDesignByUid(string p_DesignUid)
        {
            CellDesign design;
            if (!OpenedDesigns.TryGetValue(p_DesignUid, out design))
                throw new Exception(String.Format("cannot find opened design named \"{0}\"", p_DesignUid));

            return design;
        }


        /// <summary>
        /// Resolves an element in two steps: first the design by uid, then the element by uid in
        /// that design's Elements map. A uid that exists but is bound to an object of another type
        /// reports the same "cannot find" message as a missing one, for example asking cell:Port
        /// about a signal uid.
        /// </summary>
        private static TElement GetElementByUid<TElement>(string p_DesignUid, string p_ElementUid)
        {
            CellDesign design = GetDesignByUid(p_DesignUid);

            object element;
            if (!design.Elements.TryGetValue(p_ElementUid, out element) || !(element is TElement))
                throw new Exception(String.Format("cannot find element object named \"{0}\"", p_ElementUid));

            return (TElement)element;
        }

        /// <summary>
        /// Private subclass that adds the registry key and the element index. Inside CellCommands
        /// it shadows the ESI.CellDesign name, so an unqualified CellDesign there means this
        /// subclass. OpenDesign hands it to Vec.ReadVec and then reads its inherited Design
        /// collection.
        /// </summary>
        private class CellDesign : ESI.CellDesign
        {
            /// <summary>
            /// A GUID string assigned once per instance. It is both the key into OpenedDesigns and
            /// the value returned by "cell:Design open".
            /// </summary>
            public readonly string UniqId;
            /// <summary>
            /// Maps each element UniqId to its definition, instance, port instance, signal, shell
            /// or port object. Values are typed as object, so GetElementByUid checks the runtime
            /// type before casting.
            /// </summary>
            public readonly Dictionary<string, Object> Elements;


            public CellDesign()
            {
                UniqId = Guid.NewGuid().ToString();

                Elements = new Dictionary<string, Object>();
            }
        }
    }
}
