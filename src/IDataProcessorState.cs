using System;
using System.ComponentModel;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// The state of one queued job.
    /// </summary>
    public interface IDataProcessorState
    {
        /// <summary>
        /// Identifies the job.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Raised when the job starts.
        /// </summary>
        event EventHandler Started;

        /// <summary>
        /// Specifies whether the job has started.
        /// </summary>
        bool HasStarted { get; }

        /// <summary>
        /// Raised when the job has finished; a handler added after that is called at once.
        /// </summary>
        event EventHandler Finished;

        /// <summary>
        /// Specifies whether the job has finished.
        /// </summary>
        bool HasFinished { get; }

        /// <summary>
        /// The exception that ended the job, or null after a successful run.
        /// </summary>
        Exception ErrorResult { get; }

        /// <summary>
        /// The progress between 0 and 100.
        /// </summary>
        int Progress { get; }

        /// <summary>
        /// Raised when the progress changes.
        /// </summary>
        event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Cancels the job; a job that has not started is finished at once.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Specifies whether the job has been canceled.
        /// </summary>
        bool Canceled { get; }

        /// <summary>
        /// The output of the job.
        /// </summary>
        object Output { get; }

        /// <summary>
        /// The processor that runs the job.
        /// </summary>
        IDataProcessor Processor { get; }
    }
}
