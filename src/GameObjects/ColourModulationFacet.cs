/*
 * Tints or fades an entity's materials by writing a four-component colour into fixed-pipeline
 * texture units or a fragment-program constant. The main constructor walks the sub-entities whose
 * material matches one of up to two given names, or all of them when both are null. For each pass
 * it collects either the texture unit named "alphablend" or the fragment parameters that declare
 * "uGeneralModulationColour". Callers edit a working colour with SetColour or
 * ResetColourModulation, then SetColourModulation pushes it to the collected targets and switches
 * shadow casting by its alpha. MakeTransparent and Dispose switch the collected passes into and
 * out of alpha blending, and serialization rebuilds everything through the constructor.
 */
using System;
using System.Runtime.Serialization;
using Mogre;
using System.Collections.Generic;

namespace Ceville.GameObjects
{
    [Serializable]
    public class ColourModulationFacet : BaseFacet, ISerializable
    {
        private Location mLocation;
        private MeshFacet meshFac;
        private Entity mEntity;
        private List<GpuProgramParametersSharedPtr> mParameters;
        private List<TextureUnitState> mFixedPipelineTextureUnits;
        private List<Pass> mPasses;
        /// <summary>
        /// Stays null until SetColourModulation runs; the deserializing constructor uses this to
        /// decide whether to reapply the colour.
        /// </summary>
        private Vector4? mSetColourModulation = null;
        /// <summary>
        /// Working colour, indexed 0 to 3 with index 3 used as alpha; edits here are invisible
        /// until SetColourModulation copies them out.
        /// </summary>
        private Vector4 mCurrentColourModulation;
        /// <summary>
        /// Overwritten by every pass the constructor visits, so the last pass decides whether
        /// SetColourModulation writes to the texture units or to the fragment parameters, never
        /// both.
        /// </summary>
        private bool mFixedPipeline = true;
        /// <summary>
        /// When true, an alpha below 1 leaves shadow casting on.
        /// </summary>
        private bool mForceShadows2Stay;

        private String materialName01;
        private String materialName02;

        private bool isMadeTransparent;

        /// <summary>
        /// Uses the MeshFacet of the object named id for the entity and affects every material on
        /// it.
        /// </summary>
        public ColourModulationFacet(String id)
            : this(id, Location.ActiveLocation, GameObject.Get(id).GetFacet<MeshFacet>().EntityInt, null, null, false)
        {
        }

        public ColourModulationFacet(String id, bool pForceShadow2Stay)
            : this(id, Location.ActiveLocation, GameObject.Get(id).GetFacet<MeshFacet>().EntityInt, null, null, pForceShadow2Stay)
        {
        }

        /// <summary>
        /// Takes the entity from the MeshFacet of the object named meshFacetId, while the facet
        /// itself is registered under id.
        /// </summary>
        public ColourModulationFacet(String id, String meshFacetId)
            : this(id, Location.ActiveLocation, GameObject.Get(meshFacetId).GetFacet<MeshFacet>().EntityInt, null, null, false)
        {
        }

        public ColourModulationFacet(String id, String meshFacetId, String materialName)
            : this(id, Location.ActiveLocation, GameObject.Get(meshFacetId).GetFacet<MeshFacet>().EntityInt, materialName, null, false)
        {
        }

        public ColourModulationFacet(String id, String meshFacetId, String materialName01, String materialName02)
            : this(id, Location.ActiveLocation, GameObject.Get(meshFacetId).GetFacet<MeshFacet>().EntityInt, materialName01, materialName02, false)
        {
        }

        public ColourModulationFacet(String id, String meshFacetId, String materialName01, String materialName02, bool pForceShadow2Stay)
            : this(id, Location.ActiveLocation, GameObject.Get(meshFacetId).GetFacet<MeshFacet>().EntityInt, materialName01, materialName02, pForceShadow2Stay)
        {
        }

        /// <summary>
        /// Called by the deserializing constructor with the location that is being loaded.
        /// </summary>
        public ColourModulationFacet(String id, Location location, String meshFacetId, String materialName01, String materialName02, bool pForceShadows2Stay)
            : this(id, location, GameObject.Get(meshFacetId).GetFacet<MeshFacet>().EntityInt, materialName01, materialName02, pForceShadows2Stay)
        {
        }

