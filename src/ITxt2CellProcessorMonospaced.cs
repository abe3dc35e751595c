namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// Lays out cell markup into pages of cells for character output ("CellXmlv1" to "Cellv1Mono").
    /// </summary>
    public interface ITxt2CellProcessorMonospaced : IDataProcessor
    {
        /// <summary>
        /// Throws if the input cannot be processed.
        /// </summary>
        void PreliminaryCheck(ITxt2CellInputMonospaced input);

        /// <summary>
        /// Lays out the input and sets an <see cref="ITxt2CellOutput"/> as the output.
        /// </summary>
        void Run(IStateUpdate update, ITxt2CellInputMonospaced input);
    }
}
