using System;
using System.Windows.Forms;

namespace Ceville.GameObjects
{
	/// <summary>
	/// Receives the mouse while the game runs; one per object. relX and relY are the cursor in
	/// 0..1 window coordinates.
	/// </summary>
	public interface IGuiFacet : IFacet
	{
		/// <summary>
		/// True when the facet used the click.
		/// </summary>
		bool MouseUp(MouseEventArgs e);
		void MouseMove(MouseEventArgs e, float relX, float relY);
		void MouseDrag(MouseEventArgs e, float relX, float relY);
	}
}
