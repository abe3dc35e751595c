using System;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// Turns input data of one data model into output data of another.
    /// </summary>
    public interface IDataProcessor
    {
        /// <summary>
        /// Identifies the processor; two processors with the same Guid count as the same.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// The name of the data model the processor reads.
        /// </summary>
        string InputDataModel { get; }

        /// <summary>
        /// The name of the data model the processor writes.
        /// </summary>
        string OutputDataModel { get; }

        /// <summary>
        /// Specifies whether the processor can be started now.
        /// </summary>
        bool Startable { get; }

        /// <summary>
        /// Specifies whether the processor needs an output object handed in.
        /// </summary>
        bool RequestsOutput { get; }

        /// <summary>
        /// Throws if the input cannot be processed.
        /// </summary>
        void PreliminaryCheck(object input);

        /// <summary>
        /// Throws if the input cannot be processed into the output object.
        /// </summary>
        void PreliminaryCheck(object input, object output);

        /// <summary>
        /// Processes the input and reports progress and output through <paramref name="update"/>.
        /// </summary>
        void Run(IStateUpdate update, object input);

        /// <summary>
        /// Processes the input into the output object and reports progress through <paramref name="update"/>.
        /// </summary>
        void Run(IStateUpdate update, object input, object output);
    }
}
