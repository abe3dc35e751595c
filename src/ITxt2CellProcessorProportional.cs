namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// Lays out cell markup into pages of cells measured in points ("CellXmlv1" to "Cellv1").
    /// </summary>
    public interface ITxt2CellProcessorProportional : IDataProcessor
    {
        /// <summary>
        /// Throws if the input cannot be processed.
        /// </summary>
        void PreliminaryCheck(ITxt2CellInputProportional input);

        /// <summary>
        /// Lays out the input and sets an <see cref="ITxt2CellOutput"/> as the output.
        /// </summary>
        void Run(IStateUpdate update, ITxt2CellInputProportional input);
    }
}
