using System;
using System.IO;

namespace PribeVio.Simulation.Save
{
    /// <summary>
    /// Thrown when a save file cannot be read.
    /// </summary>
    public sealed class SaveFormatException : IOException
    {
        /// <summary>
        /// Derives from IOException, so callers catching IO failures also catch this.
        /// </summary>
        public SaveFormatException(string message)
            : base(message)
        {
        }

        public SaveFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
