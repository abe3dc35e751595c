using Brimerel.MethodEditor.DataProcessing.Engine;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// Creates a DataProcessorEngine
    /// </summary>
    public static class DataProcessorEngineFactory
    {
        /// <summary>
        /// Creates DataProcessorEngine.
        /// </summary>
        /// <returns>new DataProcessorEngine instance</returns>
        public static IDataProcessorEngine CreateEngine()
        {
            // Each call returns a new engine, so callers never share engine state through this
            // factory.
            return new DataProcessorEngine();
        }
    }
}
