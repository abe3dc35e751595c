using System;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// Lets a running processor report to its job and hear of a cancel.
    /// </summary>
    public interface IStateUpdate
    {
        /// <summary>
        /// Raised when the job is canceled.
        /// </summary>
        event EventHandler<EventArgs> Canceled;

        /// <summary>
        /// Sets the progress between 0 and 100.
        /// </summary>
        void Progress(int newValue);

        /// <summary>
        /// Sets the output of the job.
        /// </summary>
        void SetOutput(object output);
    }
}
