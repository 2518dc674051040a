/*
 * Holds a material name and a list of faces, and writes them to an XML writer as a submesh element
 * with a nested faces element. Each face serialises itself.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Ceville.Tools.MeshParser
{
    public class XmlSubmesh
    {
        public string MaterialName;
        public List<XmlFace> Faces;
        
        public XmlSubmesh()
        {
            Faces = new List<XmlFace>();
        }

        public void OutputToXMLStream(XmlTextWriter pXmlOutput)
        {
            // The writer is given explicit newlines and tabs, so the nesting depth of the output
            // is set by these strings.
            pXmlOutput.WriteWhitespace("\n\t\t");
            pXmlOutput.WriteStartElement("submesh");
            pXmlOutput.WriteStartAttribute("material");
            pXmlOutput.WriteString(MaterialName);
            pXmlOutput.WriteEndAttribute();
            // The attributes are fixed: shared vertices, 32-bit indexes and a triangle list,
            // whatever the faces contain.
            pXmlOutput.WriteStartAttribute("usesharedvertices");
            pXmlOutput.WriteString("true");
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("use32bitindexes");
            pXmlOutput.WriteString("true");
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("operationtype");
            pXmlOutput.WriteString("triangle_list");
            pXmlOutput.WriteEndAttribute();

            pXmlOutput.WriteWhitespace("\n\t\t\t");
            pXmlOutput.WriteStartElement("faces");
            pXmlOutput.WriteStartAttribute("count");
            // The count attribute is taken from Faces.Count just before the faces are written, so
            // it matches the number of face elements.
            pXmlOutput.WriteString(Convert.ToString(Faces.Count));
            pXmlOutput.WriteEndAttribute();
            for (int i = 0; i < Faces.Count; i++)
                Faces[i].OutputToXMLStream(pXmlOutput);
            // Whitespace comes before each closing tag, so the end tags line up with their opening
            // tags.
            pXmlOutput.WriteWhitespace("\n\t\t\t");
            pXmlOutput.WriteEndElement();
            pXmlOutput.WriteWhitespace("\n\t\t");
            pXmlOutput.WriteEndElement();
        }
    }
}
