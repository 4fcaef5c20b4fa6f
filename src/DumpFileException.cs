using System;

namespace WelvaVel
{
    /// <summary>
    /// A dump file that could not be used. Carries the file's name so the message
    /// can name it.
    /// </summary>
    class DumpFileException : Exception
    {
        /// <summary>
        /// Set once in the constructor; nothing checks it for null.
        /// </summary>
        public readonly string File;

        public DumpFileException(string file, string message)
            : base(message)
        {
            File = file;
        }
    }
}
