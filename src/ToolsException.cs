using System;

namespace Microsoft.Speech.Tools
{
    /// <summary>
    /// The exception the tools throw when their own rules or state are broken.
    /// </summary>
    public class ToolsException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToolsException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error</param>
        public ToolsException(string message)
            : base(message)
        {
        }
    }
}
