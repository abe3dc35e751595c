using System;
using System.Collections.Generic;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// Runs queued jobs one at a time, in queue order, with the processors registered to it.
    /// </summary>
    public interface IDataProcessorEngine : IDisposable
    {
        /// <summary>
        /// Adds a processor; a processor with the same Guid must not be registered already.
        /// </summary>
        void Register(IDataProcessor processor);

        /// <summary>
        /// Removes the registered processor with the same Guid.
        /// </summary>
        void DeRegister(IDataProcessor processor);

        /// <summary>
        /// The registered processors, the most recently registered first.
        /// </summary>
        IEnumerable<IDataProcessor> Processors { get; }

        /// <summary>
        /// The job that is running, or null.
        /// </summary>
        IDataProcessorState ActiveJob { get; }

        /// <summary>
        /// The jobs that wait to be run, in queue order.
        /// </summary>
        IEnumerable<IDataProcessorState> ScheduledJobs { get; }

        /// <summary>
        /// The first registered processor that turns the input model into the output model, or null.
        /// </summary>
        IDataProcessor this[string inputModel, string outputModel] { get; }

        /// <summary>
        /// Queues a job that hands an output object to the processor.
        /// </summary>
        IDataProcessorState Queue(IDataProcessor processor, object input, object output);

        /// <summary>
        /// Queues a job.
        /// </summary>
        IDataProcessorState Queue(IDataProcessor processor, object input);

        /// <summary>
        /// Specifies whether the engine has been destroyed already.
        /// </summary>
        bool Disposed { get; }

        /// <summary>
        /// Specifies whether Dispose() has been called already.
        /// </summary>
        bool Disposing { get; }
    }
}
