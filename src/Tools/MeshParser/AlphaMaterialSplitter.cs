/*
 * Splits an XML mesh into one opaque mesh and one mesh per listed transparent material, and writes
 * each to the input file's directory. The constructor does all the work: it loads the input into
 * the opaque mesh and into each transparent mesh, empties the transparent meshes of submeshes,
 * moves every submesh whose material name matches a listed name into the mesh at the same index,
 * and writes the files. File names and material names are paired by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Ceville.Tools.MeshParser
{
    public class AlphaMaterialSplitter
    {
        private XmlSharedMesh mOpaqueMesh;
        private List<XmlSharedMesh> mTransparentMeshs;
        private string[] mTransparentMaterialNames;

        /// <summary>
        /// pTransparentFileNames needs at least as many entries as pTransparentMaterialNames;
        /// output names are taken relative to the input directory.
        /// </summary>
        public AlphaMaterialSplitter(string pInputXMLMeshFileName, string pOpaqueFileName, string[] pTransparentFileNames, string[] pTransparentMaterialNames)
        {
            mOpaqueMesh = new XmlSharedMesh();
            mOpaqueMesh.InitialiseFromFile(pInputXMLMeshFileName);

            mTransparentMaterialNames = pTransparentMaterialNames;
            mTransparentMeshs = new List<XmlSharedMesh>(mTransparentMaterialNames.Length);
            for (int loop = 0; loop < mTransparentMaterialNames.Length; ++loop)
            {
                // Each output mesh keeps the input's shared vertices, which its faces index, and
                // starts without submeshes.
                mTransparentMeshs.Add(new XmlSharedMesh());
                mTransparentMeshs[loop].InitialiseFromFile(pInputXMLMeshFileName);
                while (mTransparentMeshs[loop].NumberSubmeshes > 0)
                    mTransparentMeshs[loop].RemoveSubmeshAt(0);
            }

            _transparencySplit();

            _outputToXML(pInputXMLMeshFileName, pOpaqueFileName, pTransparentFileNames);
        }

        private void _transparencySplit()
        {
            int submeshIterator = 0;
            // The index moves on only when a submesh stays, because RemoveSubmeshAt shifts the
            // next one into the same index. With [A (transparent), B], A is moved at index 0, B
            // slides to 0 and is checked next.
            while (submeshIterator < mOpaqueMesh.NumberSubmeshes)
            {
                XmlSubmesh submesh = mOpaqueMesh[submeshIterator];

                bool found = false;
                int foundIterator = -1;
                // Search if materials match any
                for (int loop = 0; loop < mTransparentMaterialNames.Length; ++loop)
                {
                    // The comparison is ordinal and case-sensitive, and the first matching name
                    // wins, so a duplicate name leaves its later mesh empty.
                    if (submesh.MaterialName.Equals(mTransparentMaterialNames[loop]))
                    {
                        found = true;
                        foundIterator = loop;
                        break;
                    }
                }
                // Took fized material that matched and add to transparent submesh
                if (found)
                {
                    // The submesh is added to the transparent mesh before it is removed from the
                    // opaque one.
                    mTransparentMeshs[foundIterator].AddSubmesh(submesh);
                    mOpaqueMesh.RemoveSubmeshAt(submeshIterator);
                }
                else
                {
                    ++submeshIterator;
                }
            }

        }


        private void _outputToXML(string pInputXMLMeshFileName, string pOpaqueFileName, string[] pTransparentFileNames)
        {
            // output from the same path as the input xml file
            string directory = Path.GetDirectoryName(pInputXMLMeshFileName);

            // Path.Combine ignores the directory when the given file name is rooted.
            string outputFileNameWithPath = Path.Combine(directory, pOpaqueFileName);
            mOpaqueMesh.OutputToFile(outputFileNameWithPath);

            for (int loop = 0; loop < mTransparentMaterialNames.Length; ++loop)
            {
                // The file name at each index goes with the material name at that same index.
                outputFileNameWithPath = Path.Combine(directory, pTransparentFileNames[loop]);
                mTransparentMeshs[loop].OutputToFile(outputFileNameWithPath);
            }

        }
    }

}
