using System;

namespace Ceville.Animation
{
    /// <summary>
    /// Where an animation stands in its blending, as AnimationWrapper.BlendingStatus reports it.
    /// </summary>
    public enum BlendingStatusSpecifier
    {
        /// <summary>Not animated at all.</summary>
        Undefined,
        /// <summary>At its target weight.</summary>
        Running,
        /// <summary>Still fading in towards its target weight.</summary>
        BlendedIn,
        /// <summary>Fading out, or faded out, towards weight 0.</summary>
        BlendedOut
    }
}
