namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// The severity of a logged message
    /// </summary>
    public enum LogSeverity : int
    {
        /// <summary>
        /// Diagnostic detail
        /// </summary>
        Diagnostic = 0,

        /// <summary>
        /// Something unexpected that the work goes on after
        /// </summary>
        Warning = 1,

        /// <summary>
        /// An error
        /// </summary>
        Error = 2,

        /// <summary>
        /// An error that ends the work
        /// </summary>
        Fatal = 3,
    }
}
