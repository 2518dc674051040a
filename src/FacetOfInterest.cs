/*
 * Makes a game object a target of interest that reports a world position. The factory looks the
 * object up by id and returns null unless it has a world-position facet. Init searches an animated
 * object's skeleton for a head-like bone; GetGlobalPosition then returns that bone's global
 * translation, otherwise the bounding-box centre, or a far-away point while the object is hidden.
 * When the animation facet is found disposed, Init runs again and the position facet is fetched
 * anew. Serialization stores only the id and the interest and rebuilds everything else by lookup.
 */
using System;
using Ceville.GameObjects;
using System.Runtime.Serialization;
using Mogre;

namespace Ceville
{
	[Serializable]
	public class FacetOfInterest : WELTEREN.TargetOfInterest, ISerializable
	{
		/// <summary>
		/// Point a million units below the origin, returned while the object is not visible.
		/// </summary>
		private static Mogre.Vector3 HIDDEN = new Mogre.Vector3(0, -1000000, 0);
		private WELTEREN.Interest realInterest;
		private string id;
		private IWorldpositionFacet posFac;
		private AnimationFacet aniFac = null;
		private WELTEREN.BoneTransformation boneTransformation = null;
		public static FacetOfInterest CreateFacetOfInterest(string id, float minInterestTime,
		                                                    float maxInterestTime,
		                                                    float warmupTime)
		{
			GameObject go = GameObject.Get(id);
			
			IWorldpositionFacet posFac = go.GetFacet<IWorldpositionFacet>();
			// Objects without a world-position facet can't be targets, so callers must handle
			// null.
			if (posFac == null)
				return null;
			WELTEREN.Interest interest = new WELTEREN.Interest(minInterestTime, maxInterestTime, warmupTime);
			return new FacetOfInterest(posFac, interest);
		}

		private FacetOfInterest(IWorldpositionFacet posFac, WELTEREN.Interest interest) : base(interest)
		{
			this.posFac = posFac;
			this.id = posFac.Id;
			this.realInterest = interest;
			Init();
		}

		private void Init()
		{
			// Looks the object up again by id, so a re-run from GetGlobalPosition picks up a facet
			// that replaced a disposed one.
			AnimationFacet animationFacet = GameObject.Get(id).GetFacet<AnimationFacet>();
			if(animationFacet != null)
			{
				aniFac = animationFacet;
				
				Bone headBone = null;
				Skeleton skel = aniFac.AnimationBlender.Entity.Skeleton;
				if (skel != null)
					for (ushort i=0; i<skel.NumBones; ++i)
					{
						Bone bone = skel.GetBone(i);
						// A head bone wins at once. "Bip01" overwrites any earlier pick, and
						// "bone_root" counts only when nothing is picked yet: the order bone_root,
						// Bip01, dummy_head ends on dummy_head, while Bip01 then bone_root keeps
						// Bip01.
						if (bone.Name == "bone_head" || bone.Name == "dummy_head")
						{
							headBone = bone;
							break;
						}

						if (bone.Name == "Bip01")
							headBone = bone;
						if(headBone == null && bone.Name == "bone_root")
						{
							headBone = bone;
						}
					}
				
				if (headBone != null)
				{
					boneTransformation = new WELTEREN.HeadTransformation(aniFac.AnimationBlender.Entity,headBone);
				}
			}
		}
		
		public override Mogre.Vector3 GetGlobalPosition()
		{
			if(aniFac != null)
			{
				if(aniFac.Disposed)
				{
					// re-init if Ogre recreated the facets
					Init();
					// The position facet is refreshed only when the re-found animation facet is
					// live.
					if (!aniFac.Disposed)
						posFac = GameObject.Get(id).GetFacet<IWorldpositionFacet>();
					
				}
			}
			// Visibility is checked before the bone, so hidden objects report HIDDEN even when a
			// bone is known.
			if(!posFac.Visible)
			{
				return HIDDEN;
			}
			if(boneTransformation != null)
			{
				// Translation part of the head bone's global transform.
				return boneTransformation.GetInitialAnatomicalBoneToGlobalTransformation().GetTrans();
			}
			else
			{
				return posFac.WorldBoundingBox.Center;
			}
		}

		
		/// <summary>
		/// Rebuilds through the private constructor, so Init runs again and bone state is
		/// recomputed.
		/// </summary>
		protected FacetOfInterest(SerializationInfo info, StreamingContext context) : this( GameObject.Get(info.GetString("id")).GetFacet<IWorldpositionFacet>(),  (WELTEREN.Interest)info.GetValue("interest", typeof(WELTEREN.Interest)))
		{ }

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the id and the interest are written.
			info.AddValue("id", posFac.Id);
			info.AddValue("interest", base.MInterest);
		}
	}
}
