/*
 * Wraps one outcome of an action step: a Python action string, a PythonGenerator, an IAction, or a
 * control word, with a flag for running in parallel. Each public constructor fills exactly one
 * payload and leaves the others null, and parallel defaults to false. Control results come only
 * from CreateControl.
 */
using System;
using IronPython.Runtime;

namespace Ceville.Actions
{
    public class ActionResult
    {
        private string pythonAction;
        private PythonGenerator pythonGenerator;
        private IAction action;
        private bool parallel;
        private string control;

        public string PythonAction
        {
            get { return pythonAction; }
        }

        public PythonGenerator PythonGenerator
        {
            get { return pythonGenerator; }
        }

        public IAction Action
        {
            get { return action; }
        }

        public bool Parallel
        {
            get { return parallel; }
        }

        public string Control
        {
            get { return control; }
        }

        /// <summary>
        /// Leaves every payload null and parallel false, so an instance made here through
        /// CreateControl carries nothing but its control word.
        /// </summary>
        private ActionResult()
        { }

        public ActionResult(string pythonAction)
        {
            this.pythonAction = pythonAction;
        }

        public ActionResult(string pythonAction, bool parallel)
        {
            this.pythonAction = pythonAction;
            this.parallel = parallel;
        }

        public ActionResult(IAction action)
        {
            this.action = action;
        }

        public ActionResult(IAction action, bool parallel)
        {
            this.action = action;
            this.parallel = parallel;
        }

        public ActionResult(PythonGenerator generator)
        {
            this.pythonGenerator = generator;
        }

        public ActionResult(PythonGenerator generator, bool parallel)
        {
            this.pythonGenerator = generator;
            this.parallel = parallel;
        }

        private static ActionResult CreateControl(string control)
        {
            return new ActionResult() { control = control };
        }

        /// <summary>
        /// One shared instance whose only set member is Control; PythonAction, PythonGenerator and
        /// Action are null, and Parallel is false.
        /// </summary>
        public static readonly ActionResult CHECKPOINT = CreateControl("checkpoint");
    }
}
