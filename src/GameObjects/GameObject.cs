/*
 * Keeps a static registry of game objects keyed by lowercased id, each holding facets looked up by
 * type. AddFacet files a facet under each interface it implements (a few are excluded) and under
 * each class from its concrete type up to but excluding BaseFacet. Types that directly extend
 * IMultiFacet keep lists of facets per id; all other types keep one facet per id in two mirrored
 * dictionaries. Creation and destruction listeners fire for each type a facet is added under or
 * removed from. Static helpers then advance, activate or pick across every facet listed under one
 * interface.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Mogre;
using IComparable = System.IComparable;
using ISerializable = System.Runtime.Serialization.ISerializable;
using IDisposable = System.IDisposable;

namespace Ceville.GameObjects
{
	[System.Diagnostics.DebuggerDisplay("GameObject {id}")]
	public class GameObject
	{
		/// <summary>
		/// Keys are lowercase aliases, and several aliases share one type; GetFacetType lowercases
		/// its input, so lookups ignore case.
		/// </summary>
		static Dictionary<string, Type> nameToType = new Dictionary<string, Type>();
		/// <summary>
		/// Caches IsImmediateMultiFacet results per type, so the reflection checks run once for
		/// each type.
		/// </summary>
		private static Dictionary<Type,bool> isImmediateMultiFacet = new Dictionary<Type,bool>();
		/// <summary>
		/// Holds one empty list per type for GetMultiFacets when nothing is registered; every
		/// caller asking for that type gets the same instance.
		/// </summary>
		private static Dictionary<Type, List<IMultiFacet>> emptyLists = new Dictionary<Type, List<IMultiFacet>>();
		string id;

		private static Type GetFacetType(string name) {
            Type result;

            name = name.ToLower();

            // An unknown name gives null, which callers then pass on as a type key.
            return nameToType.TryGetValue(name, out result) ? result : null;
		}
		
		/// <summary>
		/// Dictionary.Add throws on a repeated key, so every alias here must be distinct.
		/// </summary>
		static GameObject()
		{
			nameToType.Add("mesh",typeof(MeshFacet));
            nameToType.Add("dummy", typeof(MeshFacet));
			nameToType.Add("anim",typeof(AnimationFacet));
			nameToType.Add("animation",typeof(AnimationFacet));
			nameToType.Add("reflect",typeof(ReflectionFacet));
			nameToType.Add("reflection",typeof(ReflectionFacet));
			nameToType.Add("pos",typeof(IWorldpositionFacet));
            nameToType.Add("position", typeof(IWorldpositionFacet));
            nameToType.Add("worldposition", typeof(IWorldpositionFacet));
			nameToType.Add("pick",typeof(IPickableFacet));
            nameToType.Add("text", typeof(SceneTextFacet));
            nameToType.Add("overlay", typeof(OverlayFacet));
            nameToType.Add("tof", typeof(TextOverlayFacet));
            nameToType.Add("particle", typeof(ParticleFacet));
            nameToType.Add("colour", typeof(ColourModulationFacet));
            nameToType.Add("color", typeof(ColourModulationFacet));
            nameToType.Add("look", typeof(LookatFacet));
            nameToType.Add("lookat", typeof(LookatFacet));
            nameToType.Add("but", typeof(Button));
            nameToType.Add("butt", typeof(Button));
            nameToType.Add("button", typeof(Button));
            nameToType.Add("newprot",typeof(NewProtagonistFacet));
		}


        public string Id
        {
            get
            {
                return this.id;
            }
        }

		/// <summary>
		/// The id is lowercased; Get and Destroy lowercase it before keying idObject as well.
		/// </summary>
		private GameObject(string id)
		{
            this.id = id.ToLower();
		}
		
		
		#region Static database interface

		/// <summary>
		/// Holds every object handed out by Get; Destroy removes entries and Clear empties it.
		/// </summary>
		private static Dictionary<string, GameObject> idObject = new Dictionary<string, GameObject>();
		/// <summary>
		/// Maps id to type to facet and must hold the same pairs as typeIdFacet, since AddFacet and
		/// RemoveFacet always update both.
		/// </summary>
		private static Dictionary<string, Dictionary<Type, IFacet>> idTypeFacet = new Dictionary<string, Dictionary<Type, IFacet>>(); //< This is joined with typeIdFacet, so in sync
		private static Dictionary<Type, Dictionary<string, IFacet>> typeIdFacet = new Dictionary<Type, Dictionary<string, IFacet>>(); //< The explicit single facets: All non IMultiFacet
		private static Dictionary<Type, Dictionary<string, List<IMultiFacet>>> typeIdMultiFacet = new Dictionary<Type, Dictionary<string, List<IMultiFacet>>>(); //< The implicit facets: Facets of type IMultiFacet
		
		/// <summary>
		/// Never returns null: any id not seen before creates and stores a new object. Ids
		/// differing only in case map to the same object.
		/// </summary>
		public static GameObject Get(string id)
		{
			GameObject result;
			
			id = id.ToLower();
			if(idObject.TryGetValue(id,out result))
				return result;
			
			idObject.Add(id,result=new GameObject(id));
			
			return result;
		}
		
		/// <summary>
		/// Returns the live key collection, so adding or destroying objects while enumerating it
		/// throws.
		/// </summary>
		public static IEnumerable<string> Ids  { get { return idObject.Keys; } }
		
		
		/// <summary>
		/// A class implementing IPickableFacet and deriving from BaseFacet is filed under each
		/// interface it implements, including inherited ones, and then under its own class and any
		/// classes between it and BaseFacet.
		/// </summary>
		internal GameObject AddFacet(IFacet facetInstance)
		{
			System.Collections.Generic.List<KeyValuePair<IFacet,Type>> registeredFacets = new List<KeyValuePair<IFacet, Type>>();
			
			try
			{
				
				foreach(Type i in facetInstance.GetType().GetInterfaces())
					if(i!=typeof(IFacet) && i!=typeof(IDisposable) && i!=typeof(ISerializable)
						&& i!=typeof(IComparable) && i!=typeof(System.IComparable<IFacet>) && i!=typeof(IEnumerable<string>))
					{
						AddFacet(facetInstance,i);
						// A pair is recorded only after its registration succeeds, so the rollback
						// below undoes only completed registrations.
						registeredFacets.Add(new KeyValuePair<IFacet, Type>(facetInstance, i ));
					}
				
				// The walk stops at BaseFacet. A type outside that chain fails the BaseFacet check
				// at its first non-multi registration, which throws and triggers the rollback.
				for(Type i=facetInstance.GetType(); i!=typeof(BaseFacet); i=i.BaseType)
				{
					AddFacet(facetInstance,i);
					registeredFacets.Add(new KeyValuePair<IFacet, Type>(facetInstance, i ));
				}
				
			}
			catch (Exception e)
			{
				// Undoes the registrations already made, so a failing facet is not left
				// half-registered. Each undo also fires destruction listeners.
				foreach (KeyValuePair<IFacet,Type> pair in registeredFacets)
				{
					RemoveFacet(pair.Key,pair.Value);
				}
				throw e;
			}
			
			
			return this;
		}
		
		/// <summary>
		/// Registers the facet under one type for this object. A second facet of the same non-multi
		/// type on one id makes Dictionary.Add throw ArgumentException, which is logged and
		/// rethrown.
		/// </summary>
		internal void AddFacet(IFacet facetInstance, Type facetType)
		{
			try
			{
				
				// Immediate multi-facet types allow any number of facets per id. All other types
				// allow exactly one.
				if(IsImmediateMultiFacet(facetType))
				{
					// IMultifacet
					Dictionary<string, List<IMultiFacet>> a;
					if(!typeIdMultiFacet.TryGetValue(facetType,out a))
						typeIdMultiFacet.Add(facetType, a = new Dictionary<string, List<IMultiFacet>>());
					List<IMultiFacet> b;
					if(!a.TryGetValue(id,out b))
						a.Add(id, b = new List<IMultiFacet>());
					b.Add((IMultiFacet)facetInstance);
				}
				else //Not an IMultiFacet
				{
					
					// Check whether this is a facet
					if(!(facetInstance is BaseFacet) || (facetInstance == null))
						throw new Exception("Every facet must derive from BaseFacet and IFacet, but " + facetInstance + " <" + facetInstance.GetType() + "> does not!");
					
					
					// idTypeFacet
					Dictionary<Type,IFacet> a;
					// Both maps are filled in the same step, which keeps them mirrored for
					// GetFacet and GetFacets.
					if(!idTypeFacet.TryGetValue(id,out a))
						idTypeFacet.Add(id, a = new Dictionary<Type, IFacet>());
					a.Add(facetType,facetInstance);
					
					// typeIdFacet
					Dictionary<string,IFacet> b;
					if(!typeIdFacet.TryGetValue(facetType,out b))
						typeIdFacet.Add(facetType,b = new Dictionary<string,IFacet>());
					b.Add(id,facetInstance);
					
				}
				
				// Listeners run only after the facet is stored, so a listener can already find it
				// through GetFacet or GetMultiFacets.
				OnFacetCreation(this, facetInstance, facetType);
                
            }
            catch (ArgumentException e)
			{
                System.Console.WriteLine("Could not add item " + ((facetInstance == null) ? "null" : facetInstance.Id));
                throw e;
			}
        }
        
        
        /// <summary>
        /// Returns true for IMultiFacet itself and for types that reach IMultiFacet only directly.
        /// An interface extending IMultiFacet directly is immediate. A class implementing that
        /// interface is not, because the interface is assignable to IMultiFacet, so the class is
        /// stored as a single facet.
        /// </summary>
        private bool IsImmediateMultiFacet(Type facetType)
        {
        	if(facetType == typeof(IMultiFacet))
        		return true;
        	
        	bool result;
			if(isImmediateMultiFacet.TryGetValue(facetType,out result))
				return result;
        	
			// Types unrelated to IMultiFacet are cached as false without further checks.
			if(!typeof(IMultiFacet).IsAssignableFrom(facetType))
			{
				isImmediateMultiFacet.Add(facetType,false);
				return false;
			}
			
			bool isDeepMultiFacet = false;
			
			// Interfaces have a null BaseType, so for them only the interface scan below decides.
			if(facetType.BaseType!=null)
				isDeepMultiFacet |= typeof(IMultiFacet).IsAssignableFrom(facetType.BaseType);
			if(!isDeepMultiFacet)
			{
				
				foreach(Type i in facetType.GetInterfaces())
					if(i!=typeof(IMultiFacet) && typeof(IMultiFacet).IsAssignableFrom(i))
					{
						isDeepMultiFacet = true;
						break;
					}
				
			}
			
        	// The result is cached, so later calls for this type skip reflection.
        	isImmediateMultiFacet.Add(facetType,!isDeepMultiFacet);
        	return !isDeepMultiFacet;
        }

        /// <summary>
        /// GetFacet searches only the single-facet maps, so for a multi-facet type it yields null,
        /// and null is passed on as the instance.
        /// </summary>
        public void RemoveFacet(Type facetType)

        {
            RemoveFacet(this.GetFacet(facetType), facetType);
        }

        /// <summary>
        /// Listeners fire before removal, while the facet can still be found. Removing from a map
        /// that lacks the entry does nothing, so one call works for both kinds of type.
        /// </summary>
        public void RemoveFacet(IFacet facetInstance, Type facetType)
        {
            OnFacetDestruction(this, facetInstance, facetType);

            Dictionary<Type, IFacet> idFacets;
            if (idTypeFacet.TryGetValue(id, out idFacets))
                idFacets.Remove(facetType);

            Dictionary<string, IFacet> typeFacets;
            if (typeIdFacet.TryGetValue(facetType, out typeFacets))
                typeFacets.Remove(id);

            Dictionary<string, List<IMultiFacet>> typeMultiFacets;
            List<IMultiFacet> multiFacets;
            if (typeIdMultiFacet.TryGetValue(facetType, out typeMultiFacets) && typeMultiFacets.TryGetValue(id, out multiFacets))
                multiFacets.Remove((IMultiFacet)facetInstance);

        }



		public static void Destroy(string id)
		{
            List<IFacet> disposeAll = new List<IFacet>();
            id = id.ToLower();
            // Get creates the object if the id is unknown, so destroying a missing id is harmless.
            GameObject gameObject = GameObject.Get(id);
            Dictionary<Type, IFacet> dict;
            if (idTypeFacet.TryGetValue(id, out dict))
                while (dict.Count > 0)
                    foreach (KeyValuePair<Type, IFacet> pair in dict)
                    {
                        // A facet is added once per type it was registered under, so the same
                        // instance can appear several times in disposeAll.
                        disposeAll.Add(pair.Value);
                        gameObject.RemoveFacet(pair.Value, pair.Key);
                        break;
                    }

            List<IMultiFacet> multi;
            // Only the inner lists change during this loop, so enumerating the outer dictionary
            // stays valid. Emptied lists stay under this id.
            foreach (KeyValuePair<Type, Dictionary<string, List<IMultiFacet>>> pair1 in typeIdMultiFacet)
                if (pair1.Value.TryGetValue(id, out multi))
                    while (multi.Count > 0)
                        foreach (IMultiFacet facet in multi)
                        {
                            disposeAll.Add((IFacet)facet);
                            gameObject.RemoveFacet((IFacet)facet, pair1.Key);
                            break;
                        }

            // Disposal waits until every registration is removed, so destruction listeners never
            // see a disposed facet.
            foreach (IFacet m in disposeAll)
                m.Dispose();

			idObject.Remove(id);
		}
		
		/// <summary>
		/// An unknown name passes a null type, and the lookup then throws ArgumentNullException if
		/// this object has any single facets.
		/// </summary>
		public IFacet GetFacet(string facetTypeName)
		{
			return GetFacet(GetFacetType(facetTypeName));
		}
		
		public T GetFacet<T>() where T : class, IFacet
		{
			return (T) GetFacet(typeof(T));
		}
		
		/// <summary>
		/// Returns the live list, so later additions and removals show up in it.
		/// </summary>
		public List<IMultiFacet> GetMultiFacets<T>() where T : IMultiFacet
		{
			Dictionary<string, List<IMultiFacet>> typeFacet;
			List<IMultiFacet> idFacet;
			
			if(typeIdMultiFacet.TryGetValue(typeof(T),out typeFacet) && typeFacet.TryGetValue(id,out idFacet))
				return idFacet;
			else
			{
				if(!emptyLists.TryGetValue(typeof(T),out idFacet))
					emptyLists.Add(typeof(T),idFacet = new List<IMultiFacet>());
				return idFacet;
			}
		}
		
		private IFacet GetFacet(Type facetType)
		{
			Dictionary<Type, IFacet> idFacet;
			if(!idTypeFacet.TryGetValue(id, out idFacet))
				return null;
			
			IFacet result;
			return idFacet.TryGetValue(facetType, out result) ? result : null;
		}
		
		/// <summary>
		/// Returns the live Values collection, or null if nothing is registered under that type. An
		/// unknown name passes a null key, which throws ArgumentNullException.
		/// </summary>
		public static ICollection<IFacet> GetFacets (string facetTypeName)
		{
			Dictionary<string,IFacet> result;
			return typeIdFacet.TryGetValue(GetFacetType(facetTypeName), out result) ? result.Values : null;
		}
		
		public static Dictionary<string,IFacet> GetFacets<T>() where T : IFacet
		{
			Dictionary<string,IFacet> result;
			return typeIdFacet.TryGetValue(typeof(T),out result) ? result : null;
		}
		#endregion


		#region FacetEvents
		public delegate void FacetListener(GameObject gameObject, IFacet facet);

		/// <summary>
		/// Listeners are keyed by the exact type used at registration. Since AddFacet registers
		/// under every interface and class, a listener on an interface fires for each facet
		/// registered under it.
		/// </summary>
		private static Dictionary<Type, List<FacetListener>> facetCreationCallbacks = new Dictionary<Type, List<FacetListener>>();
		private static Dictionary<Type, List<FacetListener>> facetDestructionCallbacks = new Dictionary<Type, List<FacetListener>>();

		private static void RegisterFacetEvent(Type facetType, FacetListener callback, Dictionary<Type, List<FacetListener>> typeCallbackMapping)
		{
			List<FacetListener> callbacks;
			if (!typeCallbackMapping.TryGetValue(facetType, out callbacks))
			{
				typeCallbackMapping.Add(facetType, callbacks = new List<FacetListener>());
			}
			callbacks.Add(callback);
			if (callbacks.Count == 0)
			{
				typeCallbackMapping.Remove(facetType);
			}
		}
		/// <summary>
		/// Removing leaves the list in place even when it becomes empty, and an unknown callback
		/// does nothing.
		/// </summary>
		private static void UnregisterFacetEvent(Type facetType, FacetListener callback, Dictionary<Type, List<FacetListener>> typeCallbackMapping)
		{
			List<FacetListener> callbacks;
			if (typeCallbackMapping.TryGetValue(facetType, out callbacks))
			{
				callbacks.Remove(callback);
			}
		}

		private static void OnFacetEvent(GameObject gameObject, IFacet facet, Type facetType, Dictionary<Type, List<FacetListener>> typeCallbackMapping)
		{
			List<FacetListener> callbacks;
			if (!typeCallbackMapping.TryGetValue(facetType, out callbacks))
			{
                return;
			}
			foreach (FacetListener callback in callbacks)
			{
				callback(gameObject, facet);
			}
		}

		private static void OnFacetCreation(GameObject gameObject, IFacet facet, Type facetType)
		{
			OnFacetEvent(gameObject, facet, facetType, facetCreationCallbacks);
		}
		private static void OnFacetDestruction(GameObject gameObject, IFacet facet, Type facetType)
		{
			OnFacetEvent(gameObject, facet, facetType, facetDestructionCallbacks);
		}

		public static void RegisterFacetCreationEvent(Type facetType, FacetListener callback)
		{
			RegisterFacetEvent(facetType, callback, facetCreationCallbacks);
		}
		public static void UnregisterFacetCreationEvent(Type facetType, FacetListener callback)
		{
			UnregisterFacetEvent(facetType, callback, facetCreationCallbacks);
		}

		public static void RegisterFacetDestructionEvent(Type facetType, FacetListener callback)
		{
			RegisterFacetEvent(facetType, callback, facetDestructionCallbacks);
		}
		public static void UnregisterFacetDestructionEvent(Type facetType, FacetListener callback)
		{
			UnregisterFacetEvent(facetType, callback, facetDestructionCallbacks);
		}
		#endregion

		#region Helper & Interaction functions
		
		/// <summary>
		/// Disposes single-registered facets, once for each type they were filed under, then
		/// empties all maps. Listener and type caches are kept.
		/// </summary>
		internal static void Clear()
		{
			foreach(Dictionary<string,IFacet> a in typeIdFacet.Values)
				foreach(IFacet i in a.Values)
					i.Dispose();
			
			idObject.Clear();
			idTypeFacet.Clear();
			typeIdFacet.Clear();
			typeIdMultiFacet.Clear();
		}
		
		/// <summary>
		/// Only facets listed under IAdvancingFacet are advanced, which requires IAdvancingFacet to
		/// be an immediate multi-facet type.
		/// </summary>
		public static void AdvanceFacets(float time)
		{
			try
			{
				Dictionary<string,List<IMultiFacet>> multis;
				if(!typeIdMultiFacet.TryGetValue(typeof(IAdvancingFacet),out multis))
					return;
				
				
				foreach(List<IMultiFacet> idFacet in multis.Values)
					foreach(IMultiFacet facet in idFacet)
						try
						{
							(facet as IAdvancingFacet).Advance(time);
						}
						catch (Exception ex)
						{
							// A facet whose Advance throws is logged and removed from its list.
							// The outer catch logs any further exception and ends the pass.
							System.Console.WriteLine(ex);
							idFacet.Remove(facet);
						}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex);
			}	
		}
		
		public static void ActivateOnlyIds(params string[] ids)
		{
			ActivateOnlyIds((IList<string>)ids);
		}
		
		/// <summary>
		/// Object ids are stored lowercased and Contains compares exactly, so ids passed here must
		/// be lowercase to match.
		/// </summary>
		public static void ActivateOnlyIds(IList<string> ids)
		{
			try
			{
				Dictionary<string,List<IMultiFacet>> multis;
				if(!typeIdMultiFacet.TryGetValue(typeof(IActivationFacet),out multis))
					return;
				
				foreach(KeyValuePair<string, List<IMultiFacet>> a in multis)
					foreach(IActivationFacet facet in a.Value)
						try
						{
							facet.Active = ids.Contains(a.Key);
						}
						catch (Exception ex)
						{
							System.Console.WriteLine(ex);
						}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex);
			}	
		}
		
		public delegate bool GameObjectTestDelegate(GameObject gameObject);
		
		/// <summary>
		/// Returns the nearest pickable hit, preferring opaque over semi-transparent regardless of
		/// distance, or null when nothing qualifies.
		/// </summary>
		public static IPickableFacet PickNearest(Ray ray, float relX, float relY, GameObjectTestDelegate testFunction)
		{
			Dictionary<string,List<IMultiFacet>> multis;
			if(!typeIdMultiFacet.TryGetValue(typeof(IPickableFacet),out multis))
				return null;
			
			
			IPickableFacet result = null;
			float dist = float.PositiveInfinity;
			
			try
			{
				float newDist;
				foreach(List<IMultiFacet> idFacets in multis.Values)
				{
					foreach(IPickableFacet facet in idFacets)
					{
						// Ids starting with two underscores are never picked.
						if (facet.Id.StartsWith("__")) continue;
						try
						{
							if(!facet.Pick(ray,relX,relY,out newDist))
								continue;
						}
						catch (Exception ex)
						{
							System.Console.WriteLine("Error while picking nearest object (" + facet.Id + "): " + ex);
							// Removes every pickable of that id. The enumeration of multis then
							// fails, the catch below logs it, and the best hit so far is returned.
							multis.Remove(facet.Id);
							System.Console.WriteLine("Removed, but this problem must be fixed!");
							break;
						}
						
						// Fix for pickable objects always being strongly pickable
						if(newDist >= dist && !(result.SemiTransparent && !facet.SemiTransparent))
							continue;
						if(facet.SemiTransparent && result!=null && !result.SemiTransparent)
							continue;
						
						// The test function receives the owning object, looked up by the facet's
						// id.
						if(testFunction!=null && !testFunction(idObject[facet.Id]))
							continue;
						
						result = facet;
						dist = newDist;
					}
				}
			}
			catch (InvalidOperationException ex)
			{
				System.Console.WriteLine("Iteration of the pickables just failed with " + ex + " - most probably we just added a defect pickable which removed itself, thus causing a modification of the enumerator");
			}
			
			return result;
		}
		#endregion

	}

}
