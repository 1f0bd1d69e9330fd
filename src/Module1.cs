/*
 * Connects a native host to AWS services (Cognito credentials, DynamoDB tables and S3 listings),
 * WMI machine data and a server object reached through reflection, and also carries the runtime
 * plumbing that starts up and shuts down a mixed managed/native module. Most user-facing methods
 * take a MrUser pointer and read fields at fixed byte offsets. Many of those fields are gcroot
 * slots, each holding a 32-bit GCHandle value; a slot must be allocated before its Get or Set
 * helpers are used and freed exactly once. Calls return plain strings to the caller: "Ok", JSON
 * text, or an exception's message, so callers tell success from failure by the text. The DynamoDB
 * methods first call EnsureDynamoDb, which creates the client and both tables once and keeps them
 * in the record. The startup code shares a reference-counted lock and two encoded exit-callback
 * tables, and it uses Interlocked counters and progress flags so that unload and cleanup run once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;

internal partial class Module1 {
    /// <summary>
    /// Encoded pointer one past the last filled slot of the per-app-domain exit table.
    /// _initatexit_app_domain sets it equal to the begin pointer, and _atexit_helper moves it
    /// forward by one slot for each registration. FixedAddressValueType keeps each of these statics
    /// at a single address, so code outside the managed heap can hold pointers to them.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;
    /// <summary>
    /// Raw GCHandle value for the shared lock object, or null when there is none. GetLockGCHandle
    /// turns it back into a GCHandle, and SetLock clears it before a new handle is allocated.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;
    /// <summary>
    /// Counts InitLock calls that TermLock has not yet balanced. AddLockRef resets it to 0 when it
    /// creates a new lock object, and ReleaseLockRef frees the lock handle when the count drops
    /// back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;
    /// <summary>
    /// Capacity of the per-app-domain exit table in pointer slots, not bytes. It starts at 32 for
    /// the 128-byte first block, and _atexit_helper raises it each time it grows the block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Encoded pointer to the first slot of the per-app-domain exit table. Readers must pass it
    /// through DecodePointer before they dereference it.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;
    /// <summary>
    /// Progress of the vtable startup stage. ResetVtablesProgress puts it back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress vtablesProgress;
    /// <summary>
    /// Stays 0 until DomainUnload swaps in 1 with Interlocked.Exchange, so the unload body runs at
    /// most once until ResetUninitializeDone clears it again.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitializeDone;
    /// <summary>
    /// Progress of the native startup stage. ResetNativeProgress puts it back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress nativeProgress;
    /// <summary>
    /// DomainUnload does nothing while this is 0. ResetUninitializeRegistered sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitializeRegistered;
    /// <summary>
    /// Progress of the per-process startup stage. ResetPerProcessProgress returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perProcessProgress;
    /// <summary>
    /// Flag for the default app domain, cleared by ResetDefaultDomainFlag.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isDefaultDomain;
    /// <summary>
    /// Progress of the per-app-domain startup stage. ResetPerAppDomainProgress returns it to
    /// NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perAppDomainProgress;
    /// <summary>
    /// Reverses EncodePointer. The exit-table pointers are stored encoded, and _atexit_helper
    /// decodes both ends before it measures or writes the table.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=false)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [System.Security.SecurityCritical]
    public unsafe extern static void * DecodePointer(
        void * _Ptr);
    /// <summary>
    /// Encodes a pointer for storage. _initatexit_m, _initatexit_app_domain and _atexit_helper
    /// store table pointers only in this encoded form.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=false)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [System.Security.SecurityCritical]
    public unsafe extern static void * EncodePointer(
        void * _Ptr);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void _invalid_parameter_noinfo_noreturn();
    /// <summary>
    /// Declared with the Win32 UTF-16 to multibyte conversion signature: code page, flags, source
    /// and length, destination and size, default char and a used-default flag.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe int WideCharToMultiByte(
        uint p0,
        uint p1,
        char * p2,
        int p3,
        sbyte * p4,
        int p5,
        sbyte * p6,
        int * p7);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void _CxxThrowException(
        void * p0,
        _s__ThrowInfo * p1);
    /// <summary>
    /// Native array allocation. Blocks from here pair with the DeleteArray overloads, as
    /// DeleteCharBuffer does.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void * NewArray(
        uint p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void delete(
        void * p0,
        uint p1);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void __std_exception_copy(
        __std_exception_data * p0,
        __std_exception_data * p1);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void py(
        sbyte * p0);
    /// <summary>
    /// Native operator new, bound through EntryPoint because new is a C# keyword. AllocateChars and
    /// AllocateAligned use it for raw byte blocks.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, EntryPoint="new")]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void * @new(
        uint p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void DeleteArray(
        void * p0,
        uint p1);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void DeleteArray(
        void * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void __std_exception_destroy(
        __std_exception_data * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static int __CxxQueryExceptionSize();
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe int __CxxDetectRethrow(
        void * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void __CxxUnregisterExceptionObject(
        void * p0,
        int p1);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe int __CxxExceptionFilter(
        void * p0,
        void * p1,
        int p2,
        void * p3);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe int __CxxRegisterExceptionObject(
        void * p0,
        void * p1);
    /// <summary>
    /// ThisCall, so p0 is the stream object and p1/p2 are the bytes and their count. DebugCallback
    /// sends curl trace text through it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe std.basic_ostream * ostream_write(
        std.basic_ostream * p0,
        sbyte * p1,
        long p2);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void ostream_destroy(
        std.basic_ostream * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void ios_destroy(
        std.basic_ios * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void streambuf_destroy(
        std.basic_streambuf * p0);
    /// <summary>
    /// ThisCall constructor over memory the caller provides. p1 is the stream buffer to attach, and
    /// the return value is the same object pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe std.basic_ostream * ostream_construct(
        std.basic_ostream * p0,
        std.basic_streambuf * p1,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool p2,
        int p3);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe std.basic_ios * ios_construct(
        std.basic_ios * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte * streambuf_pptr(
        std.basic_streambuf * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void qh(
        std.basic_streambuf * p0,
        sbyte * p1,
        sbyte * p2,
        sbyte * p3);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte * qi(
        std.basic_streambuf * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void qj(
        std.basic_streambuf * p0,
        sbyte * p1,
        sbyte * p2,
        sbyte * p3);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void streambuf_gbump(
        std.basic_streambuf * p0,
        int p1);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte * ql(
        std.basic_streambuf * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte * qm(
        std.basic_streambuf * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte * streambuf_gptr(
        std.basic_streambuf * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte * streambuf_eback(
        std.basic_streambuf * p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void qh(
        std.basic_streambuf * p0,
        sbyte * p1,
        sbyte * p2);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.ThisCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe std.basic_streambuf * streambuf_construct(
        std.basic_streambuf * p0);
    /// <summary>
    /// Releases an easy handle from curl_easy_init. The handle must not be used again after this
    /// call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void curl_easy_cleanup(
        void* p0);
    /// <summary>
    /// Returns a static C string that describes a CURLcode. The caller does not free it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe sbyte* curl_easy_strerror(
        CURLcode p0);
    [System.Runtime.InteropServices.DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void* curl_easy_init();
    [System.Runtime.InteropServices.DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void curl_global_cleanup();
    /// <summary>
    /// Global libcurl setup. In libcurl it is paired with curl_global_cleanup and runs before any
    /// easy handle is created.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    extern internal static CURLcode curl_global_init(
        int p0);
    [System.Runtime.InteropServices.DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe CURLcode curl_easy_perform(
        void* p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void qq(
        sbyte * p0);
    /// <summary>
    /// Byte copy that tolerates overlapping source and destination ranges, with p2 as the count.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void * memmove(
        void * p0,
        void * p1,
        uint p2);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe int __FrameUnwindFilter(
        _EXCEPTION_POINTERS * p0);
    /// <summary>
    /// Slot for the context of the exception in flight. TerminateFilter writes it before it calls
    /// terminate.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void ** __current_exception_context();
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void terminate();
    /// <summary>
    /// Slot for the exception record in flight, which TerminateFilter fills in.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void ** __current_exception();
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static unsafe void * _getFiberPtrId();
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void _cexit();
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void Sleep(
        uint p0);
    [System.Runtime.InteropServices.DllImport("mrnative", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void abort();
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void __security_init_cookie();
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void _Init_thread_wait_v2();
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void _Init_thread_notify();
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void _Init_thread_unlock();
    [MethodImplAttribute((System.Runtime.CompilerServices.MethodImplOptions)(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig))]
    [SuppressUnmanagedCodeSecurity]
    extern internal static void _Init_thread_lock();
    /// <summary>
    /// Builds Cognito AWS credentials from the CognitoUser held at offset 32, passing the string at
    /// offset 16 and the region at offset 4. Each call goes through GetCognitoAWSCredentials again.
    /// EnsureDynamoDb and ListFiles both get their service credentials this way.
    /// </summary>
    internal unsafe static Amazon.CognitoIdentity.CognitoAWSCredentials GetAwsCredentials(MrUser* p)
    {
        return GetCognitoUser((gcroot<CognitoUser>*)((byte*)p + 32)).GetCognitoAWSCredentials(GetString((gcroot<string>*)((byte*)p + 16)), GetRegion((gcroot<RegionEndpoint>*)((byte*)p + 4)));
    }
    internal unsafe static string GetDeviceId(MrUser* p)
    {
        // Offset 24 holds the device identifier. GetData returns it for the key "DispId".
        return GetString((gcroot<string>*)((byte*)p + 24));
    }
    [SecuritySafeCritical]
    internal unsafe static Amazon.Extensions.CognitoAuthentication.CognitoUser GetCognitoUser(gcroot<CognitoUser>* p)
    {
        // Each gcroot slot stores a GCHandle as a 32-bit int. The getters rebuild the handle from
        // that int and cast its Target, so the slot must already hold a live handle, and an object
        // of another type in it makes the cast throw.
        return (CognitoUser)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static gcroot<CognitoUser>* SetCognitoUser(gcroot<CognitoUser>* p, Amazon.Extensions.CognitoAuthentication.CognitoUser t)
    {
        // Replaces the Target of the existing handle instead of allocating a new one. The slot
        // keeps its handle value, and the previous object is simply dropped from it.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [SecuritySafeCritical]
    internal unsafe static RegionEndpoint GetRegion(gcroot<RegionEndpoint>* p)
    {
        return (RegionEndpoint)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecuritySafeCritical]
    internal unsafe static string GetString(gcroot<string>* p)
    {
        // Reads the string behind a slot. MrUser uses this for offsets 16, 20, 24 and 28, and the
        // language-support record uses it for its error message.
        return (string)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot<string>* SetString(gcroot<string>* p, string t)
    {
        // Overwrites the string in place. StartServer reports failures by writing the last-error
        // slot at offset 28 this way.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeString(gcroot<string>* p)
    {
        // Frees the handle and writes 0 into the slot so the freed value is not left behind. Call
        // it once per AllocString.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    internal unsafe static void DeleteCharBuffer(msclr.interop.details.char_buffer* p)
    {
        // The buffer's first 32-bit word is the array pointer, which goes back to DeleteArray.
        DeleteArray((void*)*(int*)p);
    }
    internal unsafe static void DestroyAllocator(std.allocator* p)
    {}
    internal unsafe static void DestroyStringBuffer(std._String_val._Bxty* p)
    {}
    internal unsafe static uint MaxStringSize(std.basic_string* p)
    {
        // A fixed limit of 2147483647, whatever string is passed in.
        return 2147483647U;
    }
    internal unsafe static sbyte* AllocateChars(std.allocator* p, uint _Count)
    {
        // A zero count yields null without allocating. Counts of 4096 bytes or more moduleInitialized through the
        // aligned path, and smaller counts use plain @new. The two kinds must therefore be
        // released by matching routines.
        return (sbyte*)(_Count == 0U ? null : _Count >= 4096U ? AllocateAligned(_Count) : @new(_Count));
    }
    internal unsafe static void* AllocateAligned(uint _Bytes)
    {
        // 35 extra bytes leave 31 bytes of slack for rounding up to a 32-byte boundary, plus 4
        // bytes in front of the aligned address to hold the raw pointer.
        uint _Block_size = _Bytes + 35U;
        // The unsigned addition wraps for requests near uint.MaxValue. A sum no larger than the
        // input means overflow, and _Throw_bad_array_new_length() is called instead of allocating
        // too little.
        if (_Block_size <= _Bytes)
        {
            _Throw_bad_array_new_length();
        }
        
        void* _Ptr = @new(_Block_size);
        if (_Ptr != null)
        {
            // Adding 35 and masking with 4294967264 (0xFFFFFFE0) clears the low five bits. For
            // example, a raw pointer of 4096 gives (4096 + 35) & mask = 4128, and the raw 4096 is
            // stored in the 4 bytes at 4124.
            void* _Ptr2 = (void*)(((uint)_Ptr + 35U) & 4294967264U);
            *(int*)((byte*)_Ptr2 - 4) = (int)_Ptr;
            return _Ptr2;
        }
        
        // A null block from @new goes to the invalid-parameter handler instead of being handed
        // back as an address.
        _invalid_parameter_noinfo_noreturn();
        return null;
    }
    internal unsafe static string GetData(MrUser* p, string data, string defData)
    {
        // Maps a key name to one user field. The comparison is ordinal and case-sensitive, so
        // "version" or null falls through to defData.
        if (data == "Empresa")
        {
            return GetString((gcroot<string>*)((byte*)p + 20));
        }
        else if (data == "Version")
        {
            // A fixed build-identification string, returned without reading the user record.
            return "EasyServer_master_2025-06_7a2d0d2.22(2025/06/05 20:30:15)_PROD";
        }
        else if (data == "DispId")
        {
            return GetDeviceId(p);
        }
        else if (data == "ServerUrl")
        {
            return GetServerUrl(p);
        }
        else if (data == "ServerList")
        {
            return GetServerList(p);
        }
        else if (data == "IsLoginOk")
        {
            // The byte at offset 36 is the login flag that ListFiles, GetServerUrl and StartServer
            // also test. Any nonzero value reads as "Ok".
            return *((byte*)p + 36) != 0 ? "Ok" : "Error";
        }
        else if (data == "LastError")
        {
            // Offset 28 holds the last error text. StartServer writes it when it refuses to start.
            return GetString((gcroot<string>*)((byte*)p + 28));
        }
        else if (data == "IsServer")
        {
            // The byte at offset 0 is reported as "True" when nonzero.
            return *(byte*)p != 0 ? "True" : "False";
        }
        else
        {
            return defData;
        }
    }
    internal unsafe static void EnsureDynamoDb(MrUser* p)
    {
        // Only the client slot at offset 60 is checked. The tables at 64 and 68 are loaded right
        // after the client, so after the first successful call all three are reused without new
        // requests.
        if (GetDynamoDbClient((gcroot<AmazonDynamoDBClient>*)((byte*)p + 60)) == null)
        {
            SetDynamoDbClient((gcroot<AmazonDynamoDBClient>*)((byte*)p + 60), new AmazonDynamoDBClient(GetAwsCredentials(p), GetRegion((gcroot<RegionEndpoint>*)((byte*)p + 4))));
            // LoadTable looks up the table's description through the client, so this step talks to
            // the service, and a failure throws into the calling item method's catch.
            SetTable((gcroot<Table>*)((byte*)p + 64), (Table)Table.LoadTable(GetDynamoDbClient((gcroot<AmazonDynamoDBClient>*)((byte*)p + 60)), "mrapp"));
            SetTable((gcroot<Table>*)((byte*)p + 68), (Table)Table.LoadTable(GetDynamoDbClient((gcroot<AmazonDynamoDBClient>*)((byte*)p + 60)), "mrcat"));
        }
    }
    internal unsafe static string InsertItem(MrUser* p, string jSon)
    {
        try
        {
            // Any exception from client or table creation falls into the catch blocks below and
            // comes back as text, not as a thrown error.
            EnsureDynamoDb(p);
            Document item = Document.FromJson(jSon);
            PutItemOperationConfig config = new PutItemOperationConfig();
            Expression condition = new Expression();
            // attribute_not_exists on the key attribute makes the put fail when an item with the
            // same key is already stored, so this call only creates and never overwrites.
            condition.ExpressionStatement = "attribute_not_exists(#ID)";
            condition.ExpressionAttributeNames = new Dictionary<string, string>();
            // #ID is a placeholder that the expression resolves to the attribute "pk".
            condition.ExpressionAttributeNames.Add("#ID", "pk");
            config.ConditionalExpression = condition;
            GetTable((gcroot<Table>*)((byte*)p + 64)).PutItem(item, config);
            return "Ok";
        }
        catch (ConditionalCheckFailedException)
        {
            // A failed condition means the key already exists. It gets a fixed Spanish message,
            // while all other errors return their own exception message.
            return "El elemento ya existe y no puede ser sobrescrito.";
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    internal unsafe static string PutItem(MrUser* p, string jSon)
    {
        try
        {
            EnsureDynamoDb(p);
            // There is no condition here, so an item with the same key is replaced in full.
            // InsertItem is the variant that refuses to overwrite.
            Document item = Document.FromJson(jSon);
            PutItemOperationConfig config = new PutItemOperationConfig();
            GetTable((gcroot<Table>*)((byte*)p + 64)).PutItem(item, config);
            return "Ok";
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    internal unsafe static string UpdateItem(MrUser* p, string jSon)
    {
        try
        {
            EnsureDynamoDb(p);
            // The key attributes are taken from the JSON document itself, so it must contain pk
            // and sk along with the fields to change.
            Document item = Document.FromJson(jSon);
            UpdateItemOperationConfig config = new UpdateItemOperationConfig();
            GetTable((gcroot<Table>*)((byte*)p + 64)).UpdateItem(item, config);
            return "Ok";
        }
        catch (ResourceNotFoundException ex)
        {
            // The Spanish prefix is joined directly to the service message, with no separator.
            return "El elemento a modificar no existe" + ex.Message;
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    internal unsafe static string UpdateCatalogItem(MrUser* p, string jSon)
    {
        try
        {
            EnsureDynamoDb(p);
            Document item = Document.FromJson(jSon);
            UpdateItemOperationConfig config = new UpdateItemOperationConfig();
            // Same flow as UpdateItem, but it targets the table at offset 68 (the second one
            // EnsureDynamoDb loads) instead of offset 64.
            GetTable((gcroot<Table>*)((byte*)p + 68)).UpdateItem(item, config);
            return "Ok";
        }
        catch (ResourceNotFoundException ex)
        {
            return "El elemento a modificar no existe" + ex.Message;
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    internal unsafe static string DeleteItem(MrUser* p, string pk, string sk)
    {
        try
        {
            EnsureDynamoDb(p);
            DeleteItemOperationConfig config = new DeleteItemOperationConfig();
            // pk and sk are cast to Primitive as string key values. DynamoDB accepts a delete of a
            // missing key, so "Ok" does not prove that an item existed.
            GetTable((gcroot<Table>*)((byte*)p + 64))
                .DeleteItem((Primitive)pk, (Primitive)sk, config);
            return "Ok";
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    internal unsafe static string GetItem(MrUser* p, string pk, string sk)
    {
        try
        {
            EnsureDynamoDb(p);
            GetItemOperationConfig config = new GetItemOperationConfig();
            // The hash and range keys are passed as strings, so keys stored as other types will
            // not match.
            Document item = GetTable((gcroot<Table>*)((byte*)p + 64))
                .GetItem((Primitive)pk, (Primitive)sk, config);
            
            if (item == null)
            {
                // A missing item is reported as text, not as null, so callers must compare the
                // returned string.
                return "Elemento no encontrado";
            }
            // A found item comes back as indented JSON.
            return item.ToJsonPretty();
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    internal unsafe static string QueryItems(MrUser* p, int operation, string pk, string sk1, string sk2)
    {
        try
        {
            EnsureDynamoDb(p);
            QueryFilter filter = new QueryFilter();
            // The partition key always uses equality, and only the sort key takes the operator the
            // caller chooses.
            DynamoDBEntry[] pkValues = new DynamoDBEntry[1];
            pkValues[0] = (Primitive)pk;
            
            filter.AddCondition("pk", QueryOperator.Equal, pkValues);
            
            // operation is a raw QueryOperator value. Between is the only operator that takes two
            // sort-key bounds, so it gets a two-element array of sk1 and sk2, and in every other
            // case sk2 is ignored.
            if (operation != (int)QueryOperator.Between)
            {
                DynamoDBEntry[] skValues = new DynamoDBEntry[1];
                skValues[0] = (Primitive)sk1;
                
                filter.AddCondition("sk", (QueryOperator)operation, skValues);
            }
            else
            {
                DynamoDBEntry[] skValues = new DynamoDBEntry[2];
                skValues[0] = (Primitive)sk1;
                skValues[1] = (Primitive)sk2;
                
                filter.AddCondition("sk", QueryOperator.Between, skValues);
            }
            
            ISearch search = GetTable((gcroot<Table>*)((byte*)p + 64)).Query(filter);
            
            List<Document> documents = new List<Document>();
            // Pages are fetched until IsDone, so the whole result set is held in memory before any
            // text is written.
            while (!search.IsDone)
            {
                documents.AddRange(search.GetNextSet());
            }
            
            StringWriter writer = new StringWriter();
            // Builds a JSON array by hand. Two documents give "[", the first document, ","
            // followed by the second, then "]", each followed by a line break.
            writer.WriteLine("[");
            int count = 0;
            List<Document>.Enumerator enumerator = documents.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    Document document = enumerator.Current;
                    // The comma goes before every document except the first, so there is no
                    // trailing comma, and an empty result becomes "[" and "]" on separate lines.
                    if (count > 0)
                    {
                        writer.Write(",");
                    }
                    
                    writer.WriteLine(document.ToJsonPretty());
                    count++;
                }
            }
            finally
            {
                enumerator.Dispose();
            }
            
            writer.WriteLine("]");
            // On any error the catch returns the bare exception message, which is not JSON.
            return writer.ToString();
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    [SecuritySafeCritical]
    internal unsafe static Amazon.DynamoDBv2.DocumentModel.Table GetTable(gcroot<Table>* p)
    {
        // Reads the Table behind a slot. Offsets 64 and 68 of MrUser hold the two tables loaded by
        // EnsureDynamoDb.
        return (Table)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static gcroot<Table>* SetTable(gcroot<Table>* p, Amazon.DynamoDBv2.DocumentModel.Table t)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [SecuritySafeCritical]
    internal unsafe static Amazon.DynamoDBv2.AmazonDynamoDBClient ReadDynamoDbClient(gcroot<AmazonDynamoDBClient>* p)
    {
        // Same read as GetDynamoDbClient.
        return (AmazonDynamoDBClient)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecuritySafeCritical]
    internal unsafe static Amazon.DynamoDBv2.AmazonDynamoDBClient GetDynamoDbClient(gcroot<AmazonDynamoDBClient>* p)
    {
        // Returns null while the slot's handle was allocated with no target, and EnsureDynamoDb
        // treats that null as "not created yet".
        return (AmazonDynamoDBClient)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot<AmazonDynamoDBClient>* SetDynamoDbClient(gcroot<AmazonDynamoDBClient>* p, Amazon.DynamoDBv2.AmazonDynamoDBClient t)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    internal unsafe static uint WriteCallback(void* contents, uint size, uint nmemb, void* userp)
    {
        // libcurl counts a callback's return value as bytes consumed. Returning exactly size times
        // nmemb lets the transfer continue after the chunk is appended to the std::string passed
        // as userp.
        uint bytes = size * nmemb;
        AppendString((std.basic_string*)userp, (sbyte*)contents, bytes);
        return bytes;
    }
    internal unsafe static int DebugCallback(void* handle, curl_infotype type, sbyte* data, uint size, void* userptr)
    {
        // Only informational text and incoming or outgoing headers go to the output stream that
        // userptr points to. Body data and other trace types are dropped, and returning 0 lets the
        // transfer continue.
        switch (type)
        {
        case curl_infotype.CURLINFO_TEXT:
        case curl_infotype.CURLINFO_HEADER_IN:
        case curl_infotype.CURLINFO_HEADER_OUT:
            ostream_write((std.basic_ostream*)userptr, data, size);
            break;
        }
        return 0;
    }
    internal unsafe static void DestroyCurlVerbose(CurlVerbose* p)
    {
        // Offset 80 is where the embedded output string stream starts. Its buffer side is torn
        // down first, then the shared basic_ios base at the same offset.
        DestroyStringStreamFromIos((std.basic_ostringstream*)((byte*)p + 80));
        ios_destroy((std.basic_ios*)((byte*)p + 80));
    }
    internal unsafe static void DestroyStringStream(std.basic_ostringstream* p)
    {
        // Same two steps as DestroyCurlVerbose: first the stream part at offset 80, then its
        // basic_ios base.
        DestroyStringStreamFromIos((std.basic_ostringstream*)((byte*)p + 80));
        ios_destroy((std.basic_ios*)((byte*)p + 80));
    }
    internal unsafe static int PutBackFail(std.basic_stringbuf* p, int _Meta)
    {
        // Implements put-back for a string buffer. _Meta of -1 stands for end-of-file, and the
        // result is -1 when no put-back is possible.
        sbyte* ptr = streambuf_gptr((std.basic_streambuf*)p);
        if (ptr != null && ptr > streambuf_eback((std.basic_streambuf*)p))
        {
            // A step back is allowed when the caller puts back EOF, or the same character that is
            // already there, or when bit 2 of the state word at offset 60 is clear. With that bit
            // set, only an exact match is accepted.
            if (-1 == _Meta || (sbyte)_Meta == *(sbyte*)((int)ptr - 1) || (*(int*)((byte*)p + 60) & 2) == 0)
            {
                // The get pointer moves back one byte. A real character then overwrites that byte,
                // for example putting back 'x' after reading 'y' replaces 'y' in the buffer.
                streambuf_gbump((std.basic_streambuf*)p, -1);
                if (-1 != _Meta)
                {
                    *streambuf_gptr((std.basic_streambuf*)p) = (sbyte)_Meta;
                }
                // Success returns the character, or 0 when EOF was put back, so the -1 below is
                // the only failure value.
                return (_Meta != -1) ? _Meta : 0;
            }
        }
        
        return -1;
    }
    /// <summary>
    /// Assigning a string to itself is a no-op. Without this check, ClearString would clear the
    /// source before CopyString copies from it.
    /// </summary>
    internal unsafe static std.basic_string* AssignString(std.basic_string* p, std.basic_string* _Right)
    {
        if (p == _Right)
        {
            return p;
        }
        
        // Clearing releases the destination's old contents before CopyString fills it from _Right.
        ClearString(p);
        CopyString(p, _Right);
        return p;
    }
    /// <summary>
    /// Resets a string to empty in its small-buffer form: length 0 at offset 16, capacity 15 at
    /// offset 20, and a terminating zero in the first byte of the inline buffer.
    /// </summary>
    internal unsafe static void ResetString(std.basic_string* p)
    {
        *(int*)((byte*)p + 16) = 0;
        *(int*)((byte*)p + 20) = 15;
        *(sbyte*)p = 0;
    }
    internal static int TranslateOpenMode(int _Mode)
    {
        // Converts one set of mode bits into another. Bit 1 clear gives 4, bit 2 clear adds 2, bit
        // 8 is kept as 8, and bit 4 becomes 16. For example, mode 1 gives 2, mode 3 gives 0, mode
        // 2 gives 4 and mode 9 gives 10.
        int state = 0;
        if ((_Mode & 1) == 0)
        {
            state = 4;
        }
        
        if ((_Mode & 2) == 0)
        {
            state |= 2;
        }
        
        if ((_Mode & 8) != 0)
        {
            state |= 8;
        }
        
        if ((_Mode & 4) != 0)
        {
            state |= 16;
        }
        
        return state;
    }
    [SecuritySafeCritical]
    internal unsafe static System.IO.StreamWriter GetStreamWriter(gcroot<StreamWriter>* p)
    {
        // Reads the StreamWriter behind a slot. FreeStreamWriter is the matching release.
        return (StreamWriter)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    internal unsafe static string GetMachineId(PCIdentifier* p)
    {
        // Joins three WMI-derived strings with "|" and hashes them, so the identifier changes
        // whenever any of the three changes. A part with no WMI instance adds an empty string, for
        // example "P||O" when there is no baseboard.
        string processorId = GetProcessorId(p);
        string baseBoardId = GetBaseBoardId(p);
        string osId = GetOsId(p);
        return Sha1Hex(p, processorId + "|" + baseBoardId + "|" + osId);
    }
    internal unsafe static string GetProcessorId(PCIdentifier* p)
    {
        string result = "";
        // Only the first Win32_Processor instance is read. Later processors do not affect the
        // result.
        ManagementObjectCollection.ManagementObjectEnumerator enumerator = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor").Get().GetEnumerator();
        try
        {
            if (enumerator.MoveNext())
            {
                ManagementObject processor = (ManagementObject)enumerator.Current;
                result = processor["ProcessorId"].ToString();
            }
        }
        finally
        {
            enumerator.Dispose();
        }
        return result;
    }
    internal unsafe static string GetBaseBoardId(PCIdentifier* p)
    {
        string result = "";
        ManagementObjectCollection.ManagementObjectEnumerator enumerator = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard").Get().GetEnumerator();
        try
        {
            if (enumerator.MoveNext())
            {
                ManagementObject baseBoard = (ManagementObject)enumerator.Current;
                // Manufacturer, product and serial number are concatenated with no separator.
                result = baseBoard["Manufacturer"].ToString() + baseBoard["Product"].ToString() + baseBoard["SerialNumber"].ToString();
            }
        }
        finally
        {
            enumerator.Dispose();
        }
        return result;
    }
    internal unsafe static string GetOsId(PCIdentifier* p)
    {
        string result = "";
        ManagementObjectCollection.ManagementObjectEnumerator enumerator = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().GetEnumerator();
        try
        {
            if (enumerator.MoveNext())
            {
                ManagementObject os = (ManagementObject)enumerator.Current;
                // Caption and serial number of the first Win32_OperatingSystem instance,
                // concatenated with no separator.
                result = os["Caption"].ToString() + os["SerialNumber"].ToString();
            }
        }
        finally
        {
            enumerator.Dispose();
        }
        return result;
    }
    internal unsafe static string Sha1Hex(PCIdentifier* p, string input)
    {
        // SHA-1 over the UTF-8 bytes gives 20 bytes, written as 40 lowercase hex characters.
        byte[] hash = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(input));
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            // "x2" always writes two lowercase digits, so a byte of 10 becomes "0a" and the output
            // length stays fixed.
            builder.Append(hash[i].ToString("x2"));
        }
        
        return builder.ToString();
    }
    internal unsafe static string ExecuteBatch(DynamoDbBatchWrite* p)
    {
        // p is used directly as the gcroot slot, since the batch object is only that one 4-byte
        // slot.
        try
        {
            // Execute sends every document queued by DynamoDb_BatchWrite_AddDocument. Either kind
            // of failure comes back as its message, and "Ok" only when no exception was raised.
            GetBatchWrite((gcroot<DocumentBatchWrite>*)p).Execute();
            return "Ok";
        }
        catch (AmazonDynamoDBException ex)
        {
            return ex.Message;
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }
    /// <summary>
    /// Returns the batch object's address as an int, which the caller passes back to AddDocument,
    /// Execute and Free. 0 means the 4-byte allocation failed.
    /// </summary>
    internal unsafe static int DynamoDb_BatchWrite_Create()
    {
        DynamoDbBatchWrite* ptr = (DynamoDbBatchWrite*)@new(4);
        bool constructed = false;
        DynamoDbBatchWrite* result;
        try
        {
            if (ptr != null)
            {
                result = ConstructDynamoDbBatchWrite(ptr);
            }
            else
            {
                result = null;
            }
            constructed = true;
        }
        finally
        {
            // constructed is still false only if the constructor threw. In that case the raw block
            // is deleted here, with the same size it was allocated with, before the exception
            // moves on.
            if (!constructed)
            {
                delete((void*)ptr, 4u);
            }
        }
        return (int)result;
    }
    internal unsafe static void DynamoDb_BatchWrite_Free(int p)
    {
        // A 0 handle is ignored. Otherwise the GCHandle is freed before the 4-byte block that
        // holds it is deleted, so the handle value is read while the memory is still valid.
        if (p != 0)
        {
            FreeBatchWrite((gcroot<DocumentBatchWrite>*)p);
            delete((void*)p, 4u);
        }
    }
    internal unsafe static void DynamoDb_BatchWrite_AddDocument(int p, sbyte* json)
    {
        // json is read as a null-terminated native string and parsed into a Document, and a parse
        // error propagates to the caller.
        Document document = Document.FromJson(new string(json));
        GetBatchWrite((gcroot<DocumentBatchWrite>*)p).AddDocumentToPut(document);
    }
    [SecuritySafeCritical]
    internal unsafe static Amazon.DynamoDBv2.DocumentModel.DocumentBatchWrite GetBatchWrite(gcroot<DocumentBatchWrite>* p)
    {
        // Reads the batch writer behind a slot, which must have been filled by SetBatchWrite after
        // AllocBatchWrite.
        return (DocumentBatchWrite)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static gcroot<DocumentBatchWrite>* SetBatchWrite(gcroot<DocumentBatchWrite>* p, Amazon.DynamoDBv2.DocumentModel.DocumentBatchWrite t)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static void FreeBatchWrite(gcroot<DocumentBatchWrite>* p)
    {
        // Frees the handle and zeroes the slot. DynamoDb_BatchWrite_Free calls this before
        // deleting the block.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static gcroot<DocumentBatchWrite>* AllocBatchWrite(gcroot<DocumentBatchWrite>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static void FreeStreamWriter(gcroot<StreamWriter>* p)
    {
        // Frees the handle and zeroes the slot. As with the other Free helpers, call it once,
        // after the last Get.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeTable(gcroot<Table>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeDynamoDbClient(gcroot<AmazonDynamoDBClient>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeServerInfo(gcroot<ServerInfoResponse3>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<ServerInfoResponse3>* AllocServerInfo(gcroot<ServerInfoResponse3>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeHandleZ(z* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static z* AllocHandleZ(z* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeHandleAa(aa* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static aa* AllocHandleAa(aa* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot<object>* SetServerInstance(gcroot<object>* p, object t)
    {
        // Stores the server object that GetSasToken, AddRoute, GetRoutesInfo and StartServer call
        // into through reflection.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeServerInstance(gcroot<object>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<object>* AllocServerInstance(gcroot<object>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [SecuritySafeCritical]
    internal unsafe static System.Type ReadServerType(gcroot<Type>* p)
    {
        // Same read as GetServerType.
        return (Type)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static gcroot<Type>* SetServerType(gcroot<Type>* p, System.Type t)
    {
        // Stores the Type whose methods are looked up by name for the reflection calls at offsets
        // 40 and 44.
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeServerType(gcroot<Type>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<Type>* AllocServerType(gcroot<Type>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeCognitoUser(gcroot<CognitoUser>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<CognitoUser>* AllocCognitoUser(gcroot<CognitoUser>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeRegion(gcroot<RegionEndpoint>* p)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    internal unsafe static void ResizeString(std.basic_string* p, uint _New_size, sbyte _Ch)
    {
        // The current length is the 32-bit value at offset 16.
        uint size = (uint)(*(int*)((byte*)p + 16));
        // Shrinking only moves the length and writes a terminating zero. For example, length 10
        // resized to 4 sets the length to 4 and byte 4 to 0, without freeing storage.
        if (_New_size <= size)
        {
            *(int*)((byte*)p + 16) = (int)_New_size;
            *((sbyte*)StringChars((std._String_val*)p) + _New_size) = 0;
        }
        else
        {
            // Growing appends the difference as copies of _Ch. For example, length 10 resized to
            // 12 appends two _Ch.
            AppendString(p, _New_size - size, _Ch);
        }
    }
    internal unsafe static string GetSasToken(MrUser* p, string name, string path)
    {
        // Reads the server list stored at offset 56. The entry is matched by exact Name, and null
        // entries are skipped.
        ServerInfoResponse3 serverInfo = GetServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56));
        ServerData3 server = null;
        List<ServerData3>.Enumerator enumerator = serverInfo.Servers.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                ServerData3 candidate = enumerator.Current;
                if (candidate != null && candidate.Name == name)
                {
                    server = candidate;
                    break;
                }
            }
        }
        finally
        {
            enumerator.Dispose();
        }
        
        // An unknown name prints a message and returns an empty string, which is the only case
        // that returns empty.
        if (server == null)
        {
            Console.WriteLine("Error: No se encontró el servidor con el nombre especificado.");
            return "";
        }
        
        string token = GetServerType((gcroot<Type>*)((byte*)p + 40))
            .GetMethod("GenerateSasToken")
            .Invoke(GetServerInstance((gcroot<object>*)((byte*)p + 44)), new object[3] { server.Url + path, "rmsas", server.Rmsas })
            .ToString();
        Console.WriteLine("Token SAS generado");
        return token;
    }
    [SecuritySafeCritical]
    internal unsafe static ServerInfoResponse3 GetServerInfo(gcroot<ServerInfoResponse3>* p)
    {
        return (ServerInfoResponse3)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecuritySafeCritical]
    internal unsafe static object GetServerInstance(gcroot<object>* p)
    {
        return ((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [SecuritySafeCritical]
    internal unsafe static System.Type GetServerType(gcroot<Type>* p)
    {
        return (Type)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    internal unsafe static string ListFiles(MrUser* p, string key)
    {
        List<Entrada> entries = new List<Entrada>();
        try
        {
            // Refuses to list before login. The exception is caught below and comes back as its
            // message.
            if (*((byte*)p + 36) == 0)
            {
                throw new System.Exception("El usuario no esta autentificado");
            }
            // A new S3 client is created on every call, using the user's Cognito credentials and
            // region.
            AmazonS3Client client = new AmazonS3Client(GetAwsCredentials(p), GetRegion((gcroot<RegionEndpoint>*)((byte*)p + 4)));
            ListObjectsV2Request request = new ListObjectsV2Request();
            request.BucketName = "mrapp";
            // The prefix is the company string from offset 20, a slash, then key. For company
            // "ABC" and key "docs", the prefix is "ABC/docs", prefixLen is 4, and the object
            // "ABC/docs/a.txt" is listed as "docs/a.txt".
            request.Prefix = string.Format("{0}/{1}", GetString((gcroot<string>*)((byte*)p + 20)), key);
            int prefixLen = GetString((gcroot<string>*)((byte*)p + 20)).Length + 1;
            ListObjectsV2Response response = null;
            do
            {
                response = client.ListObjectsV2(request);
                // A response with no object list counts as an empty page, not as a null.
                foreach (Amazon.S3.Model.S3Object s3Object in response.S3Objects ?? new List<Amazon.S3.Model.S3Object>())
                {
                    Entrada entry = new Entrada();
                    entry.name = s3Object.Key.Substring(prefixLen);
                    // The "s" format gives sortable local-style text such as 2000-01-02T03:04:05,
                    // with no time zone.
                    entry.modified = s3Object.LastModified.Value.ToString("s");
                    entry.size = s3Object.Size.Value.ToString();
                    entry.etag = s3Object.ETag;
                    entries.Add(entry);
                }
                
                // Each page's continuation token feeds the next request, and the loop ends once
                // the response is no longer truncated.
                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response.IsTruncated == true);
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
        
        // Serialization happens only after every page was read, so an error part-way returns the
        // message and none of the entries collected so far.
        return JsonConvert.SerializeObject(entries);
    }
    internal unsafe static string GetServerList(MrUser* p)
    {
        // Returns "[]" when the info object or its Servers list is null.
        if (ReadServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56)) != null && GetServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56)).Servers != null)
        {
            var servers = new List<Dictionary<string, string>>();
            List<ServerData3>.Enumerator enumerator = GetServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56)).Servers.GetEnumerator();
            try
            {
                if (enumerator.MoveNext())
                {
                    do
                    {
                        ServerData3 server = enumerator.Current;
                        if (server != null)
                        {
                            Dictionary<string, string> entry = new Dictionary<string, string>();
                            // Null names and URLs are replaced with placeholders. For example, a
                            // server with no name and URL "u" becomes
                            // {"nombre":"Unnamed","url":"u"}, and null entries are left out.
                            entry["nombre"] = server.Name == null ? "Unnamed" : server.Name;
                            entry["url"] = server.Url == null ? "NoUrl" : server.Url;
                            servers.Add(entry);
                        }
                    }
                    while (enumerator.MoveNext());
                }
            }
            finally
            {
                enumerator.Dispose();
            }
            return JsonConvert.SerializeObject(servers);
        }
        return "[]";
    }
    internal unsafe static string GetServerUrl(MrUser* p)
    {
        // An empty string stands for "not logged in". After login the URL of the server info
        // stored at offset 56 is returned.
        if (*((byte*)p + 36) == 0)
        {
            return "";
        }
        return GetServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56)).ServerInfo.Url;
    }
    internal unsafe static string AddRoute(MrUser* p, string method, string path, string clsName, string methName, string jsd)
    {
        // Forwards the route definition to the server object's AddRoute through reflection and
        // returns its result as a string.
        return (string)GetServerType((gcroot<Type>*)((byte*)p + 40)).GetMethod("AddRoute")
            .Invoke(GetServerInstance((gcroot<object>*)((byte*)p + 44)), new object[5] { method, path, clsName, methName, jsd });
    }
    internal unsafe static string GetRoutesInfo(MrUser* p, int tipo)
    {
        // tipo is passed boxed as the only argument to the server object's GetRoutesInfo.
        return (string)GetServerType((gcroot<Type>*)((byte*)p + 40)).GetMethod("GetRoutesInfo").Invoke(GetServerInstance((gcroot<object>*)((byte*)p + 44)), new object[1] { tipo });
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool StartServer(MrUser* p, string RedirectTo)
    {
        // Without login, the reason goes into the last-error slot at offset 28, which GetData
        // exposes as "LastError".
        if (*((byte*)p + 36) == 0)
        {
            SetString((gcroot<string>*)((byte*)p + 28), "No esta autentificado");
            return false;
        }
        
        ServerInfoResponse3 serverInfo = GetServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56));
        if (serverInfo.ServerInfo != null)
        {
            // A server start is tried only when ServerInfo exists and has a non-empty URL. The
            // bool that the server object's start method returns is passed straight to the caller.
            if (serverInfo.ServerInfo.Url != "")
            {
                return (bool)GetServerType((gcroot<Type>*)((byte*)p + 40))
                    .GetMethod("LevantaServidor3")
                    .Invoke(GetServerInstance((gcroot<object>*)((byte*)p + 44)), new object[4]
                    {
                        serverInfo.ServerInfo.Url,
                        "rmsal",
                        serverInfo.ServerInfo.Rmsal,
                        RedirectTo
                    });
            }
        }
        
        // Missing or empty server info gives a fixed message in the last-error slot and a false
        // result.
        SetString((gcroot<string>*)((byte*)p + 28), "Este equipo no esta configurado para ser un servidor");
        return false;
    }
    [SecuritySafeCritical]
    internal unsafe static ServerInfoResponse3 ReadServerInfo(gcroot<ServerInfoResponse3>* p)
    {
        // Same read as GetServerInfo. GetServerList uses it for its null check before reading
        // Servers.
        return (ServerInfoResponse3)((System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p)).Target;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot<ServerInfoResponse3>* SetServerInfo(gcroot<ServerInfoResponse3>* p, ServerInfoResponse3 t)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    internal unsafe static string HashValue(MrUser* p, string value)
    {
        // MD5 over the UTF-8 bytes gives 16 bytes, which Base64 writes as 24 characters ending in
        // "==".
        return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Assert, UnmanagedCode = true)]
    internal unsafe static int TerminateFilter(_EXCEPTION_POINTERS* pExPtrs)
    {
        // Reads the exception record pointer, which is the first field of the exception pointers
        // structure.
        EHExceptionRecord* ptr = *(EHExceptionRecord**)pExPtrs;
        
        // Records whose code differs from this constant return 0, which leaves them to other
        // handlers.
        if (*(int*)ptr != -529697949)
        {
            return 0;
        }
        
        *(EHExceptionRecord**)__current_exception() = ptr;
        *(void**)__current_exception_context() = *(void**)((byte*)pExPtrs + 4);
        terminate();
        return 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static System.ValueType GetLockGCHandle()
    {
        // Boxes the GCHandle rebuilt from lockHandle, or returns null when no lock exists.
        return (lockHandle != null) ? (ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(new IntPtr(lockHandle)) : null;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetLock(object value)
    {
        // lockHandle is cleared first, so only the handle allocated for value is recorded
        // afterward.
        lockHandle = null;
        AllocLockHandle(value);
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockRef()
    {
        if (!IsLockInitialized())
        {
            // The first reference creates the lock object and resets the count, so the increment
            // below leaves the count at 1.
            SetLock(new object());
            lockRefCount = 0;
        }
        
        lockRefCount++;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLockRef()
    {
        lockRefCount--;
        // When the last reference goes, the lock handle is freed, and a later AddLockRef creates a
        // new lock object.
        if (lockRefCount == 0)
        {
            FreeLockHandle();
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        // Enters the monitor of the shared lock object. ExitLock must run on the same thread to
        // leave it.
        Monitor.Enter(GetLockObject());
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool result = false;
        // Returns false without blocking when no lock object exists, and callers then skip the
        // guarded work.
        if (IsLockInitialized())
        {
            EnterLock();
            result = true;
        }
        return result;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            ExitLock();
            result = true;
        }
        return result;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitLock()
    {
        // Adds a reference and reports whether a lock object now exists. Each true result needs a
        // matching TermLock.
        AddLockRef();
        return IsLockInitialized();
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void TermLock()
    {
        ReleaseLockRef();
    }
    [SecurityCritical]
    internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, void*** __ponexitend_e, void*** __ponexitbegin_e)
    {
        delegate*<void> result = null;
        // A null function is rejected at once with -1.
        if (func == null)
        {
            return -1;
        }
        
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    // Both ends are decoded first. Their byte distance divided by 4 is the number
                    // of entries already stored.
                    void** begin = (void**)DecodePointer(*__ponexitbegin_e);
                    void** end = (void**)DecodePointer(*__ponexitend_e);
                    int usedBytes = (int)((byte*)end - (byte*)begin);
                    // The table is full when the stored entries reach the capacity. For example,
                    // with capacity 32 and 32 entries (128 bytes), 31 < 32 triggers growth.
                    if (*__pexit_list_size - 1 < (uint)usedBytes >> 2)
                    {
                        try
                        {
                            uint bytes = *__pexit_list_size * 4;
                            // Growth roughly doubles the block but adds at most 2048 bytes. For
                            // example, 32 slots (128 bytes) grow to 256 bytes and 64 slots, while
                            // 1000 slots (4000 bytes) grow by 2048 bytes to 1512 slots.
                            uint extraBytes = ((bytes < 2048) ? bytes : 2048);
                            System.IntPtr block = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(bytes + extraBytes)));
                            // The end pointer is rebuilt from the new block and the saved byte
                            // distance, because ReAllocHGlobal may move the block.
                            end = (void**)((byte*)block.ToPointer() + usedBytes);
                            begin = (void**)block.ToPointer();
                            uint size = *__pexit_list_size;
                            uint extraSlots = ((size < 512) ? size : 512);
                            *__pexit_list_size = size + extraSlots;
                        }
                        catch (System.OutOfMemoryException)
                        {
                            // If the larger request fails, the fallback grows by just two slots (8
                            // bytes). If that also fails, the outer catch leaves result null and
                            // the call returns -1.
                            System.IntPtr block = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4 + 8)));
                            end = (void**)((byte*)end + ((byte*)block.ToPointer() - (byte*)begin));
                            begin = (void**)block.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 2;
                        }
                    }
                    *end = (void*)func;
                    end++;
                    result = func;
                    *__ponexitbegin_e = (void**)EncodePointer(begin);
                    *__ponexitend_e = (void**)EncodePointer(end);
                }
                catch (System.OutOfMemoryException)
                {
                }
            }
            finally
            {
                TryExitLock();
            }
        }
        // -1 means nothing was registered: no lock, or memory could not be grown.
        if (result == null)
        {
            return -1;
        }
        
        return 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (InitLock())
        {
            // The first block is 128 bytes, which gives 32 pointer slots. Begin and end start
            // equal, so the table is empty.
            System.IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_m = (void**)EncodePointer(block.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32u;
            result = 1;
        }
        
        // 1 only when the lock could be set up. Without it the table is not created and 0 is
        // returned.
        return result;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        // Same setup as _initatexit_m, but for the per-app-domain table. It returns 1 even when
        // InitLock fails and no table is created.
        if (InitLock())
        {
            System.IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }
    internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
    {
        // Raises a load failure that keeps both the original exception and the one thrown while
        // cleaning up after it.
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }
    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }
    internal static void RegisterModuleUninitializer(System.EventHandler handler)
    {
        // The handler is added to the module uninitializer. RegisterUnloadEvents uses this for
        // DomainUnload.
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }
    [SecuritySafeCritical]
    internal unsafe static System.Guid ToGuid(_GUID* guid)
    {
        // Reads the 16-byte native GUID layout: a 32-bit value, two 16-bit values, then eight
        // single bytes at offsets 8 through 15.
        return new Guid(*(uint*)guid, *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Reasons 0 and 1 return false, and every other value returns true.
        switch (__scrt_native_dllmain_reason)
        {
        case 2u:
        case 3u:
        case 4u:
            return true;
        case 0u:
        case 1u:
            return false;
        default:
            return true;
        }
    }
    [SecuritySafeCritical]
    internal unsafe static int DefaultDomainNoop(void* cookie)
    {
        // Does no real work and returns 0. GC.KeepAlive on a constant only keeps the body from
        // being empty.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True if the app domain still needs initializing, or if the process does and native
        // startup has not begun.
        return (CanInitializeAppDomain() && !appDomainInitialized) || (CanInitializeProcess() && !processInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_not_initialized);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetInitializedFlag()
    {
        // Returns the module's initialized flag as is.
        return moduleInitialized;
    }
    internal static void ResetUninitializeRegistered()
    {
        uninitializeRegistered = 0;
    }
    internal static void ResetUninitializeDone()
    {
        uninitializeDone = 0;
    }
    internal static void ResetDefaultDomainFlag()
    {
        isDefaultDomain = false;
    }
    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = CrtImplementationDetails.Progress.NotStarted;
    }
    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = CrtImplementationDetails.Progress.NotStarted;
    }
    internal static void ResetVtablesProgress()
    {
        vtablesProgress = CrtImplementationDetails.Progress.NotStarted;
    }
    internal static void ResetNativeProgress()
    {
        nativeProgress = CrtImplementationDetails.Progress.NotStarted;
    }
    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* p)
    {
        // Sets the message reported if this stage fails, then runs the no-op in the default
        // domain.
        SetString((gcroot<string>*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        CallDefaultDomainNoop();
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal unsafe static void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* p)
    {
        // The stage message is set before the handler is registered, so a failure here names this
        // stage.
        SetString((gcroot<string>*)p, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }
    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }
    [SecurityCritical]
    internal unsafe static int DomainExitCallback(void* cookie)
    {
        // After the exit callbacks run, the app-domain flag is cleared. Native teardown through
        // _cexit happens only if native startup had completed, and it resets the native startup
        // state so a later load starts over.
        _exit_callback();
        appDomainInitialized = false;
        if (nativeInitialized)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_not_initialized;
            nativeInitialized = false;
        }
        processInitialized = false;
        return 0;
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void DomainUnload(object A_0, System.EventArgs A_1)
    {
        // Runs only when registration happened, and the exchange lets a single caller through. The
        // reference count is decremented before the exit callbacks, and only the last reference
        // tears down the default domain.
        if (uninitializeRegistered != 0 && Interlocked.Exchange(ref uninitializeDone, 1) == 0)
        {
            bool lastReference = Interlocked.Decrement(ref moduleRefCount) == 0;
            RunAppExitCallbacks();
            if (lastReference)
            {
                UninitializeDefaultDomain();
            }
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* p, System.Exception innerException)
    {
        try
        {
            // Undoes the reference that InitializeLanguageSupport added, with the same order of
            // steps as DomainUnload.
            bool lastReference = Interlocked.Decrement(ref moduleRefCount) == 0;
            RunAppExitCallbacks();
            if (lastReference)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (System.Exception ex)
        {
            // A failure during cleanup is wrapped together with the load failure that caused it,
            // so neither is lost.
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }
    [SecurityCritical]
    internal unsafe static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* p)
    {
        // Allocates the handle for the error-message string stored in the language-support record.
        AllocString((gcroot<string>*)p);
        return p;
    }
    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* p)
    {
        // Releases that message handle. Calling it twice is not supported.
        FreeString((gcroot<string>*)p);
    }
    [System.Diagnostics.DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* p)
    {
        // The counter increment sits in a finally of a constrained region so it cannot be
        // interrupted halfway. referenceAdded then tells the catch blocks whether Cleanup must undo
        // it.
        bool referenceAdded = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Sets the default failure text. Later stages overwrite it with their own message, and
            // the catch blocks throw whichever text was set last.
            SetString((gcroot<string>*)p, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref moduleRefCount);
                referenceAdded = true;
            }
            // The startup stages run here. Any throw from them reaches the catches with
            // referenceAdded already true.
            RunStartupStages(p);
        }
        catch (System.Exception ex)
        {
            if (referenceAdded)
            {
                Cleanup(p, ex);
            }
            // Cleanup runs first and may itself throw a nested load exception. Otherwise the load
            // failure is thrown with the current stage message.
            ThrowModuleLoadException(GetString((gcroot<string>*)p), ex);
        }
        catch
        {
            if (referenceAdded)
            {
                Cleanup(p, null);
            }
            ThrowModuleLoadException(GetString((gcroot<string>*)p), null);
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<string>* AllocString(gcroot<string>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    internal static System.ModuleHandle GetThisModuleHandle()
    {
        // The module handle is taken from a type defined in this module, so tokens resolve against
        // this module's metadata.
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        // Treats the pointer value as a metadata method token and resolves it in this module. The
        // returned pointer is the method's native entry point.
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }
}
