/*
 * Loads the vertices and submeshes of an Ogre XML mesh into memory and writes them back as a mesh
 * whose vertices all sit in one shared geometry block. InitialiseFromFile must run first, since it
 * creates the lists every other member reads. The nth position, normal and texture coordinate
 * elements in the file are all stored on the nth XmlVertex, while each face is attached to the
 * most recently opened submesh. Callers can inspect, remove or add submeshes and read vertices
 * before OutputToFile serialises everything, handing each vertex and submesh to its own
 * OutputToXMLStream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mogre;
using System.Xml;
using System.Globalization;

namespace Ceville.Tools.MeshParser
{
    public class XmlSharedMesh
    {
        /// <summary>
        /// Both lists stay null until InitialiseFromFile runs, so the indexer and the other
        /// accessors throw NullReferenceException before that.
        /// </summary>
        List<XmlSubmesh> mAllSubmeshes;
        List<XmlVertex> mVertices;
        /// <summary>
        /// Running totals of position, normal and texcoord elements read so far; each total minus 1
        /// is the index of the vertex that receives that kind's latest element.
        /// </summary>
        int mPositionCount;
        int mNormalCount;
        int mTextureCoordinateCount;

        // Export to and initialisations from the Ogre Xml Mesh Export format
        //
        // ------------  Initialisations  ------------------
		//
		// Sample:
		//<vertexbuffer positions="true">
		//  <vertex>
		//      <position x="100" y="0" z="0" />
		//      <normal x="0.408248" y="-0.816497" z="-0.408248" />
		//      <texcoord u="1" v="0" />
		//  </vertex>
		//  <vertex>
		//      <position x="0" y="0" z="0" />
		//      <normal x="0.408248" y="-0.816497" z="-0.408248" />
		//      <texcoord u="1" v="1" />
		//  </vertex>
		//  ... [<vertex></vertex>]+
		//
		// OGRE_XML_VERTEXBUFFER: positions (true/false), normals (true/false), colours (true/false), 
		//						  tangents (true/false), binormals (true/false)
		// OGRE_XML_VERTEX:
		// OGRE_XML_POSITION: x,y,z
		// OGRE_XML_NORMAL: x,y,z
		// OGRE_XML_TEXCOORD: u,v
		// ... [OGRE_XML_VERTEX]+
        //
        // -------------------------------------------------

        public XmlSharedMesh() { }

        public void InitialiseFromFile( string pInputXMLMeshFileName ) {
            // Fresh lists on every call, so loading a second file replaces the earlier data
            // instead of merging.
            mVertices = new List< XmlVertex >();
            mAllSubmeshes = new List< XmlSubmesh >();

            System.IO.StreamReader lStreamReader = new System.IO.StreamReader( pInputXMLMeshFileName );
            XmlTextReader lReader = new XmlTextReader( lStreamReader );
            // With no resolver, external DTDs and entities are not fetched;
            // WhitespaceHandling.None keeps whitespace nodes out of the read loop.
            lReader.XmlResolver = null;
            lReader.WhitespaceHandling = WhitespaceHandling.None;

            mPositionCount = 0;
            mNormalCount = 0;
            mTextureCoordinateCount = 0;

            while ( lReader.Read() ) {

                // Elements are matched by name wherever they appear, not by their enclosing vertex
                // element; e.g. if vertex 0 has no normal, the normal written inside vertex 1
                // lands on vertex 0 and every later normal shifts one vertex earlier.
                if ( ( lReader.NodeType == XmlNodeType.Element ) && ( lReader.LocalName == "position" ) ) {
                    mPositionCount++;
                    // Whichever kind first reaches a new count creates the vertex, tagged with its
                    // zero-based index; the other kinds later fill the same object.
                    if ( mVertices.Count < mPositionCount ) {
                        mVertices.Add( new XmlVertex( mPositionCount - 1 ) );
                    }

                    // A missing attribute reads as 0, since Convert.ToSingle returns 0 for a null
                    // string; the invariant culture makes '.' the decimal separator on any system
                    // locale.
                    mVertices[ mPositionCount - 1 ].Position = new Vector3( Convert.ToSingle( lReader.GetAttribute( "x" ), CultureInfo.InvariantCulture ), Convert.ToSingle( lReader.GetAttribute( "y" ), CultureInfo.InvariantCulture ), Convert.ToSingle( lReader.GetAttribute( "z" ), CultureInfo.InvariantCulture ) );
                }
                else if ( ( lReader.NodeType == XmlNodeType.Element ) && ( lReader.LocalName == "normal" ) ) { // normal
                    mNormalCount++; 
                    if ( mVertices.Count < mNormalCount ) {
                        mVertices.Add( new XmlVertex( mNormalCount - 1 ) );
                    }

                    mVertices[ mNormalCount - 1 ].Normal = new Vector3( Convert.ToSingle( lReader.GetAttribute( "x" ), CultureInfo.InvariantCulture ), Convert.ToSingle( lReader.GetAttribute( "y" ), CultureInfo.InvariantCulture ), Convert.ToSingle( lReader.GetAttribute( "z" ), CultureInfo.InvariantCulture ) );
                }
                else if ( ( lReader.NodeType == XmlNodeType.Element ) && ( lReader.LocalName == "texcoord" ) && ( lReader.AttributeCount == 2 ) ) {
                    // Only texcoord elements with exactly two attributes are taken, matching the
                    // single u and v pair read here.
                    mTextureCoordinateCount++;
                    if ( mVertices.Count < mTextureCoordinateCount ) {
                        mVertices.Add( new XmlVertex( mTextureCoordinateCount - 1 ) );
                    }

                    mVertices[ mTextureCoordinateCount - 1 ].TextureCoordinates = new Vector2( Convert.ToSingle( lReader.GetAttribute( "u" ), CultureInfo.InvariantCulture ), Convert.ToSingle( lReader.GetAttribute( "v" ), CultureInfo.InvariantCulture ) );
                }
                else if ( ( lReader.NodeType == XmlNodeType.Element ) && ( lReader.LocalName == "submesh" ) ) {
                    // The material name is stored as given, or null when the attribute is absent.
                    mAllSubmeshes.Add( new XmlSubmesh() );
                    mAllSubmeshes[ mAllSubmeshes.Count - 1 ].MaterialName = lReader.GetAttribute( "material" );
                }
                else if ( ( lReader.NodeType == XmlNodeType.Element ) && ( lReader.LocalName == "face" ) ) {
                    XmlFace lFace = new XmlFace();
                    lFace.VertexIndices[ 0 ] = Convert.ToInt32( lReader.GetAttribute( "v1" ) );
                    lFace.VertexIndices[ 1 ] = Convert.ToInt32( lReader.GetAttribute( "v2" ) );
                    lFace.VertexIndices[ 2 ] = Convert.ToInt32( lReader.GetAttribute( "v3" ) );
                    // Faces join the last submesh opened so far; a face read before any submesh
                    // would index -1 and throw ArgumentOutOfRangeException.
                    mAllSubmeshes[ mAllSubmeshes.Count - 1 ].Faces.Add( lFace );
                }
            }
            lReader.Close();
            return;
        }

        public void OutputToFile( string pOutputXMLMeshFileName ) {
            // Without a file name nothing is written; the problem is only reported to the Ogre
            // log.
            if ( pOutputXMLMeshFileName == null ) {
                LogManager.Singleton.LogMessage( "XmlMesh::Output() no output file yet defined!" );
                return;
            }

            // The writer does not indent, so the explicit WriteWhitespace calls supply the
            // newlines and tabs.
            XmlTextWriter lWriter = new XmlTextWriter( pOutputXMLMeshFileName, Encoding.ASCII );

            lWriter.WriteStartElement( "mesh" );
            lWriter.WriteWhitespace( "\n\t" );

            lWriter.WriteStartElement( "sharedgeometry" );
            lWriter.WriteStartAttribute( "vertexcount" );
            // vertexcount is the list size, which is the largest of the three element counts read.
            lWriter.WriteString( Convert.ToString( mVertices.Count ) );
            lWriter.WriteEndAttribute();

            lWriter.WriteWhitespace( "\n\t\t" );
            lWriter.WriteStartElement( "vertexbuffer" );
            // The buffer always declares positions, normals and one two-dimensional texture
            // coordinate set, whichever of them the input held.
            lWriter.WriteStartAttribute( "positions" );
            lWriter.WriteString( "true" );
            lWriter.WriteEndAttribute();
            lWriter.WriteStartAttribute( "normals" );
            lWriter.WriteString( "true" );
            lWriter.WriteEndAttribute();
            lWriter.WriteStartAttribute( "texture_coord_dimensions_0" );
            lWriter.WriteString( "2" );
            lWriter.WriteEndAttribute();
            lWriter.WriteStartAttribute( "texture_coords" );
            lWriter.WriteString( "1" );
            lWriter.WriteEndAttribute();
            for ( int i = 0; i < mVertices.Count; i++ ) {
                mVertices[ i ].OutputToXMLStream( lWriter );
            }
            lWriter.WriteWhitespace( "\n\t\t" );
            // Each WriteEndElement closes the innermost open element, so these two end
            // vertexbuffer and then sharedgeometry; their order must mirror the starts.
            lWriter.WriteEndElement();
            lWriter.WriteWhitespace( "\n\t" );
            lWriter.WriteEndElement();

            lWriter.WriteWhitespace( "\n\t" );
            lWriter.WriteStartElement( "submeshes" );

            for ( int i = 0; i < mAllSubmeshes.Count; i++ ) {
                mAllSubmeshes[ i ].OutputToXMLStream( lWriter );
            }

            lWriter.WriteWhitespace( "\n\t" );
            lWriter.WriteEndElement();

            lWriter.WriteWhitespace( "\n" );
            // Closes mesh; Close then flushes and releases the file.
            lWriter.WriteEndElement();
            lWriter.Close();
            return;
        }

        /// <summary>
        /// Zero-based; an index outside 0 to NumberSubmeshes-1 throws from the list.
        /// </summary>
        public XmlSubmesh this[ int index ] {
            get {
                return ( mAllSubmeshes[ index ] );
            }
        }

        public int NumberSubmeshes {
            get {
                return ( mAllSubmeshes.Count );
            }
        }

        public void RemoveSubmeshAt( int index ) {
            // Later submeshes shift down by one, so indices taken before the removal may no longer
            // point to the same submesh.
            mAllSubmeshes.RemoveAt( index );
        }
        public void AddSubmesh( XmlSubmesh pSubMesh ) {
            // Added submeshes are written after those already present, in list order.
            mAllSubmeshes.Add( pSubMesh );
        }

        public int NumberVertices() {
            return ( mVertices.Count );
        }

        public XmlVertex GetVertex( int index ) {
            // Index matches the order of position elements in the source file.
            return ( mVertices[ index ] );
        }
    }
}