        public ColourModulationFacet(String id, Entity entity)
            : this(id, Location.ActiveLocation, entity, null, null, false)
        {
        }

        public ColourModulationFacet(String id, Entity entity, String materialName)
            : this(id, Location.ActiveLocation, entity, materialName, null, false)
        {
        }

        public ColourModulationFacet(String id, Entity entity, String materialName01, String materialName02)
            : this(id, Location.ActiveLocation, entity, materialName01, materialName02, false)
        {
        }

        public ColourModulationFacet(String id, Entity entity, String materialName01, String materialName02, bool pForceShadow2Stay)
            : this(id, Location.ActiveLocation, entity, materialName01, materialName02, pForceShadow2Stay)
        {
        }


        public ColourModulationFacet(String id, Location location, Entity entity, String materialName01, String materialName02, bool pForceShadows2Stay)
            : base(id)
        {
            this.materialName01 = materialName01;
            this.materialName02 = materialName02;

            mForceShadows2Stay = pForceShadows2Stay;
            mLocation = location;
            // meshFac is only looked up when no material filter is given; otherwise it stays null.
            if (materialName01 == null && materialName02 == null)
                meshFac = GameObject.Get(Id).GetFacet<MeshFacet>();

            mEntity = entity;
            // Starts from opaque white (1,1,1,1); nothing is written to the materials until
            // SetColourModulation is called.
            ResetColourModulation();
            mParameters = new List<GpuProgramParametersSharedPtr>();
            mFixedPipelineTextureUnits = new List<TextureUnitState>();
            mPasses = new List<Pass>();

            mParameters = new List<GpuProgramParametersSharedPtr>();
            // A sub-entity qualifies if no names are given or its material equals either name. For
            // example, with names "A" and null and sub-entities using A, B and A, only
            // sub-entities 0 and 2 are processed.
            for (uint i = 0; i < mEntity.NumSubEntities; ++i)
                if (materialName01 == null && materialName02 == null ||
                    (materialName01 != null && materialName01.Equals(mEntity.GetSubEntity(i).MaterialName) ||
                    (materialName02 != null && materialName02.Equals(mEntity.GetSubEntity(i).MaterialName))))
                {
                    Technique.PassIterator passIter = mEntity.GetSubEntity(i).Technique.GetPassIterator();
                    while (passIter.MoveNext())
                    {
                        // A pass without a fragment program is handled through its texture unit
                        // states.
                        if (!passIter.Current.HasFragmentProgram)
                        {
                            // This pass is using the fixed pipeline
                            mFixedPipeline = true;
                            bool foundIt = false;
                            // Loop all the texture unit states for this pass and
                            // the the one that performs the alphablending
                            Pass.TextureUnitStateIterator texIter =
                                passIter.Current.GetTextureUnitStateIterator();
                            // Stops at the first unit named "alphablend". If the pass has no such
                            // unit, the pass is not recorded and is ignored by later blending and
                            // colour changes.
                            while (!foundIt && texIter.MoveNext())
                            {
                                if ("alphablend".Equals(texIter.Current.Name))
                                {
                                    mFixedPipelineTextureUnits.Add(texIter.Current);
                                    foundIt = true;
                                }
                            }
                            if (foundIt)
                                mPasses.Add(passIter.Current);
                        }
                        else
                        {
                            // This pass is using the fragment program
                            mFixedPipeline = false;
                            // Is there an alpha modulation constant?
                            GpuProgramParametersSharedPtr fparams =
                                passIter.Current.GetFragmentProgramParameters();
                            // Constants can only be looked up by name when the program exposes
                            // named parameters.
                            if (fparams.HasNamedParameters)
                            {
                                bool hasModulationColour;
                                // The result is copied into a local so the native map can be
                                // disposed before the branch runs.
                                using (GpuConstantDefinitionMap constantMap = fparams.ConstantDefinitions.map)
                                {
                                    hasModulationColour = constantMap.ContainsKey("uGeneralModulationColour");
                                }
                                if (hasModulationColour)
                                {
                                    // Remember this pass and constants
                                    mParameters.Add(fparams);
                                    mPasses.Add(passIter.Current);
                                }
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Only changes scene blending on the recorded passes, not the colour; the flag tells
        /// Dispose and serialization to undo or redo this.
        /// </summary>
        public void MakeTransparent()
        {
            isMadeTransparent = true;
            for (int i = 0; i < mPasses.Count; i++)
            {
                mPasses[i].SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
            }
        }

        /// <summary>
        /// When transparency was switched on, pushes opaque white back, which also re-enables
        /// shadows, and restores replacing blend before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            if (isMadeTransparent)
            {
                ResetColourModulation();
                SetColourModulation();
                for (int i = 0; i < mPasses.Count; i++)
                {
                    mPasses[i].SetSceneBlending(SceneBlendType.SBT_REPLACE);
                }
            }
            base.Dispose();
        }


        public void ResetColourModulation()
        {
            mCurrentColourModulation = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// Index follows the Vector4 indexer, so 0 to 3 map to x, y, z and w.
        /// </summary>
        public float GetColour(int index)
        {
            return mCurrentColourModulation[index];
        }

        public void SetColour(int index, float colour)
        {
            mCurrentColourModulation[index] = colour;
        }

        /// <summary>
        /// Order matters: the values are recorded for serialization first, then shadows are
        /// adjusted, then the colour reaches the materials.
        /// </summary>
        public void SetColourModulation()
        {
            mSetColourModulation = mCurrentColourModulation;

            unsafe
            {
                // Skips the shadow switch when the native entity pointer is null.
                if (mEntity.NativePtr != null)
                {
                    // Disable shadows when you are fully transparent!!!
                    if (mCurrentColourModulation[3] == 1.0f && mEntity.CastShadows == false)
                    {
                        mEntity.CastShadows = true;
                    }
                    // Example: alpha 0.5 with shadows on and no force flag turns shadows off. Only
                    // an alpha of exactly 1.0 turns them back on, so 0.99 leaves them off.
                    if (mCurrentColourModulation[3] < 1.0f && mEntity.CastShadows == true && !mForceShadows2Stay)
                    {
                        mEntity.CastShadows = false;
                    }
                }
            }

            if (mFixedPipeline)
            {
                for (int i = 0; i < mFixedPipelineTextureUnits.Count; i++)
                {
                    // Keeps the unit's existing operation, sources, second argument and factor,
                    // and replaces only the first manual alpha argument with the alpha value.
                    LayerBlendModeEx_NativePtr blendMode = mFixedPipelineTextureUnits[i].AlphaBlendMode;
                    mFixedPipelineTextureUnits[i].SetAlphaOperation(blendMode.operation,
                                                                    blendMode.source1,
                                                                    blendMode.source2,
                                                                    mCurrentColourModulation[3],
                                                                    blendMode.alphaArg2,
                                                                    blendMode.factor);

                }
            }
            else
            {
                for (int i = 0; i < mParameters.Count; i++)
                {
                    // The fragment path receives all four components, not only alpha.
                    mParameters[i].SetNamedConstant("uGeneralModulationColour", mCurrentColourModulation);
                }
            }
        }

        // special methods for serialization
        protected ColourModulationFacet(SerializationInfo info, StreamingContext context)
            : this(info.GetString("id"), Location.CurrentlyLoadingLocation, info.GetString("entityId"), info.GetString("material01"), info.GetString("material02"), info.GetBoolean("forceShadowsToStay"))
        {
            // By now the constructor has rebuilt the pass lists, so MakeTransparent can reapply
            // blending. The colour is restored afterwards and only pushed again if it had been
            // applied before saving.
            isMadeTransparent = info.GetBoolean("isMadeTransparent");
            if (isMadeTransparent)
                MakeTransparent();
            this.mCurrentColourModulation = (Vector4)info.GetValue("currentColorModulation", typeof(Vector4));
            this.mSetColourModulation = (Vector4?)info.GetValue("setColourModulation", typeof(Vector4?));
            if (mSetColourModulation != null)
                SetColourModulation();
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", Id);
            // The deserializing constructor passes this name to GameObject.Get as an object id, so
            // loading depends on an object with the entity's name.
            info.AddValue("entityId", mEntity.Name);
            info.AddValue("material01", materialName01);
            info.AddValue("material02", materialName02);
            info.AddValue("forceShadowsToStay", this.mForceShadows2Stay);
            info.AddValue("currentColorModulation", mCurrentColourModulation);
            // Stored as nullable so a colour that was never applied stays unapplied after loading.
            info.AddValue("setColourModulation", mSetColourModulation);
            info.AddValue("isMadeTransparent", this.isMadeTransparent);
        }
    }
}
