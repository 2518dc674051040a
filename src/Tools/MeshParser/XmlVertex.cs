/*
 * Holds one mesh vertex read from XML, with its position, normal, texture coordinates and the
 * faces that use it, and writes it back out as a vertex element. Equality compares position,
 * normal and texture coordinates exactly, while the hash uses position alone. As a result, equal
 * vertices always share a hash, and vertices at one position but with different normals or
 * coordinates land in the same hash bucket and are told apart by Equals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Mogre;

namespace Ceville.Tools.MeshParser
{
    public class XmlVertex
    {
        public int Index;
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinates;
        /// <summary>
        /// Starts empty and collects the faces that reference this vertex.
        /// </summary>
        public List<XmlFace> AdjoiningFaces;
        public int VertexIndexOfFirstVertexWithSamePosition; // Needed to detect whether this vertex is located at the same position as an ealier vertex

        public XmlVertex(int pIndex)
        {
            this.Index = pIndex;
            // Starting at its own index, a vertex with no earlier twin points to itself.
            this.VertexIndexOfFirstVertexWithSamePosition = pIndex;

            this.AdjoiningFaces = new List<XmlFace>();
        }

        /// <summary>
        /// Writes a vertex element with position and normal as x, y, z attributes and texcoord as
        /// u, v; the whitespace calls indent the vertex by three tabs and its children by four.
        /// </summary>
        public void OutputToXMLStream(XmlTextWriter pXmlOutput)
        {
            //---------------------------
            pXmlOutput.WriteWhitespace("\n\t\t\t");
            pXmlOutput.WriteStartElement("vertex");
            //---------------------------
            //Position
            pXmlOutput.WriteWhitespace("\n\t\t\t\t");
            pXmlOutput.WriteStartElement("position");
            pXmlOutput.WriteStartAttribute("x");
            // Invariant culture keeps a dot as the decimal separator, so 0.5 is written as "0.5"
            // even under locales that use a comma.
            pXmlOutput.WriteString(Convert.ToString(Position.x, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("y");
            pXmlOutput.WriteString(Convert.ToString(Position.y, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("z");
            pXmlOutput.WriteString(Convert.ToString(Position.z, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteEndElement();
            //---------------------------
            //Normal
            pXmlOutput.WriteWhitespace("\n\t\t\t\t");
            pXmlOutput.WriteStartElement("normal");
            pXmlOutput.WriteStartAttribute("x");
            pXmlOutput.WriteString(Convert.ToString(Normal.x, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("y");
            pXmlOutput.WriteString(Convert.ToString(Normal.y, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("z");
            pXmlOutput.WriteString(Convert.ToString(Normal.z, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteEndElement();
            //---------------------------
            //Texture Coordinates
            pXmlOutput.WriteWhitespace("\n\t\t\t\t");
            pXmlOutput.WriteStartElement("texcoord");
            pXmlOutput.WriteStartAttribute("u");
            pXmlOutput.WriteString(Convert.ToString(TextureCoordinates.x, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteStartAttribute("v");
            pXmlOutput.WriteString(Convert.ToString(TextureCoordinates.y, CultureInfo.InvariantCulture));
            pXmlOutput.WriteEndAttribute();
            pXmlOutput.WriteEndElement();
            //---------------------------
            pXmlOutput.WriteWhitespace("\n\t\t\t");
            pXmlOutput.WriteEndElement();
        }

        public override int GetHashCode()
        {
            // Weighted sum of the position, cast to int so the fraction is dropped: position (1,
            // 2, 3) gives 7 + 34 + 87 = 128, and (0.01, 0.01, 0.01) gives 0.
            return (int)(Position.x * 7 + Position.y * 17 + Position.z * 29);
        }

        public override bool Equals(object obj)
        {
            // An argument that is not an XmlVertex makes the cast throw, and a null argument
            // throws when its fields are read; Index and AdjoiningFaces are not compared.
            XmlVertex l_Other = (XmlVertex)obj;
            // Exact float comparison: values that differ by any rounding are unequal, and a NaN
            // component never equals anything, not even itself.
            if (Position.x != l_Other.Position.x)
            {
                return false;
            }
            if (Position.y != l_Other.Position.y)
            {
                return false;
            }
            if (Position.z != l_Other.Position.z)
            {
                return false;
            }
            if (Normal.x != l_Other.Normal.x)
            {
                return false;
            }
            if (Normal.y != l_Other.Normal.y)
            {
                return false;
            }
            if (Normal.z != l_Other.Normal.z)
            {
                return false;
            }
            if (TextureCoordinates.x != l_Other.TextureCoordinates.x)
            {
                return false;
            }
            if (TextureCoordinates.y != l_Other.TextureCoordinates.y)
            {
                return false;
            }

            return true;
        }
    }
}
