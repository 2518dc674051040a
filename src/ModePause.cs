/*
 * Pauses play: entering dims the screen with a black overlay at 0.3 alpha and pauses song and
 * ambient sound, and Leave hides that overlay and resumes both. Releasing any mouse button or key
 * switches back to ModeGame.
 */
using Mogre;
using Ceville.GameObjects;

namespace Ceville
{
    public class ModePause : Mode
    {
        internal ModePause(ModeSelector modeSelector, Location location) : base(modeSelector, location)
        {
        }

        internal override void Enter()
        {
            Ogre.SetAlpha("Ceville/GUI/black", 0.3f);
            Sound.SongManager.Pause=true;
            Sound.AmbientManager.Pause=true;
        }

        internal override void Leave()
        {
            OverlayManager.Singleton.GetOverlayElement("Ceville/GUI/black").Hide();
            Sound.SongManager.Pause=false;
            Sound.AmbientManager.Pause=false;
            base.Leave();
        }

        /// <summary>
        /// The picked object is ignored, so a click anywhere resumes play.
        /// </summary>
        internal override void MouseUp(System.Windows.Forms.MouseEventArgs e, IPickableFacet picked)
        {
            this.Location.ModeSelector.SetMode(typeof(ModeGame));
        }

        internal override void KeyUp(System.Windows.Forms.KeyEventArgs e)
        {
            this.Location.ModeSelector.SetMode(typeof(ModeGame));
        }

        /// <summary>
        /// Only event times are cleared here, so nothing else is advanced while paused.
        /// </summary>
        internal override void Update(float time)
        {
            Ogre.Instance.ClearEventTimes();
        }
        

        public override void Dispose()
        {
            
        }
    }
}
