/*
 * Runs as a setup-time installer. After the base install steps, it copies a driver INF file into
 * the system's driver store through the Windows setup API, then adjusts a browser emulation
 * registry value for a host application. Its inputs come from installer context parameters. The
 * assembly path locates both the INF, as a sibling file, and an append-only log next to the
 * assembly; the INF name and host name are separate parameters. The INF copy and the registry
 * write report failures through the log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using Microsoft.Win32;

using Solnemex.Windows;


namespace InstallDrivers
{
    /// <summary>
    /// Marks the class so installer tools such as InstallUtil discover and run it; Install below is
    /// the entry point.
    /// </summary>
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Context parameter keys. The assembly path is filled in by the installer framework, while
        /// the inf and host values are expected as caller-supplied parameters.
        /// </summary>
        private static readonly string s_AssemblyPathParam = "assemblypath";
        private static readonly string p_InfParam = "inf";
        private static readonly string p_HostParam = "host";

        /// <summary>
        /// A full registry path including the hive name, in the form that SRegistry.Found,
        /// Registry.GetValue and Registry.SetValue all accept; the host parameter is used as the
        /// value name under this key.
        /// </summary>
        private static readonly string p_RegWebBrowserEmulation =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";

        #region Dll Imports

        /// <summary>
        /// SetLastError lets CopyInfFile read the failure code with Marshal.GetLastWin32Error. The
        /// chosen destination name is written into the first StringBuilder, whose capacity is
        /// passed as its size.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetupCopyOEMInf(
            [In, MarshalAs(UnmanagedType.LPWStr)]string SourceInfFileName,
            [In, MarshalAs(UnmanagedType.LPWStr)]string OEMSourceMediaLocation,
            [In]OemSourceMediaType OEMSourceMediaType,
            [In]OemCopyStyle CopyStyle,
            [In, Out, MarshalAs(UnmanagedType.LPWStr)]StringBuilder DestinationInfFileName,
            [In]int DestinationInfFileNameSize,
            [In, Out]ref int RequiredSize,
            [Out, MarshalAs(UnmanagedType.LPWStr)]StringBuilder DestinationInfFileNameComponent);

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        internal static extern UInt32 FormatMessage(
            [In]UInt32 dwFlags,
            [In]IntPtr lpSource,
            [In]UInt32 dwMessageId,
            [In]UInt32 dwLanguageId,
            [In, Out, MarshalAs(UnmanagedType.LPStr)]StringBuilder sBuffer,
            [In]UInt32 nSize,
            [In]IntPtr pArguments);

        #endregion

        #region Enums and structs

        //Define the flags for SetupCopyOEMInf
        [FlagsAttribute]
        internal enum OemCopyStyle
        {
            SP_COPY_DELETESOURCE = 0x1,
            SP_COPY_REPLACEONLY = 0x2,
            SP_COPY_NEWER = 0x4,
            SP_COPY_NEWER_OR_SAME = 0x4,
            SP_COPY_NOOVERWRITE = 0x8,
            SP_COPY_NODECOMP = 0x10,
            SP_COPY_LANGUAGEAWARE = 0x20,
            SP_COPY_SOURCE_ABSOLUTE = 0x40,
            SP_COPY_SOURCEPATH_ABSOLUTE = 0x80,
            SP_COPY_IN_USE_NEEDS_REBOOT = 0x100,
            SP_COPY_FORCE_IN_USE = 0x200,
            SP_COPY_NOSKIP = 0x400,
            SP_FLAG_CABINETCONTINUATION = 0x800,
            SP_COPY_FORCE_NOOVERWRITE = 0x1000,
            SP_COPY_FORCE_NEWER = 0x2000,
            SP_COPY_WARNIFSKIP = 0x4000,
            SP_COPY_NOBROWSE = 0x8000,
            /// <summary>
            /// The only copy style used here, in CopyInfFile.
            /// </summary>
            SP_COPY_NEWER_ONLY = 0x10000,
            SP_COPY_SOURCE_SIS_MASTER = 0x20000,
            SP_COPY_OEMINF_CATALOG_ONLY = 0x40000,
            SP_COPY_REPLACE_BOOT_FILE = 0x80000,
            SP_COPY_NOPRUNE = 0x100000,
        }

        //Define the flags for FormatMessage
        [FlagsAttribute]
        internal enum MessageFormats : int
        {
            FORMAT_MESSAGE_LANGUAGE_USER = 0x0400,
            FORMAT_MESSAGE_LANGUAGE_SYSTEM = 0x0800,
            FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x100,
            FORMAT_MESSAGE_IGNORE_INSERTS = 0x200,
            FORMAT_MESSAGE_FROM_STRING = 0x0400,
            FORMAT_MESSAGE_FROM_HMODULE = 0x0800,
            FORMAT_MESSAGE_FROM_SYSTEM = 0x1000,
            FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x2000,
            FORMAT_MESSAGE_MAX_WIDTH_MASK = 0x00FF
        }

        internal enum OemSourceMediaType
        {
            SPOST_NONE = 0,
            SPOST_PATH = 1,
            SPOST_URL = 2,
            SPOST_MAX = 3
        }

        #endregion

        public enum LogFlags
        {
            None,
            Debug,
            Starting,
            Stopping,
            Loading,
            Normal,
            Warning,
            Fatal
        }

        /// <summary>
        /// Only Success and Error are written, as the first field of the saved inf record.
        /// </summary>
        private enum ActionResults
        {
            None,
            Success,
            Error,
            Aborted
        }

        public CustomInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes the component container created by InitializeComponent before the base
        /// installer cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing && (this.components != null)))
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Builds one entry from the flag name, an optional timestamp and the message, joined by
        /// single spaces, and appends it to a UTF-8 log named after the installing assembly. An
        /// enum name is never empty, so the builder always has text and an entry is written even
        /// with no message. Example: Log("done", LogFlags.Normal) with assembly path
        /// C:\App\InstallDrivers.dll appends "Normal &lt;local time&gt; done" and a newline to
        /// C:\App\InstallDrivers.log.
        /// </summary>
        private void Log(string msg, LogFlags flg, bool stmpd, bool endl)
        {
            StringBuilder sb = new StringBuilder(flg.ToString());
            if (stmpd)
            {
                if (sb.Length > 0)
                    sb.Append(" ");
                sb.Append(DateTime.Now.ToString());
            }
            if (msg != null && msg.Length > 0)
            {
                if (sb.Length > 0)
                    sb.Append(" ");
                sb.Append(msg);
            }
            if (sb.Length > 0)
            {
                // Get the full path (directory and filename) to the install log
                string full_path = Context.Parameters[s_AssemblyPathParam];

                // Modify extension to be .log
                string install_log = Path.GetFileNameWithoutExtension(full_path) + ".log";

                // Get directory
                string dir_path = Path.GetDirectoryName(full_path);

                // Build the full log path
                if (dir_path != null && dir_path.Length > 0)
                {
                    // Without a directory, the bare file name resolves against the current working
                    // directory.
                    install_log = dir_path + Path.DirectorySeparatorChar + install_log;
                }

                // Any I/O failure is swallowed so that logging cannot abort the install.
                try
                {
                    using (TextWriter tw = new StreamWriter(install_log, true, Encoding.UTF8))
                    {
                        if (endl)
                            tw.WriteLine(sb.ToString());
                        else
                            tw.Write(sb.ToString());
                    }
                }
                catch { }
            }
        }

        private void Log(string msg, LogFlags flg)
        {
            Log(msg, flg, true, true);
        }

        private void Log(string msg, LogFlags flg, bool stmpd)
        {
            Log(msg, flg, stmpd, true);
        }

        /// <summary>
        /// Single-argument form used for error text, tagged Warning with a timestamp and a newline.
        /// </summary>
        private void Log(string msg)
        {
            Log(msg, LogFlags.Warning);
        }

        /// <summary>
        /// Resolves the INF name relative to the assembly's directory and copies it with
        /// SP_COPY_NEWER_ONLY. The result is recorded in stateSaver under the inf key as
        /// pipe-separated fields: Success|source|destination or Error|source.
        /// </summary>
        private void CopyInfFile(System.Collections.IDictionary stateSaver)
        {
            string s_AssemblyPath = Context.Parameters[s_AssemblyPathParam];
            string s_AssemblyDir = Path.GetDirectoryName(s_AssemblyPath);
            string infFile = Context.Parameters[p_InfParam];
            string inf_path = infFile;
            if (s_AssemblyDir != null && s_AssemblyDir.Length > 0)
            {
                inf_path = s_AssemblyDir + Path.DirectorySeparatorChar + inf_path;
            }

            // destInfFileName receives the destination file name that SetupCopyOEMInf chose in the
            // driver store. Its capacity is passed as the buffer size.
            StringBuilder destInfFileName = new StringBuilder(1024);
            // Receives the required size from the call and is not read afterward.
            int iReqSize = 0;

            // Copy file to system
            if (SetupCopyOEMInf(inf_path, null,
                OemSourceMediaType.SPOST_PATH,
                OemCopyStyle.SP_COPY_NEWER_ONLY,
                destInfFileName, destInfFileName.Capacity, ref iReqSize, null))
            {
                Log(string.Format("\"{0}\" copied on \"{1}\"", infFile, destInfFileName), LogFlags.Normal);
                stateSaver[p_InfParam] = string.Format("{0}|{1}|{2}",
                    ActionResults.Success, inf_path, destInfFileName);
            }
            else
            {
                StringBuilder sb = new StringBuilder(1024);
                // FormatMessage returns the number of characters it stored, so setting Length
                // trims the builder to exactly the system message; a return of 0 leaves an empty
                // string, and Log then writes only the flag and time. GetLastWin32Error is
                // evaluated as an argument before FormatMessage itself runs, so it still holds the
                // setup API's error.
                sb.Length = (int)FormatMessage(
                    (uint)MessageFormats.FORMAT_MESSAGE_FROM_SYSTEM |
                    (uint)MessageFormats.FORMAT_MESSAGE_IGNORE_INSERTS,
                    IntPtr.Zero, (uint)Marshal.GetLastWin32Error(),
                    (uint)MessageFormats.FORMAT_MESSAGE_LANGUAGE_USER, sb,
                    (uint)sb.Capacity, IntPtr.Zero);
                Log(sb.ToString());
                stateSaver[p_InfParam] = string.Format("{0}|{1}",
                    ActionResults.Error, inf_path);
            }
        }

        /// <summary>
        /// Acts only when the emulation key already exists. A missing or non-integer value leaves
        /// iValue at 0, because the cast throws and is caught. Any value at or below 7000 is then
        /// replaced with 8000. Example: an absent value gives 0, which is set to 8000, while an
        /// existing 11000 is left alone.
        /// </summary>
        private void IERegistryAdjust()
        {
            if (SRegistry.Found(p_RegWebBrowserEmulation))
            {
                string sAppName = Context.Parameters[p_HostParam];
                int iValue = 0;
                try
                {
                    iValue = (int)Registry.GetValue(p_RegWebBrowserEmulation, sAppName, null);
                }
                catch { }
                if (iValue <= 7000)
                {
                    try
                    {
                        Registry.SetValue(p_RegWebBrowserEmulation, sAppName, 8000);
                    }
                    catch(Exception ex)
                    {
                        Log(string.Format(
                            "Can't modify IExplorer ActiveX version emulation default [{0}]", ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// The base steps run first, and the registry change runs whether or not the INF copy
        /// succeeded.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            CopyInfFile(stateSaver);
            IERegistryAdjust();
        }
    }
}
