/*
 * Abstract base for session files, holding the file format version, 6, as a static field.
 */
using DordaLio.Model;

namespace DordaLio.Files
{
    public abstract class SessionFile
    {
        protected SessionFile()
        {
        }

        public static int FileFormatVersion = 6;
    }
}
