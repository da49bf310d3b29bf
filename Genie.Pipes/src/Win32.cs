/*
 * P/Invoke signatures and constants for kernel32, advapi32, the C runtime's memcpy and a native
 * CppPipes library, along with flag enums and a security descriptor layout. The server uses the
 * file-mapping and handle calls to build its shared slots. The client calls the four CppPipes
 * functions on an opaque native pointer that the create call returns.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;


namespace Genie.Pipes
{
    public struct Win32
    {
        /// <summary>
        /// Bits for the desired-access argument of CreateFile. Read and write can be OR-ed together
        /// to give 0xC0000000.
        /// </summary>
        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        public const UInt32 OPEN_EXISTING = 0x00000003;
        /// <summary>
        /// Has the same value as GENERIC_WRITE, but it goes in the flags-and-attributes argument,
        /// so the two never share a parameter.
        /// </summary>
        public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;

        /// <summary>
        /// An open mode for CreateNamedPipe that combines inbound (1) and outbound (2).
        /// </summary>
        public const uint DUPLEX = (0x00000003);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateFile(
            string pipeName,
            UInt32 dwDesiredAccess,
            UInt32 dwShareMode,
            IntPtr lpSecurityAttributes,
            UInt32 dwCreationDisposition,
            UInt32 dwFlagsAndAttributes,
            IntPtr hTemplate
            );

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor, uint dwRevision);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR sd, bool daclPresent, IntPtr dacl,
                                                            bool daclDefaulted);

        /// <summary>
        /// The handle comes back wrapped in a SafeFileHandle, which closes it on dispose.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateNamedPipe(
            string pipeName,
            uint dwOpenMode,
            uint dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            IntPtr lpSecurityAttributes);
     
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        [Flags]
        public enum FileMapAccess : uint
        {
            FileMapCopy = 0x0001,
            FileMapWrite = 0x0002,
            FileMapRead = 0x0004,
            /// <summary>
            /// Combines the copy, write and read bits with 0x8 and 0x10.
            /// </summary>
            FileMapAllAccess = 0x001f,
            fileMapExecute = 0x0020,
        }

        [Flags]
        public enum FileMapProtection : uint
        {
            PageReadonly = 0x02,
            PageReadWrite = 0x04,
            PageWriteCopy = 0x08,
            PageExecuteRead = 0x20,
            PageExecuteReadWrite = 0x40,
            SectionCommit = 0x8000000,
            SectionImage = 0x1000000,
            SectionNoCache = 0x10000000,
            SectionReserve = 0x4000000,
        }

        /// <summary>
        /// A hFile of (IntPtr)-1 backs the mapping with the paging file. The size is split into
        /// high and low 32-bit halves, and the call returns IntPtr.Zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFileMapping(
            IntPtr hFile,
            IntPtr lpFileMappingAttributes,
            FileMapProtection flProtect,
            uint dwMaximumSizeHigh,
            uint dwMaximumSizeLow,
            [MarshalAs(UnmanagedType.LPTStr)] string lpName);

        /// <summary>
        /// A byte count of zero maps the whole mapping, starting from the given offset.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,
                                                  FileMapAccess dwDesiredAccess, uint dwFileOffsetHigh,
                                                  uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        /// <summary>
        /// Returns nonzero on success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UInt32 UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UInt32 CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenFileMapping(FileMapAccess dwDesiredAccess, bool bInheritHandle,
                                                    string lpName);

        /// <summary>
        /// The count is a UIntPtr so that its width matches size_t.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MemCopy(IntPtr dest, IntPtr src, UIntPtr count);

        /// <summary>
        /// Returns the pointer that the other three CppPipes calls take. PipeClient destroys it at
        /// most once.
        /// </summary>
        [DllImport("CppPipes.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreatePipeClient([MarshalAs(UnmanagedType.LPWStr)] string pipeName, Boolean bUseLocalEvent);
        [DllImport("CppPipes.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyPipeClient(IntPtr pipeClient);

        [DllImport("CppPipes.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean ConnectPipeClient(IntPtr pipeClient);

        /// <summary>
        /// The Boolean result is marshaled as a 4-byte BOOL. PipeClient treats false as a
        /// disconnected server.
        /// </summary>
        [DllImport("CppPipes.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean SendPipeMessage(IntPtr pipeClient, [MarshalAs(UnmanagedType.LPWStr)] string message, MessageDeliveryOption option);

        /// <summary>
        /// The name is an IntPtr, so IntPtr.Zero creates an unnamed semaphore.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateSemaphore(
            IntPtr securityAttributes,
            Int32 initialCount,
            Int32 maxCount,
            IntPtr name);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern Boolean ReleaseSemaphore(IntPtr semaphore, Int32 releaseCount, out Int32 previousCount);

        /// <summary>
        /// A timeout of 0xFFFFFFFF waits forever.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UInt32 WaitForSingleObject(IntPtr handle, UInt32 milliseconds);

        /// <summary>
        /// The fields are laid out as two bytes, a short and then four pointers.
        /// SetSecurityDescriptorDacl takes the struct by reference.
        /// </summary>
        public struct SECURITY_DESCRIPTOR
        {
            public byte revision;
            public byte size;
            public short control;
            public IntPtr owner;
            public IntPtr group;
            public IntPtr sacl;
            public IntPtr dacl;
        }
    }
}
