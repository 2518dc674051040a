using System;

namespace Ceville.Actions
{
    /// <summary>
    /// A step-by-step action run by the scheduler. After Advance, time holds what is left over once
    /// the action has ended (above 0), or 0 or less while it still runs; a result that is not null
    /// is handed on to the scheduler.
    /// </summary>
    public interface IAction
    {
        ActionResult Advance(ref float time);
    }
}
