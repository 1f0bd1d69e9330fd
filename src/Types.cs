using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Native object fields that hold one managed object each, as a GCHandle stored in a 4-byte int.
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct gcroot<T> { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct aa { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct z { }

[StructLayout(LayoutKind.Sequential, Size = 72)] internal struct MrUser { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct PCIdentifier { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct DynamoDbBatchWrite { }
// A string stream (std.basic_ostringstream) that collects libcurl's trace.
[StructLayout(LayoutKind.Sequential, Size = 96)] internal struct CurlVerbose { }

internal enum CURLcode
{
    CURLE_OK = 0,
    CURLE_UNSUPPORTED_PROTOCOL = 1,
    CURLE_FAILED_INIT = 2,
    CURLE_URL_MALFORMAT = 3,
    CURLE_COULDNT_RESOLVE_HOST = 6,
    CURLE_COULDNT_CONNECT = 7,
    CURLE_HTTP_RETURNED_ERROR = 22,
    CURLE_WRITE_ERROR = 23,
    CURLE_OPERATION_TIMEDOUT = 28,
    CURLE_FILE_COULDNT_READ_FILE = 37,
    CURLE_GOT_NOTHING = 52,
}

internal enum curl_infotype
{
    CURLINFO_TEXT = 0,
    CURLINFO_HEADER_IN = 1,
    CURLINFO_HEADER_OUT = 2,
    CURLINFO_DATA_IN = 3,
    CURLINFO_DATA_OUT = 4,
    CURLINFO_SSL_DATA_IN = 5,
    CURLINFO_SSL_DATA_OUT = 6,
}

[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _GUID { }
// Exception record pointer, then context record pointer.
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _EXCEPTION_POINTERS { }
// Starts with the exception code; C++ exceptions carry 0xE06D7363.
[StructLayout(LayoutKind.Sequential, Size = 64)] internal struct EHExceptionRecord { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct __std_exception_data { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _s__ThrowInfo { }

internal enum __scrt_native_startup_state
{
    __scrt_native_startup_not_initialized = 0,
    __scrt_native_startup_initializing = 1,
    __scrt_native_startup_initialized = 2,
}

internal class ServerData3
{
    public string Name;
    public string Url;
    public string Rmsas;
    public string Rmsal;
}

internal class ServerInfoResponse3
{
    public ServerData3 ServerInfo;
    public List<ServerData3> Servers;
}

internal class Entrada
{
    public string name;
    public string modified;
    public string size;
    public string etag;
}

namespace std
{
    // Native string: 16-byte inline buffer (or the heap pointer), length at 16, capacity at 20.
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct basic_string { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _String_val
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _Bxty { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 1)] internal struct allocator { }
    // Output stream, ios part, stream buffer, string stream and string buffer (see stubs/native.c).
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct basic_ostream { }
    [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct basic_ios { }
    [StructLayout(LayoutKind.Sequential, Size = 48)] internal struct basic_streambuf { }
    [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct basic_ostringstream { }
    [StructLayout(LayoutKind.Sequential, Size = 64)] internal struct basic_stringbuf { }
}

namespace msclr.interop.details
{
    // A char buffer: its native pointer as a 4-byte int.
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct char_buffer { }
}

namespace CrtImplementationDetails
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished,
    }

    // Holds the handle of the message of the start-up stage in progress.
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct LanguageSupport { }

    [Serializable]
    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message) { }
        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal Exception NestedException { get; }

        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    /// <summary>
    /// Runs the registered handlers, newest first, when the domain unloads or the process exits.
    /// </summary>
    internal sealed class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += Run;
            AppDomain.CurrentDomain.ProcessExit += Run;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        private void Run(object sender, EventArgs e)
        {
            lock (handlers)
            {
                while (handlers.Count > 0)
                {
                    handlers.Pop()(sender, e);
                }
            }
        }
    }

    internal class ThisModule { }
}
