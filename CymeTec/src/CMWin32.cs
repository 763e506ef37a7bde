namespace CymeTec
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Windows calls and messages.
    /// </summary>
    public static class CMWin32
    {
        /// <summary>
        /// The message that carries a block of data from another program.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        [DllImport("kernel32.dll")]
        public static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        public static extern bool FreeConsole();
    }

    /// <summary>
    /// The data of a WM_COPYDATA message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CopyDataStruct
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    /// <summary>
    /// A structure sent by the structure editor for live diffraction: its file data, its title,
    /// and whether it replaces the pattern sent before.
    /// </summary>
    [Serializable]
    public class CrystalDiffractSyncRec
    {
        public byte[] data;
        public string title;
        public bool replace;
    }
}
