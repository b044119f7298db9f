namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// An interface for an object that is mergeable
    /// </summary>
    /// <typeparam name="T">Type of object that this can merge with</typeparam>
    public interface IMergeable<T>
    {
        /// <summary>
        /// Merge with another
        /// </summary>
        /// <param name="obj">Object to merge with</param>
        void Merge(T obj);

        /// <summary>
        /// Copies self to generic type T
        /// </summary>
        /// <param name="obj">Object to copy to</param>
        void CopyTo(T obj);
    }
}
