/*
 * Loads the platform-specific Mdf4Lib assembly on demand, initializes the library, and reads or
 * rewrites one MDF file's comment. OpenLib must succeed before ReadComment, which needs its file
 * manager, and ReadComment must run before SetComment, which writes through the file handle it
 * stores. Dispose releases the manager, then the library.
 */
using System;
using System.Reflection;
using System.IO;
using Vector.Mdf4LibDotNet;

namespace CommentEdit
{
    class MDF4LibTest : IDisposable
    {
        
        /// <summary>
        /// Registers the resolver once per process, before any instance of this class is created.
        /// </summary>
        static MDF4LibTest()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveMdfAssembly);
        }

        internal static Assembly ResolveMdfAssembly(object sender, ResolveEventArgs args)
        {
            Assembly dll = null;
            // The handler detaches itself on its first call, so only the first unresolved assembly
            // request reaches it.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ResolveMdfAssembly);

            string execPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string execDir = Path.GetDirectoryName(execPath);
            // IntPtr.Size is 8 in a 64-bit process, which selects the x64 folder and DLL;
            // otherwise the 32-bit ones are used.
            string bitPath = string.Format("\\{0}\\", IntPtr.Size == 8 ? "x64" : "win32");
            string x86Dll = (System.Environment.Version.Major >= 4) ? "Mdf4Lib.netv40_x86.dll" : "Mdf4Lib.netv20_x86.dll";
            string x64Dll = (System.Environment.Version.Major >= 4) ? "Mdf4Lib.netv40_x64.dll" : "Mdf4Lib.netv20_x64.dll";

            string dllPath = string.Format("{0}\\{1}",execDir, (IntPtr.Size == 8 ? x64Dll : x86Dll));
            // Lowercasing lets the case-sensitive Replace calls match, e.g. a 64-bit .NET 4 run
            // from C:\App\AnyCPU\Debug becomes c:\app\x64\debug\mdf4lib.netv40_x64.dll.
            dllPath = dllPath.ToLower();
            dllPath = dllPath.Replace("\\anycpu\\", bitPath);
            try
            {
                dll = Assembly.LoadFile(dllPath);
            }
            catch (FileNotFoundException) { } // no error handling in test code

            // The second attempt drops a debug or release folder, e.g.
            // c:\app\x64\mdf4lib.netv40_x64.dll; if that also fails, null is returned.
            if (dll == null)
            {
                dllPath = dllPath.Replace("\\debug\\", "\\");
                dllPath = dllPath.Replace("\\release\\", "\\");
                try
                {
                    dll = Assembly.LoadFile(dllPath);
                }
                catch (FileNotFoundException) { } // no error handling in test code
            }

            return dll;
        }

        private VMdf4Lib mdf4Lib = null;
        readonly string MDF4LIB_CUSTOMER_NAME = "<CUSTOMER_NAME>";
        readonly string MDF4LIB_SERIAL_NUMBER = "<SERIAL_NUMBER>";
        readonly string MDF4LIB_REG_KEY = "<REGISTRATION_KEY>";
    
        /// <summary>
        /// file manager
        /// </summary>
        IFileManager fileManager = null;

        private IFile file;           // MDF file handle
        LogSink _logSink = new LogSink();
        /// <summary>
        /// Function to Init MDF4Lib.
        /// </summary>
        /// <returns></returns>
        public bool OpenLib()
        {
            // Initialization happens once; on failure the library is disposed and cleared, so
            // fileManager stays null, OpenLib returns false, and a later call retries.
            if (null == mdf4Lib)
            {
                mdf4Lib = new VMdf4Lib();
                ErrorCode ret = mdf4Lib.Init(MDF4LIB_CUSTOMER_NAME, MDF4LIB_SERIAL_NUMBER, MDF4LIB_REG_KEY, _logSink, true, true);       // Initialization may be done only once
                if (ret != ErrorCode.RET_OK)
                {

                    // MDF4Lib initialization failed.
                    mdf4Lib.Dispose();
                    mdf4Lib = null;
                }
                
            }
           

            if (null == fileManager && null != mdf4Lib)
            {
                fileManager = mdf4Lib.GetFileManager();
                if (null != fileManager)
                {
                    fileManager.LogMessage(LogSinkLevel.LOG_SINK_LEVEL_INFO, "Log initialized.");
                }
            }

            return null != fileManager;
        }
        public bool SetComment(string Comment)
        {
            // Writes the text to the file opened by the last successful ReadComment, passing empty
            // strings for the other text arguments and no field properties.
            FieldProperties[] vFieldProperties = new FieldProperties[0];
            ErrorCode ret = this.file.SetCommentTextAndFields(Comment, "", "", "", "", vFieldProperties, CommentMergeFlags.USE_EVENT_TIME | CommentMergeFlags.USE_EVENT_FT);
            if (ret != ErrorCode.RET_OK)
            {
                // Failure.
                // Error code may be graciously passed from the manager level.
                return false;
            }
            
            return true;
        }
        public bool ReadComment(String filePath, ref String Comment)
        {
            // Requires OpenLib to have succeeded, since fileManager is used unchecked; the file is
            // opened read-write so SetComment can later change it.
            ErrorCode ec = (ErrorCode)(-1);
            this.file = fileManager.OpenFile(filePath, ref ec, OpenFileMode.MF4_READ_WRITE, true);
            if (null == this.file)
            {
                Console.WriteLine("Failed to open MDF file {0}.", filePath);
                return false;
            }
            Comment = file.GetComment(ref ec).GetText();
            return true;
        }
        public void Dispose()
        {
            // The manager comes from the library, so it is released first; fields are nulled so a
            // second Dispose does nothing.
            if (null != fileManager)
            {
                ((IDisposable)fileManager).Dispose();
                fileManager = null;
            }

            if (null != mdf4Lib)
            {
                mdf4Lib.Dispose();
                mdf4Lib = null;
            }
        }
    }
}
