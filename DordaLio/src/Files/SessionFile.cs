/*
 * Declares an abstract base with a static, writable format version of 7.
 */
using System.IO.Compression;
using System.Windows;
using log4net.Util;

namespace DordaLio.Files
{
  public abstract class SessionFile
  {
    public static int FileFormatVersion = 7;
    protected SessionFile() { }
  }
}
