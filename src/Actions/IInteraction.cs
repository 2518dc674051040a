using System;
using IronPython.Runtime;

namespace Ceville.Actions
{
    /// <summary>
    /// An action the player or a script started, which ModeGame keeps until it ends or is broken.
    /// </summary>
    public interface IInteraction
    {
        /// <summary>
        /// True while the interaction blocks the player's input.
        /// </summary>
        bool Scripted { get; }

        void Break();

        /// <summary>
        /// The script generator that plays this interaction; it may be set only once.
        /// </summary>
        PythonGenerator ActionPlayer { get; set; }
    }
}
