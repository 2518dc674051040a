using System;
using System.Xml;

namespace Ceville.Tools.MeshParser
{
    /// <summary>
    /// Contents a face as it is read from a xml file
    /// </summary>
    public class XmlFace
    {
        /// <summary>
        /// Contains the indices of the three vertices of this face
        /// </summary>
        public int[] VertexIndices;

        /// <summary>
        /// Indices default to 0 until assigned; VertexIndices must hold at least three entries.
        /// </summary>
        public XmlFace()
        {
            VertexIndices = new int[3];
        }

        /// <summary>
        /// Write the data of this face object to an xml file
        /// </summary>
        public void OutputToXMLStream(XmlTextWriter pXmlOutput)
        {
            // The whitespace is written by hand to indent the face element four tabs deep in the
            // output.
            pXmlOutput.WriteWhitespace("\n\t\t\t\t");
            pXmlOutput.WriteStartElement("face");
            {
                pXmlOutput.WriteStartAttribute("v1");
                pXmlOutput.WriteString(Convert.ToString(VertexIndices[0]));
                pXmlOutput.WriteEndAttribute();

                pXmlOutput.WriteStartAttribute("v2");
                pXmlOutput.WriteString(Convert.ToString(VertexIndices[1]));
                pXmlOutput.WriteEndAttribute();

                pXmlOutput.WriteStartAttribute("v3");
                pXmlOutput.WriteString(Convert.ToString(VertexIndices[2]));
                pXmlOutput.WriteEndAttribute();
            }
            pXmlOutput.WriteEndElement();
        }
    }
}
