/*
 * Base for facets keyed by a string id: construction stores the id and registers the facet with
 * the game object that GameObject.Get returns for it, and facets sort by comparing their Id
 * strings.
 */
using System;

namespace Ceville.GameObjects
{
	public abstract class BaseFacet : IFacet, IDisposable, IComparable<IFacet>, IComparable
	{
		private string id;
		public string Id 
		{ 
			get 
			{ 
				return id; 
			} 
		}

		protected BaseFacet(string id) 
		{
			// A failure while registering is logged with its details and replaced by a plain
			// exception that carries only the id.
			try
			{
				this.id = id;
				GameObject.Get(id).AddFacet(this);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error during creation of facet " + id + " - it probably already existed.\r\n" + e.ToString());
				throw new Exception("Error during creation of facet " + id);
			}
		}

		internal Type Type
		{
			get { return this.GetType(); }
		}

		public int CompareTo(IFacet other)
		{
			return Id.CompareTo(other.Id);
		}

		public int CompareTo(object obj)
		{
			if (!(obj is IFacet))
                throw new ArgumentException("value is not a IFacet");

            return Id.CompareTo((obj as IFacet).Id);
		}

        public virtual void Dispose() { }
	}
}
