namespace CymeTec
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using System.Linq;
    using System.IO;

    /// <summary>
    /// Path utilities. Does things like give the UNCPath for local shares, etc.
    /// duplciates functionality from net share, but has the extra bonus that it doesn't make a 
    /// process call and returns sharePaths for hidden shares too
    /// </summary>
    public class PathUtilities
    {
        /// <summary>
        /// OSVERSIIONINFO structure
        /// </summary>
        public struct OSVERSIONINFO
        {
            /// <summary>Os version Info size</summary>
            public int dwOSVersionInfoSize;
            /// <summary>Major version</summary>
            public int dwMajorVersion;
            /// <summary>minor version</summary>
            public int dwMinorVersion;
            /// <summary>build number</summary>
            public int dwBuildNumber;
            /// <summary>platform id</summary>
            public int dwPlatformId;
            /// <summary>service pack version</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            /// <summary>service pack major</summary>
            public short wServicePackMajor;
            /// <summary>service pack minor</summary>
            public short wServicePackMinor;
            ///// <summary>suite mask</summary>
            public short wSuiteMask;
            ///// <summary>product type</summary>
            public byte wProductType;
            ///// <summary>reserved</summary>
            public byte wReserved;
        }

        /// <summary>
        /// Get Service Pack
        /// </summary>
        /// <param name="spmajor">SP Major</param>
        /// <param name="spminor">SP minor</param>
        /// <returns>if service pack is set</returns>
        public static bool GetServicePack(ref int spmajor, ref int spminor)
        {
            // The size field written next tells GetVersionEx how large the record is, so it must
            // be set before the call.
            OSVERSIONINFO os = new OSVERSIONINFO();
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
            NativeMethods.GetVersionEx(ref os);

            // An empty service-pack string is read as no service pack, and then spmajor and
            // spminor keep the values the caller passed in.
            if (os.szCSDVersion == string.Empty)
            {
                return false;
            }

            spmajor = os.wServicePackMajor;
            spminor = os.wServicePackMinor;

            return true;
        }
        /// <summary>
        /// Lists shares through NetShareEnum at level 2, whose records are marshalled into
        /// ShareInfo below.
        /// </summary>
        private class GetNetShares
        {
            /// <summary>
            /// holds info about share uses.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct ShareInfo
            {
                /// <summary>
                /// the name of the share
                /// </summary>
                public string ShareName;
                /// <summary>
                /// how the share is shared
                /// </summary>
                public uint ShareType;
                /// <summary>
                /// a remark describing the share
                /// </summary>
                public string Remark;
                /// <summary>
                /// windows permissions of the share
                /// </summary>
                public uint Permissions;
                /// <summary>
                /// max number of connections allowed
                /// </summary>
                public uint MaxUses;
                /// <summary>
                /// current number of connections to this share
                /// </summary>
                public uint CurrentUses;
                /// <summary>
                /// the filepath that the share exposes to the network
                /// </summary>
                public string Path;
                /// <summary>
                /// obsolete
                /// </summary>
                public string Password;

                /// <summary>
                /// The field order above mirrors the native level-2 share record.
                /// Marshal.PtrToStructure copies by position, so fields must not be reordered,
                /// added or removed.
                /// </summary>
                public ShareInfo(string netname, uint type, string remark, uint permissions, uint max_uses, uint current_uses, string path, string password)
                {
                    this.ShareName = netname;
                    this.ShareType = type;
                    this.Remark = remark;
                    this.Permissions = permissions;
                    this.MaxUses = max_uses;
                    this.CurrentUses = current_uses;
                    this.Path = path;
                    this.Password = password;
                }

            }

            /// <summary>
            /// microsoft error code results
            /// </summary>
            private enum NetErrorResults : uint
            {
                /// <summary>
                /// getting the file succeeded
                /// </summary>
                Success = 0,
                /// <summary>
                /// error base. 
                /// </summary>
                BASE = 2100,
                /// <summary>
                /// unknown device directory
                /// </summary>
                UnknownDevDir = BASE + 16,
                /// <summary>
                /// a duplicate share already exists on server
                /// </summary>
                DuplicateShare = BASE + 18,
                /// <summary>
                /// buffer too small to recieve parameters
                /// </summary>
                BufTooSmall = BASE + 23
            }

            /// <summary>
            /// different kinds of shares
            /// </summary>
            private enum SHARE_TYPE : uint
            {
                /// <summary>
                /// Special is a high bit that can be combined with the other values, as for hidden
                /// administrative shares. A raw type therefore has to be masked before it is
                /// compared with them.
                /// </summary>
                DiskTree = 0,
                PrintQ = 1,
                Device = 2,
                IPC = 3,
                Special = 0x80000000,
            }

            /// <summary>
            /// Asks the API to allocate one buffer large enough for every entry, so a single call
            /// returns all shares and the resume handle is never followed up.
            /// </summary>
            private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
            private const int SuccessCode = 0;

            /// <summary>
            /// Enumerates shares
            /// </summary>
            /// <param name="Server">server name</param>
            /// <returns>a readonly array of shareinfo structures</returns>
            public List<ShareInfo> EnumNetShares(string Server)
            {
                int EntriesRead = 0, TotalEntries = 0, resHandle = 0;
                int StructureSize = Marshal.SizeOf(typeof(ShareInfo));
                IntPtr pBuffer = IntPtr.Zero;
                List<ShareInfo> ShareInfos = new List<ShareInfo>();

                // Level 2 selects the record layout that ShareInfo mirrors. Any nonzero result
                // gives an empty list, and no buffer is freed on that path.
                if (NativeMethods.NetShareEnum(new StringBuilder(Server), 2, ref pBuffer, MAX_PREFERRED_LENGTH, ref EntriesRead, ref TotalEntries, ref resHandle) == SuccessCode)
                {
                    // Get pointer to first location in memory where the data returned by 
                    // GetNetShareEnum is stored.
                    IntPtr pStructArray = pBuffer;

                    // Loop through the unmanged memory, copying each shareinfo struct 
                    // and adding it to the ShareInfos list.
                    for (int i = 0; i < EntriesRead; i++)
                    {
                        ShareInfo structure = (ShareInfo)Marshal.PtrToStructure(pStructArray, typeof(ShareInfo));
                        ShareInfos.Add(structure);
                        // Steps to the next record by the marshalled size. In a 64-bit process the
                        // address is handled as Int64, because ToInt32 throws on addresses that do
                        // not fit in 32 bits.
                        pStructArray = new IntPtr(IntPtr.Size == 8 ? pStructArray.ToInt64() + StructureSize : pStructArray.ToInt32() + StructureSize);
                    }

                    // Freed only after every record is copied. PtrToStructure has already made
                    // managed strings, so the returned list holds nothing that points into this
                    // buffer.
                    NativeMethods.NetApiBufferFree(pBuffer);

                    return ShareInfos;
                }
                else
                    return new List<ShareInfo>(); // Return empty list
            }
        }
        /// <summary>
        /// Get the local path specified for a useful system only path
        /// </summary>
        /// <param name="path">the universal path</param>
        /// <returns>The path</returns>
        public static string GetLocalPath(string path)
        {
            string p1 = new Uri(path).AbsolutePath;
            p1 = p1.Replace(":/", "$/");
            return "file://127.0.0.1/" + p1;
        }
        /// <summary>
        /// gets the 'system-independent' path that points to a location on disk, since the drive letter of a mapped drive may differ between machines
        /// </summary>
        /// <param name="path">a regular filepath</param>
        /// <returns>the path appropriate with fileshares instead of filedrives </returns>
        public static string GetUniversalPath(string path)
        {
            // Any failure, or no matching share, returns this input unchanged.
            string srcPath = path;
            try
            {
                // di is not read. Its constructor throws on an ill-formed path, and the empty
                // catch turns that into returning the input.
                DirectoryInfo di = new DirectoryInfo(path);
                GetNetShares nets = new GetNetShares();
                // The first share whose path is a prefix wins, so overlapping shares resolve in
                // the order the API reports them. Example: share "C$" with path "C:\" maps
                // "C:\x\y.txt" to "\\HOST\C$\x\y.txt".
                foreach (GetNetShares.ShareInfo si in nets.EnumNetShares("127.0.0.1"))
                {
                    // The length test skips entries with an empty path, which StartsWith would
                    // match against every input. The prefix test ignores case.
                    if (si.Path.Length > 0 && path.StartsWith(si.Path, StringComparison.OrdinalIgnoreCase)
                        && (path.Length == si.Path.Length || si.Path.EndsWith("\\") || path[si.Path.Length] == '\\'))
                    {
                        string logicalPath = path.Substring(si.Path.Length);
                        return BuildPath("\\\\" + Environment.MachineName, si.ShareName, logicalPath);
                    }
                }
            }
            catch
            {
            }
            return srcPath;
        }
        /// <summary>
        /// Puts a single backslash after each of the first two parts unless one is already there,
        /// and appends the third as given. The first two parts must be non-empty, because their
        /// last character is indexed.
        /// </summary>
        private static string BuildPath(string pathPart1, string pathPart2, string pathPart3)
        {
            StringBuilder retVal = new StringBuilder();
            // Host.
            retVal.Append(pathPart1);
            if (pathPart1[pathPart1.Length - 1] != '\\')
            {
                retVal.Append("\\");
            }
            // Local Path.
            retVal.Append(pathPart2);
            if (pathPart2[pathPart2.Length - 1] != '\\')
            {
                retVal.Append("\\");
            }
            // Relative path.
            retVal.Append(pathPart3);
            return retVal.ToString();
        }
        private static class NativeMethods
        {
            /// <summary>
            /// frees net api buffer
            /// </summary>
            /// <param name="Buffer">buffer to free</param>
            /// <returns>buffer cleared</returns>
            [DllImport("Netapi32.dll", SetLastError = true)]
            static public extern int NetApiBufferFree(IntPtr Buffer);

            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
            static public extern int NetShareEnum(StringBuilder ServerName, int level, ref IntPtr bufPtr, uint prefmaxlen, ref int entriesread, ref int totalentries, ref int resume_handle);

            /// <summary>
            /// get version info about windows
            /// </summary>
            /// <param name="o">version info</param>
            /// <returns>returns value</returns>
            [DllImport("kernel32.Dll")]
            public static extern short GetVersionEx(ref OSVERSIONINFO o);
        }
    }
}
