/*
 * Walks a VEC XML document with a schema-validating XmlReader. As it goes it builds cell
 * definitions, shells, ports, signals, cell instances and parts in a CellDesign, and, when a
 * StreamWriter was given, writes a re-indented copy of the markup. ReadVec hands each
 * DocumentVersion and PartVersion to its own method, and each Process method starts on its
 * element's start tag, reads to that element's end tag and calls deeper Process methods for the
 * children it models. They share m_reader, m_cellDef and m_depth, which sets the indentation and
 * tells each loop when its own end tag arrives. Children that are not modelled are copied whole,
 * and any unlisted element, attribute or node type throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Zalvevel.Saber.AimInterp;
using Zalvevel.Saber.ESI.Annotations;
using static Zalvevel.Saber.ESI.CellDesign;
using static Zalvevel.Saber.ESI.CellDefinition;
using static Zalvevel.Saber.ESI.Properties.Resources;

namespace Zalvevel.Saber.ESI
{
  /// <summary>
  /// An instance can read several streams one after another: the schema settings are kept after the
  /// first ReadVec, while each call resets m_depth, replaces m_design and opens a new reader. Calls
  /// must not overlap, because every method reads and moves the one shared m_reader and changes the
  /// one shared m_depth.
  /// </summary>
  public class Vec
  {
    /// <summary>
    /// Null until the first ReadVec builds it through InitVecSchema; later calls on the same
    /// instance reuse it, so the schema file is read and compiled once per instance.
    /// </summary>
    private XmlReaderSettings m_schemaSettings;
    /// <summary>
    /// Valid only inside ReadVec, which creates it and disposes it when its using block ends. Every
    /// Process method starts with it on a start tag and returns with it on that element's end tag,
    /// or on the element itself when self-closing, so the caller's next Read lands on the following
    /// node.
    /// </summary>
    private XmlReader m_reader;
    /// <summary>
    /// Target of the read: each finished DocumentVersion is added to its Design collection and each
    /// PartVersion to its Parts collection, and ProcessCavity sets cavity names through its
    /// Cavity2Port lookup.
    /// </summary>
    private CellDesign m_design;
    /// <summary>
    /// The definition for the DocumentVersion being read. ProcessDocumentVersion clears it on entry
    /// and again after adding it to the design, and creates it at the first Specification child, so
    /// every method reached through a Specification finds it set.
    /// </summary>
    private CellDefinition m_cellDef;

    /// <summary>
    /// Nesting level of the next line written, four spaces per level, and the exit test of every
    /// Process loop. Each start tag that is not self-closing raises it by one and each matching end
    /// tag lowers it, so a loop that saved the value before its own start tag sees that value again
    /// only at its own end tag.
    /// </summary>
    private int m_depth;

    /// <summary>
    /// Null when no copy is wanted, in which case every Write helper does nothing. The writer is
    /// never flushed or closed here; the code that passed it in keeps that duty.
    /// </summary>
    private readonly StreamWriter m_stream;

    /// <summary>
    /// Builds the model only: with no writer, all output calls are skipped, but parsing, validation
    /// and every model call still run.
    /// </summary>
    [UsedImplicitly]
    public Vec()
    {
      m_schemaSettings = null;
      m_depth = 0;
      m_cellDef = null;
      m_stream = null;
    }

    /// <summary>
    /// Echoes the re-indented markup to p_Stream while reading; the same writer receives the output
    /// of every later ReadVec call on this instance, one document after another.
    /// </summary>
    public Vec(StreamWriter p_Stream)
    {
      m_schemaSettings = null;
      m_depth = 0;
      m_cellDef = null;
      m_stream = p_Stream;
    }

    /// <summary>
    /// Writes without a line end, which lets a leaf element's start tag, its text and its end tag
    /// share one output line.
    /// </summary>
    private void WriteXml(string p_Xml)
    {
      if (m_stream != null)
        m_stream.Write(p_Xml);
    }

    /// <summary>
    /// Writes with a line end; used for output that finishes a line, such as an end tag, a comment
    /// or a whole copied subtree.
    /// </summary>
    private void WriteLineXml(string p_Xml)
    {
      if (m_stream != null)
        m_stream.WriteLine(p_Xml);
    }

    /// <summary>
    /// Ends the open output line; the Process loops call it when a child element starts while a
    /// leaf's start tag is still waiting on its line for its end tag.
    /// </summary>
    private void WriteLineXml()
    {
      if (m_stream != null)
        m_stream.WriteLine("");
    }

    /// <summary>
    /// Returns the current element's markup, as XmlReader.ReadOuterXml does, but leaves the reader
    /// on the element's end tag (or on the element itself when it is self-closing), so that the
    /// loop's next Read lands on the node that follows instead of skipping it.
    /// </summary>
    private string ReadOuterXml()
    {
      // Disposing the subtree reader at the end of this block is what moves m_reader onto the
      // element's end tag, so the whole read must stay inside the using block.
      using (XmlReader l_Subtree = m_reader.ReadSubtree())
      {
        // A new subtree reader is positioned before its first node, so this Read puts it on the
        // element before its markup is taken.
        l_Subtree.Read();
        return l_Subtree.ReadOuterXml();
      }
    }

    /// <summary>
    /// Returns the current element's content, as XmlReader.ReadInnerXml does, and leaves the reader
    /// on the element's end tag, as ReadOuterXml above does.
    /// </summary>
    private string ReadInnerXml()
    {
      // Used only for Specification and Role elements that are copied without being parsed; their
      // start tag has already been written by the caller, which also writes the end tag itself.
      using (XmlReader l_Subtree = m_reader.ReadSubtree())
      {
        l_Subtree.Read();
        return l_Subtree.ReadInnerXml();
      }
    }

    /// <summary>
    /// Any schema problem ends the read: the handler throws for both severities, and these are the
    /// only two XmlSeverityType values, so every event that reaches it throws with the validation
    /// message.
    /// </summary>
    private static void SettingsValidationEventHandler(object p_Sender, ValidationEventArgs p_E)
    {
      if (p_E.Severity == XmlSeverityType.Error || p_E.Severity == XmlSeverityType.Warning)
      {
        throw new Exception(p_E.Message);
      }
    }

    /// <summary>
    /// Builds the reader settings that ReadVec uses: schema validation against the VEC schema file,
    /// with warnings reported as well as errors, and all of them routed to
    /// SettingsValidationEventHandler. It runs at most once per instance unless it throws, and only
    /// from ReadVec.
    /// </summary>
    private void InitVecSchema()
    {
      // Without ValidationType.Schema the reader would check only well-formedness and the schema
      // set added below would go unused.
      XmlReaderSettings l_SchemaSettings = new XmlReaderSettings()
      {
        ValidationType = ValidationType.Schema
      };

      // The schema path comes from AimComp.Spath, given the relative file name and the SABER_HOME
      // key as shown; a file that cannot be found or parsed makes Schemas.Add or Compile throw, so
      // ReadVec fails before reading any input.
      string l_Vec_1_1_0_xsd = AimComp.Spath("config/VEC_1.1.0.xsd", "SABER_HOME");
      // The schema is registered under this target namespace, and document elements are validated
      // against it only when they are in that namespace.
      l_SchemaSettings.Schemas.Add("http://www.prostep.org/ecad-if/vec/1.1.0/VEC_modelSchema", l_Vec_1_1_0_xsd);
      // Compiling here makes any schema error surface inside InitVecSchema, before a reader
      // exists.
      l_SchemaSettings.Schemas.Compile();

      // With a handler attached, validation errors and reported warnings come here instead of the
      // reader's default of throwing on errors and ignoring warnings.
      l_SchemaSettings.ValidationEventHandler +=  SettingsValidationEventHandler;
      l_SchemaSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
      // Without this flag warnings are never raised, and the throwing handler would see errors
      // only.
      l_SchemaSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;

      // Stored only after it is fully set up, so a throw above leaves the field null and the next
      // ReadVec builds the settings again.
      m_schemaSettings = l_SchemaSettings;
    }

    /// <summary>
    /// Writes four spaces per level, one Write call for each space: level 2 gives eight spaces, and
    /// level 0 or less writes nothing.
    /// </summary>
    private void Indent(int p_Level)
    {
      for (int i = 0; i < p_Level * 4; i++)
        WriteXml(" ");
    }

    /// <summary>
    /// Echoes the start tag of the current element with its attributes and, unless it is
    /// self-closing, enters one level deeper.
    /// Only "id" and "xsi:type" are accepted; any other attribute throws. The id is returned
    /// through p_UniqId, and the element must carry one or this throws after the tag has been
    /// echoed.
    /// </summary>
    private void ProcessAttributes(string p_ElementName, out string p_UniqId)
    {
      // Starts null so that an element without an id attribute is caught by the check at the end.
      p_UniqId = null;

      Indent(m_depth);
      // Read before moving onto the attributes, because on an attribute node IsEmptyElement
      // reports false.
      bool isEmptyElement = m_reader.IsEmptyElement;
      WriteXml("<" + m_reader.Name);
      if (m_reader.HasAttributes)
      {
        while (m_reader.MoveToNextAttribute())
        {
          // Only id and xsi:type are allowed; the type value is echoed but not checked here, so
          // callers that depend on the type have to read it themselves.
          switch (m_reader.Name)
          {
            case "id":
              p_UniqId = m_reader.Value;
              break;
            case "xsi:type":
              break;
            default:
              // The element name comes from the caller, because at this point the reader is on the
              // attribute and its Name is the attribute's.
              throw new Exception(String.Format(Vec_0__contains_unrecognized_attribute___1_, p_ElementName, m_reader.Name));
          }
          // Echoed after the switch, so an attribute that throws never reaches the output.
          WriteXml(" " + m_reader.Name + "=\"" + m_reader.Value + "\"");
        }
      }
      if (isEmptyElement)
        WriteLineXml(@"/>");
      else
      {
        WriteLineXml(">");
        // The depth is raised here, so callers that save m_depth before calling this method return
        // when it falls back to that saved value. A self-closing element has no end tag to lower
        // it, so its callers return at once instead.
        m_depth++;
      }
      // Moves back from the last attribute to the element, so the caller's IsEmptyElement test and
      // its next Read act on the element rather than on an attribute.
      m_reader.MoveToElement();

      // Checked only after the whole start tag has been written and m_depth raised, so output for
      // an element without an id stops right after its start tag.
      if (p_UniqId == null)
        throw new Exception(String.Format(Vec_Required_id_attribute_is_missing_in__0__, p_ElementName));
    }

    /// <summary>
    /// Reads a pin component's Behaviour element, setting p_Port.ModelType from PinType text and
    /// p_Port.PortDirection from SignalDirection text, and echoing everything else. It returns on
    /// the Behaviour end tag.
    /// </summary>
    void ProcessPinComponentBehavior(Port p_Port)
    {
      // Saved before ProcessAttributes raises the depth. If Behaviour opens at 4, its start tag
      // makes m_depth 5, a PinType start tag makes it 6, the PinType end tag brings it to 5, and
      // the Behaviour end tag brings it back to 4, which ends the loop.
      int l_DepthAtStart = m_depth;
      // Set when a leaf's start tag is written without a line end. If text and then the end tag
      // follow, the end tag goes on the same line without indentation, giving one line such as
      // <PinType>X</PinType>; if an element starts first, a line end is written before it and the
      // flag is cleared.
      bool endElementPunctuationMarkPending = false;
      // Name of the child most recently opened; it is cleared at every end tag, so text is
      // credited to an element only until some element inside it closes.
      string nodeName = null;
      string behaviour = m_reader.Name;
      // The id is discarded, but ProcessAttributes still requires it and throws without it.
      ProcessAttributes(behaviour, out _);
      // A self-closing Behaviour has nothing more to read and its depth was not raised, so
      // returning here leaves the port with the values it already had.
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            // Children of the leaves below are read by this same loop, so their own child elements
            // must also match a name in this switch or the read throws.
            switch (m_reader.Name)
            {
              case "Signal":
              case "ConfigInfo":
              case "PinType":
              case "SignalDirection":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                // A self-closing leaf is finished at once: no depth change and no pending mark,
                // since no end tag follows.
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  // Raised so that the leaf's own end tag lowers it back before the exit test;
                  // without this raise, the leaf's end tag would bring m_depth to the saved value
                  // and end the Behaviour loop early.
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "Description":
              case "OpticalInformation":
              case "VoltageInformation":
              case "CurrentInformation":
                Indent(m_depth);
                // ReadOuterXml returns the whole subtree and leaves the reader on its end tag.
                // That subtree is never walked here, so it does not change m_depth.
                WriteLineXml(ReadOuterXml());
                break;
              case "ApplicanceType":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, behaviour, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "PinType":
                // The PinType text becomes the port's ModelType exactly as given, with no check of
                // its value.
                p_Port.ModelType = m_reader.Value;
                break;
              case "SignalDirection":
                // Maps "In" to INPUT, "Out" to OUTPUT and "InOut" to BIDIRECTIONAL; any other text
                // leaves PortDirection as it was, though the text is still echoed below.
                switch (m_reader.Value)
                {
                  case "In":
                    p_Port.PortDirection = PortDirectionEnum.INPUT;
                    break;
                  case "Out":
                    p_Port.PortDirection = PortDirectionEnum.OUTPUT;
                    break;
                  case "InOut":
                    p_Port.PortDirection = PortDirectionEnum.BIDIRECTIONAL;
                    break;
                }
              break;

            }
            // Text is echoed whether or not it was used above; a null Value is written as an empty
            // string.
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            // Cleared so that text following a closed child is not credited to that child.
            nodeName = null;
            m_depth--;
            // A pending mark means the start tag is still on the current line, so the end tag is
            // appended without indentation; otherwise it starts a new indented line.
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            // Equal only at this element's own end tag, because by then every start tag counted
            // inside it has been matched by an end tag.
            if (m_depth == l_DepthAtStart)
              return;
            break;
          // Comments are kept, each on its own line at the current indentation.
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          // Whitespace in the input is dropped; the output layout comes only from Indent and the
          // line ends written here.
          case XmlNodeType.Whitespace:
            break;
          // Any other node type, such as CDATA or a processing instruction, stops the read.
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, behaviour, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a PinComponent: it collects the Identification and ReferencedCavity texts, and at each
    /// Behaviour child it creates a port in m_cellDef under p_ShellName and the pin component's id,
    /// then reads the behaviour into that port.
    /// </summary>
    void ProcessPinComponent(string p_ShellName)
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string nodeName = null;
      // Filled from text; both must appear before the first Behaviour, which throws if either is
      // still null.
      string identification = null;
      string referencedCavity = null;
      string pinComponent = m_reader.Name;
      string uniqId;
      // The pin component's id is passed to AddPort along with its name, shell and cavity.
      ProcessAttributes(m_reader.Name, out uniqId);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            // Set for every child, including those whose text is ignored, so text under
            // PinSpecification is never taken for Identification or ReferencedCavity.
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "ReferencedCavity":
              case "Identification":
              case "PinSpecification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "Behaviour":
                if (identification == null)
                  throw new Exception(String.Format(Vec_ProcessPinComponent_Identification__PortName__is_missing_on__0_, pinComponent));
                if (referencedCavity == null)
                  throw new Exception(String.Format(Vec_ProcessPinComponent_ReferencedCavity_is_missing_on__0_, pinComponent));
                // Each Behaviour child makes its own AddPort call with the same identification,
                // id, shell and cavity values, and ProcessPinComponentBehavior then fills in the
                // port that call returns.
                Port l_Port = m_cellDef.AddPort(identification, uniqId, p_ShellName, referencedCavity);
                ProcessPinComponentBehavior(l_Port);
                break;
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, pinComponent, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              // Only the text of these two children is kept; PinSpecification text is just echoed.
              case "Identification":
                identification = m_reader.Value;
                break;
              case "ReferencedCavity":
                referencedCavity = m_reader.Value;
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            // If the PinComponent opened at depth 3, a Behaviour child returns with m_depth back
            // at 4, so this loop keeps reading until its own end tag brings m_depth to 3.
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, pinComponent, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a HousingComponent: its Identification gives the shell name, its HousingSpecification
    /// text registers the shell in m_cellDef, and each PinComponent child is read with that shell
    /// name.
    /// </summary>
    void ProcessHousingComponent()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string nodeName = null; // only for Identification or HousingSpecification...
      // Set from Identification text; HousingSpecification text and PinComponent both throw while
      // it is still null, so Identification must come first.
      string shellName = null;
      string housingComponent = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "Identification":
              case "HousingSpecification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              case "PinComponent":
                if (shellName == null)
                  throw new Exception(String.Format(Vec_Identification_is_required_on_the__0__and_is_missing_, housingComponent));
                // The shell name read so far is passed down, so the ports created in this pin
                // component belong to this shell.
                ProcessPinComponent(shellName);
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, housingComponent, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "Identification":
                shellName = m_reader.Value;
                break;
              case "HousingSpecification":
                if (shellName == null)
                  throw new Exception(String.Format(Vec_Identification_is_required_on_the__0__and_is_missing_, housingComponent));
                // m_cellDef is set by ProcessDocumentVersion before any Specification is walked,
                // and HousingComponents are reached only through one.
                Trace.Assert(m_cellDef != null, "m_cellDef != null");
                // AddShell gets the shell name and the HousingSpecification text; a second
                // HousingSpecification would call it again with the same shell name.
                m_cellDef.AddShell(shellName, m_reader.Value);
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, housingComponent, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads the body of an EEComponentSpecification. ProcessSpecification has already written its
    /// start tag and raised m_depth, so there is no attribute handling here, and the loop runs
    /// until the Specification's own end tag.
    /// </summary>
    void ProcessEEComponentSpecification()
    {
      bool endElementPunctuationMarkPending = false;
      int l_DepthAtStart = m_depth - 1; // -1 to include the depth of the Specification tag
      string eEComponentSpecification = m_reader.Name;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
              case "SpecialPartType":
              case "DescribedPart":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              // Handled by its own method, which echoes the component and builds its shell and the
              // shell's ports.
              case "HousingComponent":
                ProcessHousingComponent();
                break;
              case "CustomProperty":
              case "Description":
              case "PowerConsumtion":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, eEComponentSpecification, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            // Text directly under this specification is only echoed; nothing in this method itself
            // goes into the model.
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            // With the Specification opened at depth 2, m_depth is 3 on entry and the saved value
            // is 2, so only the Specification's end tag brings m_depth down to 2 and ends the
            // loop.
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, eEComponentSpecification, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a Cavity inside a slot and, from its CavityNumber text, sets the CavityName of the
    /// Cavity2Port entry for the cavity's id.
    /// </summary>
    void ProcessCavity()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string nodeName = null;
      string cavity = m_reader.Name;
      string id;
      // The cavity id is required, and it is the key used in Cavity2Port.
      ProcessAttributes(m_reader.Name, out id);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "CavityNumber":
              case "CavitySpecification":
              case "Available":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "WireAddOn":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, cavity, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            if (nodeName == "CavityNumber")
              m_design.Cavity2Port[id].CavityName = m_reader.Value;
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, cavity, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a Slot, passing each Cavity child to ProcessCavity and echoing the rest; the slot
    /// itself adds nothing to the model.
    /// </summary>
    void ProcessSlot()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;

      string slot = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Cavity":
                // ProcessCavity returns on the cavity's end tag with m_depth as it was before the
                // cavity, so this loop simply continues with the next child.
                ProcessCavity();
                break;
              case "SlotNumber":
              case "SlotSpecification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "Coding":
              case "ColorInformation":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              case "SealingType":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              default:
                {
                  throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, slot, m_reader.Name));
                }
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, slot, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a Signal definition: SignalName text creates the signal in m_cellDef.Signals under the
    /// signal's id, and the following information type and medium texts set its Type and
    /// Technology.
    /// </summary>
    void ProcessSignal()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string nodeName = null;
      // Stays null until SignalName text arrives, so SignalName must come before
      // SignalInformationType and SignalTransmissionMediumType.
      CellDefinition.Signal l_Signal = null;

      string signal = m_reader.Name;
      string uniqId;
      ProcessAttributes(m_reader.Name, out uniqId);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "SignalName":
              case "SignalInformationType":
              case "SignalTransmissionMediumType":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "AliasId":
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              case "SignalForm":
              case "SignalCurve":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "PinSpecification":
              case "RecommendedConductorSpecification":
              case "RecommendedInsulationSpecification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, signal, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "SignalName":
                l_Signal = new Signal(m_reader.Value, uniqId);
                // Keyed by the signal's id, not its name; ProcessConnection later finds the signal
                // by this key from a Connection's Signal text.
                m_cellDef.Signals.Add(uniqId, l_Signal);
                break;
              case "SignalInformationType":
                Trace.Assert(l_Signal != null, "signal != null");
                l_Signal.Type = m_reader.Value;
                break;
              case "SignalTransmissionMediumType":
                Trace.Assert(l_Signal != null, "signal != null");
                l_Signal.Technology = m_reader.Value;
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, signal, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a ComponentPort of a component node and, once the port element is complete, adds a
    /// port instance with the port's id to p_CellInstance. Its children are only echoed.
    /// </summary>
    void ProcessComponentPort(CellInstance p_CellInstance)
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string componentPort = m_reader.Name;
      string uniqId;
      ProcessAttributes(m_reader.Name, out uniqId);
      // A self-closing port is registered at once, since no end tag will arrive to trigger it.
      if (m_reader.IsEmptyElement)
      {
        p_CellInstance.AddPortInstance(uniqId);
        return;
      }

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              // Identification, Signal and the other texts here are only echoed; the port instance
              // is keyed by the port's id alone.
              case "Identification":
              case "Signal":
              case "NetworkPort":
              case "SignalDirection":
              case "ConfigInfo":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, componentPort, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            // The instance is added only when the port's own end tag is reached, after all its
            // children have been echoed.
            if (m_depth == l_DepthAtStart)
            {
              p_CellInstance.AddPortInstance(uniqId);
              return;
            }
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, componentPort, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a ComponentNode: it must be of type Component, its Identification creates a
    /// CellInstance in m_cellDef under the node's id, and each ComponentPort child adds a port
    /// instance to that cell instance.
    /// </summary>
    void ProcessComponentNode()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string nodeName = null;
      // Created from Identification text, so Identification must come before any ComponentPort;
      // until then null is what ProcessComponentPort receives.
      CellInstance cellInstance = null;
      string componentNode = m_reader.Name;
      string uniqId;
      ProcessAttributes(m_reader.Name, out uniqId);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "ComponentNodeType":
              case "Identification":
              case "ConfigInfo":
              case "RealizedUsageNode":
              case "NetworkNode":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "ComponentPort":
                ProcessComponentPort(cellInstance);
                break;
              case "Abbreviation":
              case "CustomProperty":
              case "ChildNode":
              case "Description":
                Indent(m_depth);
                // ChildNode is copied whole, so nodes nested as children are not read into the
                // model.
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, componentNode, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "ComponentNodeType":
                // Any ComponentNodeType text other than "Component" stops the read; a node without
                // a ComponentNodeType child is not checked.
                if (m_reader.Value != "Component")
                  throw new Exception(String.Format(Vec_ProcessComponentNode__0__must_be_Component_but_was__1_, componentNode, m_reader.Value));
                break;
              case "Identification":
                // The instance is built from m_cellDef, the Identification text and the node's id,
                // and stored in CellInstances under that id.
                cellInstance = new CellInstance(m_cellDef, m_reader.Value, uniqId);
                m_cellDef.CellInstances.Add(uniqId, cellInstance);
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, componentNode, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads one ConnectionEnd of a Connection: its ConnectedComponentPort text links p_Signal to
    /// that port instance in m_cellDef, and IsExternalEnd, when present, must be "true".
    /// </summary>
    void ProcessConnectionEnd(Signal p_Signal)
    {
      string nodeName = null;
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string connectionEnd = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "Identification":
              case "IsExternalEnd":
              case "Gender":
              case "ConfigInfo":
              case "ConnectedComponentPort":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "InstallationInstruction":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, connectionEnd, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "ConnectedComponentPort":
                // The text is passed on as given as the port instance reference; p_Signal is
                // whatever the enclosing Connection had found when this end began.
                m_cellDef.ConnectSignalToPortInstance(p_Signal, m_reader.Value);
                break;
              case "IsExternalEnd":
                // Only "true" is accepted; "false" or any other text throws.
                if (m_reader.Value != "true")
                  throw new Exception(String.Format(Vec_ProcessConnectionEnd_In__0__IsExternalEnd_must_be_true_instead_of__1_, connectionEnd, m_reader.Value));
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, connectionEnd, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a Connection: its Signal text picks the signal from m_cellDef.Signals, and each
    /// ConnectionEnd then links that signal to a port instance.
    /// </summary>
    void ProcessConnection()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      string nodeName = null;
      // Null until the Signal child's text arrives, so Signal must come before the ConnectionEnd
      // children that use it.
      Signal l_Signal = null;

      string connection = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "Identification":
              case "Signal":
              case "Net":
              case "ConfigInfo":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "ConnectionEnd":
                // The signal found so far is passed down, so every ConnectionEnd of this
                // Connection links the same signal.
                ProcessConnectionEnd(l_Signal);
                break;
              case "CustomProperty":
              case "Description":
              case "InstallationInstruction":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, connection, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "Signal":
                // The text is used as the key under which ProcessSignal stored a signal in this
                // definition's Signals, so for a signal defined in this document its
                // SignalSpecification has to be read before this Connection.
                l_Signal = (Signal)m_cellDef.Signals[m_reader.Value];
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, connection, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a CavityReference and hands its ReferencedCavity and ComponentPort texts to
    /// m_cellDef.ConnectPortInstanceToPortByCavity.
    /// </summary>
    void ProcessCavityReference()
    {
      string nodeName = null;
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      // Holds the ComponentPort text; the call is made when ReferencedCavity text is read, so
      // ComponentPort must come first or null is passed as the port.
      string l_ComponentPort = null;

      string cavityReference = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "ReferencedCavity":
              case "ComponentPort":
              // Identification is echoed but not kept.
              case "Identification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, cavityReference, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "ReferencedCavity":
                m_cellDef.ConnectPortInstanceToPortByCavity(m_reader.Value, l_ComponentPort);
                break;
              case "ComponentPort":
                l_ComponentPort = m_reader.Value;
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, cavityReference, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a SlotReference, passing each CavityReference to ProcessCavityReference; the slot
    /// reference itself adds nothing to the model.
    /// </summary>
    void ProcessSlotReference()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;

      string slotReference = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
              case "ReferencedSlot":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CavityReference":
                ProcessCavityReference();
                break;
              case "CustomProperty":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, slotReference, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, slotReference, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads the body of a Role of type ConnectorHousingRole, whose start tag ProcessRole has
    /// already written and counted; it returns on the Role's end tag.
    /// </summary>
    void ProcessConnectorHousingRole()
    {
      int l_DepthAtStart = m_depth - 1; // -1 to include the depth of the <Role> tag
      bool endElementPunctuationMarkPending = false;
      string connectorHousingRole = m_reader.Name;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
              case "SealState":
              case "ConnectorHousingSpecification":
              // ComponentNode here is a reference treated as a leaf and echoed, not passed to
              // ProcessComponentNode.
              case "ComponentNode":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "SlotReference":
                ProcessSlotReference();
                break;
              case "CustomProperty":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, connectorHousingRole, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            // With the Role opened at depth 3, m_depth is 4 on entry and the saved value is 3, so
            // only the Role's end tag ends the loop; the end tags of SlotReference children are
            // consumed by ProcessSlotReference.
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, connectorHousingRole, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Writes a Role start tag with its attributes, then picks by its xsi:type:
    /// ConnectorHousingRole is parsed, the other listed role types are copied through unchanged,
    /// and any other type throws. Unlike ProcessAttributes, this does not require an id.
    /// </summary>
    void ProcessRole()
    {
      string roleSpecificationType = null;
      bool isUnsupportedType = false;
      string roleName = m_reader.Name;

      Indent(m_depth);
      bool isEmptyElement = m_reader.IsEmptyElement;
      WriteXml("<" + m_reader.Name);
      if (m_reader.HasAttributes)
      {
        while (m_reader.MoveToNextAttribute())
        {
          switch (m_reader.Name)
          {
            case "id": break;
            case "xsi:type":
              // A Role without xsi:type keeps a null type, which falls to the throwing default of
              // the dispatch below.
              roleSpecificationType = m_reader.Value;
              switch (roleSpecificationType)
              {
                case "vec:ConnectorHousingRole":
                case "vec:CableDuctRole":
                case "vec:CavityPlugRole":
                case "vec:CavitySealRole":
                case "vec:EEComponentRole":
                case "vec:FixingRole":
                case "vec:GrommetRole":
                case "vec:PartWithSubComponentsRole":
                case "vec:PlaceableElementRole":
                case "vec:SpecificRole":
                case "vec:TerminalRole":
                case "vec:WireProtectionRole":
                case "vec:WireRole":
                  isUnsupportedType = false;
                  break;
                default:
                  isUnsupportedType = true;
                  break;
              }
              break;
            default:
              throw new Exception(String.Format(Vec_0__contains_unrecognized_attribute___1_, roleName, m_reader.Name));
          }
          WriteXml(" " + m_reader.Name + "=\"" + m_reader.Value + "\"");
        }
      }
      // A self-closing Role returns before its type is checked, so it passes whatever its type is,
      // and m_depth stays unchanged.
      if (isEmptyElement)
      {
        WriteLineXml(@"/>");
        return;
      }
      // An unsupported type, which throws below, gets no newline after ">". Parsed and
      // copied-through roles get one.
      if (isUnsupportedType)
        WriteXml(">");
      else
        WriteLineXml(">");
      m_depth++;
      // Leaves the attributes so that the body is read from the element.
      m_reader.MoveToElement();

      switch (roleSpecificationType)
      {
        case "vec:ConnectorHousingRole":
          // ProcessConnectorHousingRole reads up to and including the Role end tag and lowers
          // m_depth there, so nothing is left to do here.
          ProcessConnectorHousingRole();
          return;
        case "vec:CableDuctRole":
        case "vec:CavityPlugRole":
        case "vec:CavitySealRole":
        case "vec:EEComponentRole":
        case "vec:FixingRole":
        case "vec:GrommetRole":
        case "vec:PartWithSubComponentsRole":
        case "vec:PlaceableElementRole":
        case "vec:SpecificRole":
        case "vec:TerminalRole":
        case "vec:WireProtectionRole":
        case "vec:WireRole":
          Indent(m_depth);
          // ReadInnerXml copies the body exactly as written, with its own whitespace, after a
          // single indent, and leaves the reader on the Role end tag; no loop sees that end tag,
          // so "</Role>" is written here and m_depth is lowered to match the raise above.
          WriteXml(ReadInnerXml());
          WriteLineXml(@"</Role>");
          m_depth--;
          break;
        default:
          throw new Exception(String.Format(Vec__0__contains_unsupported_specification_type___1_, roleName, roleSpecificationType));
      }
    }

    /// <summary>
    /// Reads a PartUsage, passing each Role child to ProcessRole and echoing the rest; it adds
    /// nothing to the model itself.
    /// </summary>
    void ProcessPartUsage()
    {
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;

      string partUsage = m_reader.Name;
      ProcessAttributes(m_reader.Name, out _);
      if (m_reader.IsEmptyElement)
        return;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
              case "PrimaryPartUsageType":
              case "RealizedUsageNode":
              case "PartOrUsageRelatedSpecification":
              case "ConfigInfo":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "Role":
                ProcessRole();
                break;
              case "Abbreviation":
              case "AliasId":
              case "CustomProperty":
              case "Description":
              case "InstallationInstruction":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, partUsage, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, partUsage, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads the body of a ConnectorHousingSpecification whose start tag ProcessSpecification has
    /// written: Coupleable must be "false", the Identification text is stored as a shell part
    /// number under p_UniqId, and each Slot goes to ProcessSlot.
    /// </summary>
    void ProcessConnectorHousingSpecification(string p_UniqId)
    {
      bool endElementPunctuationMarkPending = false;
      string nodeName = null;
      int l_DepthAtStart = m_depth - 1; // -1 to include the depth of the Specification tag
      string connectorHousingSpecification = m_reader.Name;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "Identification":
              case "Coupleable":
              case "SpecialPartType":
              case "DescribedPart":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "Slot":
                // Each Slot holds the cavities whose CavityNumber texts are written into
                // m_design.Cavity2Port.
                ProcessSlot();
                break;
              case "CustomProperty":
              case "Description":
              case "AverageWireLengthAddOn":
              case "VoltageRange":
              case "Coding":
              case "SealingClass":
              case "SegmentConnectionPoint":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, connectorHousingSpecification, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "Coupleable":
                // Only "false" is accepted; any other text throws.
                if (m_reader.Value != "false")
                  throw new Exception(String.Format(Vec_ProcessConnectorHousingSpecification_The_only_supported_value_of_Coupleable_in_a__0__is_false__The_value_found_was__1_, connectorHousingSpecification, m_reader.Value));
                break;
              case "Identification":
                // Keyed by the Specification's id, p_UniqId, with the Identification text as the
                // part number.
                m_cellDef.AddShellPartNumber(p_UniqId, m_reader.Value);
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, connectorHousingSpecification, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads the body of a SignalSpecification, passing each Signal child to ProcessSignal; this is
    /// where m_cellDef's signals are created.
    /// </summary>
    void ProcessSignalSpecification()
    {
      bool l_EndElementPunctuationMarkPending = false;
      int l_DepthAtStart = m_depth - 1; // -1 to include the depth of the Specification tag
      string l_SignalSpecification = m_reader.Name;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (l_EndElementPunctuationMarkPending)
            {
              WriteLineXml();
              l_EndElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  l_EndElementPunctuationMarkPending = true;
                }
                break;
              case "Signal":
                ProcessSignal();
                break;
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, l_SignalSpecification, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!l_EndElementPunctuationMarkPending)
              Indent(m_depth);
            else
              l_EndElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, l_SignalSpecification, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads the body of a ConnectionSpecification: ComponentNode children create cell instances
    /// and their port instances, Connection children link signals to port instances, and
    /// ConnectionGroup is copied whole.
    /// </summary>
    void ProcessConnectionSpecification()
    {
      bool l_EndElementPunctuationMarkPending = false;
      int l_DepthAtStart = m_depth - 1; // -1 to include the depth of the Specification tag
      string l_ConnectionSpecification = m_reader.Name;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (l_EndElementPunctuationMarkPending)
            {
              WriteLineXml();
              l_EndElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  l_EndElementPunctuationMarkPending = true;
                }
                break;
              case "ConnectionGroup":
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              case "ComponentNode":
                ProcessComponentNode();
                break;
              case "Connection":
                ProcessConnection();
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, l_ConnectionSpecification, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!l_EndElementPunctuationMarkPending)
              Indent(m_depth);
            else
              l_EndElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, l_ConnectionSpecification, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads the body of a PartUsageSpecification, passing each PartUsage child to
    /// ProcessPartUsage.
    /// </summary>
    void ProcessPartUsageSpecification()
    {
      bool l_EndElementPunctuationMarkPending = false;
      int l_DepthAtStart = m_depth - 1; // -1 to include the depth of the Specification tag
      string l_PartUsageSpecification = m_reader.Name;

      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (l_EndElementPunctuationMarkPending)
            {
              WriteLineXml();
              l_EndElementPunctuationMarkPending = false;
            }
            switch (m_reader.Name)
            {
              case "Identification":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                if (m_reader.IsEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  l_EndElementPunctuationMarkPending = true;
                }
                break;
              case "PartUsage":
                ProcessPartUsage();
                break;
              case "ConnectionGroup":
              case "CustomProperty":
              case "Description":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, l_PartUsageSpecification, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            m_depth--;
            if (!l_EndElementPunctuationMarkPending)
              Indent(m_depth);
            else
              l_EndElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
              return;
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, l_PartUsageSpecification, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Writes a Specification start tag and picks by its xsi:type: five types are parsed by their
    /// own methods, a long list of other VEC types is copied through unchanged, and any type not
    /// listed throws. The id is kept for ConnectorHousingSpecification, but unlike in
    /// ProcessAttributes it is not required.
    /// </summary>
    void ProcessSpecification()
    {
      string specificationType = null;
      bool isNotProcessed = false;
      string uniqId = null;
      string specificationName = m_reader.Name;

      Indent(m_depth);
      bool isEmptyElement = m_reader.IsEmptyElement;
      WriteXml("<" + m_reader.Name);
      if (m_reader.HasAttributes)
      {
        while (m_reader.MoveToNextAttribute())
        {
          switch (m_reader.Name)
          {
            case "id":
              // Kept only to be passed to ProcessConnectorHousingSpecification.
              uniqId = m_reader.Value;
              break;
            case "xsi:type":
              specificationType = m_reader.Value;
              switch (specificationType)
              {
                case "vec:EEComponentSpecification":
                case "vec:ConnectorHousingSpecification":
                case "vec:SignalSpecification":
                case "vec:ConnectionSpecification":
                case "vec:PartUsageSpecification":
                  isNotProcessed = false;
                  break;
                default:
                  isNotProcessed = true;
                  break;
              }
              break;
            default:
              throw new Exception(String.Format(Vec_0__contains_unrecognized_attribute___1_, specificationName, m_reader.Name));
          }
          WriteXml(" " + m_reader.Name + "=\"" + m_reader.Value + "\"");
        }
      }
      // A self-closing Specification returns before its type is checked, so any type passes and
      // m_depth stays as it was.
      if (isEmptyElement)
      {
        WriteLineXml(@"/>");
        return;
      }
      // For every type not parsed here, whether copied or rejected, the start tag gets no line
      // end, so a copied body follows on the same line after the indent; parsed types start their
      // children on a new line.
      if (isNotProcessed)
        WriteXml(">");
      else
        WriteLineXml(">");
      // Raised here for the Specification; each body method saves m_depth minus one, so the
      // Specification's end tag is what ends its loop.
      m_depth++;
      m_reader.MoveToElement();

      // Each parsing method is entered with m_depth already raised for this Specification and
      // returns after its end tag, having lowered m_depth again.
      switch (specificationType)
      {
        case "vec:EEComponentSpecification":
          ProcessEEComponentSpecification();
          return;
        case "vec:ConnectorHousingSpecification":
          ProcessConnectorHousingSpecification(uniqId);
          return;
        case "vec:SignalSpecification":
          ProcessSignalSpecification();
          return;
        case "vec:ConnectionSpecification":
          ProcessConnectionSpecification();
          return;
        case "vec:PartUsageSpecification":
          ProcessPartUsageSpecification();
          return;
          
        case "vec:AntennaSpecification":
        case "vec:BatterySpecification":
        case "vec:BoltMountedFixingSpecification":
        case "vec:BuildingBlockSpecification2D":
        case "vec:BuildingBlockSpecification3D":
        case "vec:CableDuctSpecification":
        case "vec:CavityPlugSpecification":
        case "vec:CavitySealSpecification":
        case "vec:CavitySpecification":
        case "vec:CompatibilitySpecification":
        case "vec:CompositionSpecification":
        case "vec:ConductorSpecification":
        case "vec:ContactSystemSpecification":
        case "vec:ContactingSpecification":
        case "vec:CoreSpecification":
        case "vec:CorrugatedPipeSpecification":
        case "vec:EdgeMountedFixingSpecification":
        case "vec:ExternalMappingSpecification":
        case "vec:FillerSpecification":
        case "vec:FittingSpecification":
        case "vec:FixingSpecification":
        case "vec:FuseSpecification":
        case "vec:GeneralTechnicalPartSpecification":
        case "vec:GrommetSpecification":
        case "vec:HarnessDrawingSpecification2D":
        case "vec:HarnessGeometrySpecification3D":
        case "vec:HoleMountedFixingSpecification":
        case "vec:InsulationSpecification":
        case "vec:MappingSpecification":
        case "vec:MatingSpecification":
        case "vec:ModuleFamilySpecification":
        case "vec:ModuleListSpecification":
        case "vec:MultiCavityPlugSpecification":
        case "vec:MultiCavitySealSpecification":
        case "vec:NetSpecification":
        case "vec:PartOrUsageRelatedSpecification":
        case "vec:PartStructureSpecification":
        case "vec:PlaceableElementSpecification":
        case "vec:PlacementSpecification":
        case "vec:PluggableTerminalSpecification":
        case "vec:RelaySpecification":
        case "vec:RingTerminalSpecification":
        case "vec:RoutingSpecification":
        case "vec:ShieldSpecification":
        case "vec:ShrinkableTubeSpecification":
        case "vec:SlotSpecification":
        case "vec:SpliceTerminalSpecification":
        case "vec:StripeSpecification":
        case "vec:TapeSpecification":
        case "vec:TerminalReceptionSpecification":
        case "vec:TerminalSpecification":
        case "vec:TopologyGroupSpecification":
        case "vec:TopologySpecification":
        case "vec:TubeSpecification":
        case "vec:UsageConstraintSpecification":
        case "vec:UsageNodeSpecification":
        case "vec:VariantCodeSpecification":
        case "vec:VariantConfigurationSpecification":
        case "vec:VariantGroupSpecification":
        case "vec:WireElementSpecification":
        case "vec:WireGroupSpecification":
        case "vec:WireGroupingSpecification":
        case "vec:WireProtectionSpecification":
        case "vec:WireReceptionSpecification":
        case "vec:WireSpecification":
          Indent(m_depth);
          // Copied as written, with its original whitespace; ReadInnerXml leaves the reader on the
          // Specification end tag, which no loop sees, so the end tag is written here and m_depth
          // lowered to balance the raise above.
          WriteXml(ReadInnerXml());
          WriteLineXml(@"</Specification>");
          m_depth--;
          break;
        default:
          // Types outside both lists, and a Specification with no xsi:type, stop the read.
          throw new Exception(String.Format(Vec__0__contains_unsupported_specification_type___1_, specificationName, specificationType));
      }
    }

    /// <summary>
    /// Reads a DocumentVersion into a new CellDefinition: the DocumentNumber, DocumentVersion and
    /// DocumentType texts give its number, version and cell type, each Specification child is read
    /// into it, and at the end tag the definition is added to the design. The other listed children
    /// are echoed or copied whole.
    /// </summary>
    void ProcessDocumentVersion()
    {
      string id = null;
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;
      // Cleared so that the first Specification inside this DocumentVersion creates a fresh
      // definition rather than adding to an earlier one.
      m_cellDef = null;

      string documentVersion = m_reader.Name;
      Indent(m_depth);
      bool isEmptyElement = m_reader.IsEmptyElement;
      WriteXml("<" + m_reader.Name);
      if (m_reader.HasAttributes)
      {
        while (m_reader.MoveToNextAttribute())
        {
          // Only id is accepted here; unlike Specification and Role, an xsi:type attribute throws.
          switch (m_reader.Name)
          {
            case "id":
              id = m_reader.Value;
              break;
            default:
              throw new Exception(String.Format(Vec_0__contains_unrecognized_attribute___1_, documentVersion, m_reader.Name));
          }
          WriteXml(" " + m_reader.Name + "=\"" + m_reader.Value + "\"");
        }
      }
      if (isEmptyElement)
        WriteLineXml(@"/>");
      else
      {
        WriteLineXml(">");
        m_depth++;
      }
      m_reader.MoveToElement();

      // The id is required, since it is passed to the CellDefinition; the check comes after the
      // start tag has been echoed.
      if (id == null)
        throw new Exception(String.Format(Vec_Required_id_attribute_is_missing_in__0__, documentVersion));
      // A self-closing DocumentVersion holds no Specification, so no definition is defined in it.
      if (isEmptyElement)
        throw new Exception(String.Format(Vec_ProcessDocumentVersion_CellDefinition_in__0__is_not_defined_, documentVersion));

      // These start null and take the child texts as they arrive; only values read before the
      // first Specification reach the CellDefinition.
      string documentNumber = null;
      string documentVersionNumber = null;
      string nodeName = null;
      // A document without a DocumentType child is read as a component definition.
      CellTypeEnum cellType = CellTypeEnum.COMPONENT;
      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "DocumentNumber":
              // The inner DocumentVersion child is a leaf holding the version number; only the
              // outer element, reached from ReadVec, comes through this method.
              case "DocumentVersion":
              case "DocumentType":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                // The outer element's flag is no longer needed past the checks above, so the
                // variable is reused for this child.
                isEmptyElement = m_reader.IsEmptyElement;
                if (isEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "Abbreviation":
              case "Description":
              case "ProcessingInstruction":
              case "Approval":
              case "ChangeDescription":
              case "Creation":
              case "ItemEquivalence":
              case "SheetOrChapter":
                Indent(m_depth);
                // These are copied whole and never parsed, so their content cannot affect the
                // definition.
                WriteLineXml(ReadOuterXml());
                break;
              case "CompanyName":
              case "Contract":
              case "CreatingSystem":
              case "DataFormat":
              case "FileName":
              case "Location":
              case "NumberOfSheets":
              case "ReferencedPart":
              case "RelatedDocument":
                Indent(m_depth);
                // These are echoed as leaves; their text is written out but not kept.
                WriteXml("<" + m_reader.Name);
                isEmptyElement = m_reader.IsEmptyElement;
                if (isEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "Specification":
                // Created once, at the first Specification, from the number, type, id and version
                // read so far; later Specifications add to the same definition, and
                // DocumentNumber, DocumentVersion or DocumentType text read after this point no
                // longer changes it.
                if (m_cellDef == null)
                  m_cellDef = new CellDefinition(m_design, documentNumber, cellType, id, documentVersionNumber);
                ProcessSpecification();
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, documentVersion, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "DocumentType":
                // "Component Definition" gives COMPONENT and "Function Architecture" gives
                // FUNCTION_ARCHITECTURE; any other DocumentType text throws.
                switch (m_reader.Value)
                {
                  case "Component Definition":
                    cellType = CellTypeEnum.COMPONENT;
                    break;
                  case "Function Architecture":
                    cellType = CellTypeEnum.FUNCTION_ARCHITECTURE;
                    break;
                  default:
                    throw new Exception(String.Format(Vec_ProcessDocumentVersion_Unknown__0__in__1__of__2_, nodeName, documentVersion, m_reader.Value));
                }
                break;
              case "DocumentNumber":
                documentNumber = m_reader.Value;
                break;
              case "DocumentVersion":
                documentVersionNumber = m_reader.Value;
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
            {
              // A DocumentVersion with no Specification child has no definition and throws here.
              if (m_cellDef == null)
                throw new Exception(String.Format(Vec_ProcessDocumentVersion_CellDefinition_in__0__is_not_defined_, documentVersion));
              // Added under the definition's Name, then cleared so that nothing after this element
              // reaches it through m_cellDef.
              m_design.Design.Add(m_cellDef.Name, m_cellDef);
              m_cellDef = null;
              return;
            }
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, documentVersion, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads a PartVersion into a Part added to m_design.Parts under the element's id, taking
    /// company name, part number, version and primary part type from the child texts; the other
    /// listed children are echoed or copied whole.
    /// </summary>
    void ProcessPartVersion()
    {
      string uniqId = null;
      int l_DepthAtStart = m_depth;
      bool endElementPunctuationMarkPending = false;

      string partVersion = m_reader.Name;
      Indent(m_depth);
      bool isEmptyElement = m_reader.IsEmptyElement;
      WriteXml("<" + m_reader.Name);
      if (m_reader.HasAttributes)
      {
        while (m_reader.MoveToNextAttribute())
        {
          switch (m_reader.Name)
          {
            case "id":
              uniqId = m_reader.Value;
              break;
            default:
              // Only id is accepted; any other attribute throws.
              throw new Exception(String.Format(Vec_0__contains_unrecognized_attribute___1_, partVersion, m_reader.Name));
          }
          WriteXml(" " + m_reader.Name + "=\"" + m_reader.Value + "\"");
        }
      }
      if (isEmptyElement)
        WriteLineXml(@"/>");
      else
      {
        WriteLineXml(">");
        m_depth++;
      }
      m_reader.MoveToElement();

      // Required, since it is the key under which the part is stored.
      if (uniqId == null)
        throw new Exception(String.Format(Vec_Required_id_attribute_is_missing_in__0__, partVersion));

      string companyName = null;
      string nodeName = null;
      string partVersionNumber = null;
      string partNumber = null;
      string primaryPartType = null;
      // A self-closing PartVersion is a part whose fields are all null.
      if (isEmptyElement)
      {
        m_design.Parts.Add(uniqId, new Part(companyName, partNumber, partVersionNumber, primaryPartType));
        return;
      }
      while (m_reader.Read())
      {
        switch (m_reader.NodeType)
        {
          case XmlNodeType.Element:
            if (endElementPunctuationMarkPending)
            {
              WriteLineXml();
              endElementPunctuationMarkPending = false;
            }
            nodeName = m_reader.Name;
            switch (m_reader.Name)
            {
              case "CompanyName":
              // The inner PartVersion child is a leaf holding the version text, distinct from the
              // outer element that ReadVec hands to this method.
              case "PartVersion":
              case "PartNumber":
              case "PrimaryPartType":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                isEmptyElement = m_reader.IsEmptyElement;
                if (isEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "CustomProperty":
              case "Abbreviation":
              case "Description":
              case "ProcessingInstruction":
              case "AliasId":
              case "Approval":
              case "ChangeDescription":
              case "Creation":
                Indent(m_depth);
                WriteLineXml(ReadOuterXml());
                break;
              case "IsPreferredPart":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                isEmptyElement = m_reader.IsEmptyElement;
                if (isEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              case "Contract":
              case "PreferredUseCase":
              case "Project":
                Indent(m_depth);
                WriteXml("<" + m_reader.Name);
                isEmptyElement = m_reader.IsEmptyElement;
                if (isEmptyElement)
                  WriteLineXml(@"/>");
                else
                {
                  WriteXml(">");
                  m_depth++;
                  endElementPunctuationMarkPending = true;
                }
                break;
              default:
                throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, partVersion, m_reader.Name));
            }
            break;
          case XmlNodeType.Text:
            switch (nodeName)
            {
              case "CompanyName":
                companyName = m_reader.Value;
                break;
              case "PartNumber":
                partNumber = m_reader.Value;
                break;
              case "PartVersion":
                partVersionNumber = m_reader.Value;
                break;
              case "PrimaryPartType":
                primaryPartType = m_reader.Value;
                break;
            }
            WriteXml(m_reader.Value ?? "");
            break;
          case XmlNodeType.EndElement:
            nodeName = null;
            m_depth--;
            if (!endElementPunctuationMarkPending)
              Indent(m_depth);
            else
              endElementPunctuationMarkPending = false;
            WriteLineXml("</" + m_reader.Name + ">");
            if (m_depth == l_DepthAtStart)
            {
              // The part is built only at the end tag, from whichever child texts were found; a
              // missing child leaves its field null.
              Part part = new Part(companyName, partNumber, partVersionNumber, primaryPartType);
              m_design.Parts.Add(uniqId, part);
              return;
            }
            break;
          case XmlNodeType.Comment:
            Indent(m_depth);
            WriteLineXml("<!--" + m_reader.Value + "-->");
            break;
          case XmlNodeType.Whitespace:
            break;
          default:
            throw new Exception(String.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, partVersion, m_reader.NodeType));
        }
      }
    }

    /// <summary>
    /// Reads one VEC document from p_VecStream into p_Design, validating it against the schema as
    /// it goes and echoing it to the writer given at construction. Any validation problem, unknown
    /// element, attribute or node type, or broken model rule throws, and p_Design keeps whatever
    /// was added before that point.
    /// </summary>
    [UsedImplicitly]
    public void ReadVec(StreamReader p_VecStream, CellDesign p_Design)
    {
      m_design = p_Design;
      // As in the Process methods: the VecContent start tag is written without
      // a newline, and a newline is added when the first child element starts.
      bool endElementPunctuationMarkPending = false;
      // The settings are built on the first call only and reused by later calls.
      if (m_schemaSettings == null)
        InitVecSchema();
      // Reset so that a call made after a failed read starts again at the left margin.
      m_depth = 0;
      // The reader validates against m_schemaSettings and is disposed when the block ends,
      // including when a throw leaves it.
      using (m_reader = XmlReader.Create(p_VecStream, m_schemaSettings))
      {
        while (m_reader.Read())
        { 
          switch (m_reader.NodeType)
          {
            case XmlNodeType.Element:
              if (endElementPunctuationMarkPending)
              {
                WriteLineXml();
                endElementPunctuationMarkPending = false;
              }

              var nodeName = m_reader.Name;
              switch (m_reader.Name)
              {
                case "vec:VecContent":
                  // The root's attributes, such as its namespace declarations, are echoed without
                  // any check.
                  bool isEmptyElement = m_reader.IsEmptyElement;
                  WriteXml("<" + m_reader.Name);
                  if (m_reader.HasAttributes)
                  {
                    while (m_reader.MoveToNextAttribute())
                      WriteXml(" " + m_reader.Name + "=\"" + m_reader.Value + "\"");
                  }
                  if (isEmptyElement)
                  {
                    WriteLineXml(@"/>");
                    // An empty root ends the read at once, with no changes to the model.
                    return;
                  }
                  WriteXml(">");
                  // Set to 1 rather than raised, so the root's children start exactly one level
                  // in.
                  m_depth = 1;
                  endElementPunctuationMarkPending = true;
                  m_reader.MoveToElement();
                  break;
                case "CustomProperty":
                case "VecVersion":
                case "GeneratingSystemName":
                case "DateOfCreation":
                case "GeneratingSystemVersion":
                case "CompliantConformanceClass":
                case "Contract":
                case "CopyrightInformation":
                case "ItemHistoryEntry":
                case "Project":
                case "Unit":
                  Indent(m_depth);
                  // Top-level metadata is copied whole and not parsed, each element on its own
                  // indented line.
                  WriteLineXml(ReadOuterXml());
                  break;
                case "DocumentVersion":
                  // Each DocumentVersion becomes one CellDefinition in the design.
                  ProcessDocumentVersion();
                  break;
                case "PartVersion":
                  ProcessPartVersion();
                  break;
                default:
                  throw new Exception(String.Format(Vec__0__contains_unrecognized_element___1_, nodeName, m_reader.Name));
              }
              break;
            case XmlNodeType.Text:
              WriteXml(m_reader.Value ?? "");
              break;
            case XmlNodeType.EndElement:
              // Every child element is consumed by a handler or copied whole, so the end tag
              // reaching here is the root's own, which brings m_depth back to 0.
              m_depth--;
              Indent(m_depth);
              WriteLineXml("</" + m_reader.Name + ">");
              break;
            case XmlNodeType.Comment:
              // Comments outside and inside the root are echoed at the current depth.
              Indent(m_depth);
              WriteLineXml("<!--" + m_reader.Value + "-->");
              break;
            case XmlNodeType.XmlDeclaration:
              Indent(m_depth);
              // The declaration is written back with its original content, such as its version and
              // encoding.
              WriteLineXml("<?xml " + m_reader.Value + "?>");
              break;
            case XmlNodeType.Whitespace:
              break;
            default:
              // The message names the file when the StreamReader wraps a FileStream.
              throw new Exception(string.Format(Vec_Found_unexpected_XML_node_type_in__0__of__1_, (p_VecStream.BaseStream as FileStream)?.Name, m_reader.NodeType));
          }
        }
      }
    }
  }
}
