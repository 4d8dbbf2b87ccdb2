using System;

namespace Krypton
{
    /// <summary>
    /// Public class used in animation movement
    /// </summary>
    public abstract class IAnimationActionHelper : IAnimationAction
    {
        /// <inheritdoc />
        public event EventHandler Finished;

        /// <summary>
        /// Invokes the event when finished
        /// </summary>
        protected virtual void OnFinished() { Finished?.Invoke(this, null); }

        /// <inheritdoc />
        public event EventHandler Terminated;

        /// <summary>
        /// Invokes the event when terminated
        /// </summary>
        protected virtual void OnTerminated() { Terminated?.Invoke(this, null); }
    }
}
