using System;

namespace Ceville.Animation
{
    /// <summary>
    /// The kind of an animation, taken from its name by AnimationWrapper. The values are stored
    /// in savegames.
    /// </summary>
    public enum AnimationTypeSpecifier
    {
        Standard,
        Idle,
        Move,
        Blink,
        MoodRest,
        MoodEye,
        MoodMouth,
        Phoneme
    }
}
