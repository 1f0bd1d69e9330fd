using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.Extensions.CognitoAuthentication;
using Newtonsoft.Json;

internal partial class Module1 {
    // Process exit list: encoded begin and end, and its size in 4-byte slots.
    internal static unsafe void** __onexitbegin_m;
    internal static unsafe void** __onexitend_m;
    internal static uint __exit_list_size_m;
    // Per-domain and per-process start-up done, native runtime started, loaded references, module ready.
    internal static bool appDomainInitialized;
    internal static bool processInitialized;
    internal static bool nativeInitialized;
    internal static int moduleRefCount;
    internal static bool moduleInitialized;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    private static unsafe readonly CurlWriteFunction writeFunction = WriteCallback;
    private static unsafe readonly CurlDebugFunction debugFunction = DebugCallback;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate uint CurlWriteFunction(void* contents, uint size, uint nmemb, void* userp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int CurlDebugFunction(void* handle, curl_infotype type, sbyte* data, uint size, void* userptr);

    [DllImport("libcurl", CallingConvention=CallingConvention.Cdecl)]
    extern internal static unsafe CURLcode curl_easy_setopt(void* p0, int p1, void* p2);

    /// <summary>
    /// The module constructor: the library starts once, when it is first used. The start-up
    /// variables get their initial values first.
    /// </summary>
    static Module1()
    {
        StartModule();
    }
    internal unsafe static void StartModule()
    {
        ResetUninitializeRegistered();
        ResetUninitializeDone();
        ResetDefaultDomainFlag();
        ResetPerAppDomainProgress();
        ResetPerProcessProgress();
        ResetVtablesProgress();
        ResetNativeProgress();
        CrtImplementationDetails.LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            InitializeLanguageSupport(&languageSupport);
        }
        finally
        {
            DestroyLanguageSupport(&languageSupport);
        }
    }
    /// <summary>
    /// The start-up stages, each storing its failure message before it runs.
    /// </summary>
    internal unsafe static void RunStartupStages(CrtImplementationDetails.LanguageSupport* p)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        SetString((gcroot<string>*)p, "The C++ module failed to load during vtable initialization.\n");
        vtablesProgress = CrtImplementationDetails.Progress.Started;
        vtablesProgress = CrtImplementationDetails.Progress.Finished;
        if (isDefaultDomain)
        {
            InitializeDefaultDomain(p);
        }
        SetString((gcroot<string>*)p, "The C++ module failed to load during native initialization.\n");
        nativeProgress = CrtImplementationDetails.Progress.Started;
        if (CanInitializeProcess() && !processInitialized)
        {
            if (__scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_initializing)
            {
                throw new InvalidOperationException("Native initialization is already in progress.");
            }
            // The module has no native initializers of its own; the native runtime counts as started.
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_initializing;
            nativeInitialized = true;
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_initialized;
        }
        nativeProgress = CrtImplementationDetails.Progress.Finished;
        SetString((gcroot<string>*)p, "The C++ module failed to load during process initialization.\n");
        perProcessProgress = CrtImplementationDetails.Progress.Started;
        if (CanInitializeProcess() && !processInitialized)
        {
            processInitialized = _initatexit_m() != 0;
        }
        perProcessProgress = CrtImplementationDetails.Progress.Finished;
        SetString((gcroot<string>*)p, "The C++ module failed to load during appdomain initialization.\n");
        perAppDomainProgress = CrtImplementationDetails.Progress.Started;
        if (CanInitializeAppDomain() && !appDomainInitialized)
        {
            appDomainInitialized = _initatexit_app_domain() != 0;
        }
        perAppDomainProgress = CrtImplementationDetails.Progress.Finished;
        RegisterUnloadEvents(p);
        uninitializeRegistered = 1;
        moduleInitialized = true;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CanInitializeAppDomain()
    {
        // Per-domain start-up is possible while the domain is not being unloaded.
        return !AppDomain.CurrentDomain.IsFinalizingForUnload();
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CanInitializeProcess()
    {
        // Native and per-process start-up happen in the default domain.
        return AppDomain.CurrentDomain.IsDefaultAppDomain();
    }
    internal unsafe static void CallDefaultDomainNoop()
    {
        // Under Mono the current domain is the default one, so the call runs here.
        DefaultDomainNoop(null);
    }
    internal unsafe static void UninitializeDefaultDomain()
    {
        DomainExitCallback(null);
    }
    internal unsafe static void _exit_callback()
    {
        RunExitList(__onexitbegin_m, __onexitend_m);
        __onexitend_m = __onexitbegin_m;
    }
    internal unsafe static void _app_exit_callback()
    {
        RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
        __onexitend_app_domain = __onexitbegin_app_domain;
    }
    /// <summary>
    /// Calls the functions of an exit list, newest first.
    /// </summary>
    internal unsafe static void RunExitList(void** begin, void** end)
    {
        void** first = (void**)DecodePointer(begin);
        for (void** ptr = (void**)DecodePointer(end); ptr > first; )
        {
            ptr--;
            ((delegate*<void>)*ptr)();
        }
    }
    [SecurityCritical]
    internal unsafe static void AllocLockHandle(object value)
    {
        lockHandle = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(value)).ToPointer();
    }
    [SecurityCritical]
    internal static object GetLockObject()
    {
        System.ValueType handle = GetLockGCHandle();
        return (handle != null) ? ((System.Runtime.InteropServices.GCHandle)handle).Target : null;
    }
    [SecurityCritical]
    internal unsafe static void FreeLockHandle()
    {
        ((System.Runtime.InteropServices.GCHandle)GetLockGCHandle()).Free();
        lockHandle = null;
    }
    /// <summary>
    /// The batch constructor: a batch write on table "mrapp" through the default AWS client.
    /// </summary>
    internal unsafe static DynamoDbBatchWrite* ConstructDynamoDbBatchWrite(DynamoDbBatchWrite* p)
    {
        AllocBatchWrite((gcroot<DocumentBatchWrite>*)p);
        SetBatchWrite((gcroot<DocumentBatchWrite>*)p, (DocumentBatchWrite)((Table)Table.LoadTable(new AmazonDynamoDBClient(), "mrapp")).CreateBatchWrite());
        return p;
    }
    /// <summary>
    /// The string's characters: the inline buffer while the capacity is 15, else the heap buffer.
    /// </summary>
    internal unsafe static sbyte* StringChars(std._String_val* p)
    {
        return *(uint*)((byte*)p + 20) > 15U ? *(sbyte**)p : (sbyte*)p;
    }
    internal static void _Throw_bad_array_new_length()
    {
        throw new OverflowException("bad array new length");
    }
    internal unsafe static void DeallocateChars(sbyte* _Ptr, uint _Count)
    {
        // Matches AllocateChars: the aligned path keeps the raw pointer 4 bytes below.
        delete(_Count >= 4096U ? (void*)*(int*)(_Ptr - 4) : _Ptr, _Count);
    }
    /// <summary>
    /// Makes room for _Size characters and the terminator, keeping the text; returns the characters.
    /// </summary>
    internal unsafe static sbyte* GrowString(std.basic_string* p, uint _Size)
    {
        uint capacity = *(uint*)((byte*)p + 20);
        if (_Size > capacity)
        {
            if (_Size > MaxStringSize(p))
            {
                throw new ArgumentOutOfRangeException(nameof(_Size), "string too long");
            }
            uint newCapacity = Math.Max(_Size | 15U, capacity + capacity / 2);
            sbyte* ptr = AllocateChars(null, newCapacity + 1);
            memmove(ptr, StringChars((std._String_val*)p), *(uint*)((byte*)p + 16) + 1);
            if (capacity > 15U)
            {
                DeallocateChars(*(sbyte**)p, capacity + 1);
            }
            *(sbyte**)p = ptr;
            *(uint*)((byte*)p + 20) = newCapacity;
        }
        return StringChars((std._String_val*)p);
    }
    /// <summary>
    /// Appends _Count characters from _Ptr.
    /// </summary>
    internal unsafe static std.basic_string* AppendString(std.basic_string* p, sbyte* _Ptr, uint _Count)
    {
        uint size = *(uint*)((byte*)p + 16);
        sbyte* chars = GrowString(p, size + _Count);
        memmove(chars + size, _Ptr, _Count);
        *(uint*)((byte*)p + 16) = size + _Count;
        chars[size + _Count] = 0;
        return p;
    }
    /// <summary>
    /// Appends _Count copies of _Ch.
    /// </summary>
    internal unsafe static std.basic_string* AppendString(std.basic_string* p, uint _Count, sbyte _Ch)
    {
        uint size = *(uint*)((byte*)p + 16);
        sbyte* chars = GrowString(p, size + _Count);
        for (uint i = 0; i < _Count; i++)
        {
            chars[size + i] = _Ch;
        }
        *(uint*)((byte*)p + 16) = size + _Count;
        chars[size + _Count] = 0;
        return p;
    }
    /// <summary>
    /// Releases the heap buffer, if any, and leaves the string empty.
    /// </summary>
    internal unsafe static void ClearString(std.basic_string* p)
    {
        uint capacity = *(uint*)((byte*)p + 20);
        if (capacity > 15U)
        {
            DeallocateChars(*(sbyte**)p, capacity + 1);
        }
        ResetString(p);
    }
    /// <summary>
    /// Copies _Right's text into the empty string p.
    /// </summary>
    internal unsafe static void CopyString(std.basic_string* p, std.basic_string* _Right)
    {
        AppendString(p, StringChars((std._String_val*)_Right), *(uint*)((byte*)_Right + 16));
    }
    /// <summary>
    /// Destroys a string stream given its ios part (at 80): its buffer, string buffer and output part.
    /// </summary>
    internal unsafe static void DestroyStringStreamFromIos(std.basic_ostringstream* p)
    {
        std.basic_streambuf* buffer = (std.basic_streambuf*)((byte*)p - 72);
        DeleteArray(streambuf_eback(buffer));
        streambuf_destroy(buffer);
        ostream_destroy((std.basic_ostream*)((byte*)p - 80));
    }
    internal unsafe static CurlVerbose* ConstructCurlVerbose(CurlVerbose* p)
    {
        std.basic_streambuf* buffer = (std.basic_streambuf*)((byte*)p + 8);
        streambuf_construct(buffer);
        *(int*)((byte*)buffer + 60) = TranslateOpenMode(3);
        ostream_construct((std.basic_ostream*)p, buffer, false, 1);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<RegionEndpoint>* AllocRegion(gcroot<RegionEndpoint>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot<RegionEndpoint>* SetRegion(gcroot<RegionEndpoint>* p, RegionEndpoint t)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(*(int*)p);
        handle.Target = t;
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<AmazonDynamoDBClient>* AllocDynamoDbClient(gcroot<AmazonDynamoDBClient>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static gcroot<Table>* AllocTable(gcroot<Table>* p)
    {
        *(int*)p = (int)(IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        return p;
    }
    /// <summary>
    /// The MrUser constructor: every handle of the layout above GetAwsCredentials, empty, and both flags clear.
    /// </summary>
    internal unsafe static MrUser* ConstructMrUser(MrUser* p)
    {
        *(byte*)p = 0;
        *((byte*)p + 36) = 0;
        AllocRegion((gcroot<RegionEndpoint>*)((byte*)p + 4));
        for (int offset = 16; offset <= 28; offset += 4)
        {
            AllocString((gcroot<string>*)((byte*)p + offset));
        }
        AllocCognitoUser((gcroot<CognitoUser>*)((byte*)p + 32));
        AllocServerType((gcroot<Type>*)((byte*)p + 40));
        AllocServerInstance((gcroot<object>*)((byte*)p + 44));
        AllocServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56));
        AllocDynamoDbClient((gcroot<AmazonDynamoDBClient>*)((byte*)p + 60));
        AllocTable((gcroot<Table>*)((byte*)p + 64));
        AllocTable((gcroot<Table>*)((byte*)p + 68));
        return p;
    }
    internal unsafe static void DestroyMrUser(MrUser* p)
    {
        FreeTable((gcroot<Table>*)((byte*)p + 68));
        FreeTable((gcroot<Table>*)((byte*)p + 64));
        FreeDynamoDbClient((gcroot<AmazonDynamoDBClient>*)((byte*)p + 60));
        FreeServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56));
        FreeServerInstance((gcroot<object>*)((byte*)p + 44));
        FreeServerType((gcroot<Type>*)((byte*)p + 40));
        FreeCognitoUser((gcroot<CognitoUser>*)((byte*)p + 32));
        for (int offset = 16; offset <= 28; offset += 4)
        {
            FreeString((gcroot<string>*)((byte*)p + offset));
        }
        FreeRegion((gcroot<RegionEndpoint>*)((byte*)p + 4));
    }
    /// <summary>
    /// Signs the user in and loads the session: settings (MRAPP_SETTINGS, else settings.json beside
    /// the library), device id, Cognito user, server info and server type. The login flag is set
    /// only when every step succeeds; otherwise the reason goes to the last error.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool Login(MrUser* p, string user, string password)
    {
        *((byte*)p + 36) = 0;
        try
        {
            string path = Environment.GetEnvironmentVariable("MRAPP_SETTINGS") ?? Path.Combine(Path.GetDirectoryName(typeof(Module1).Assembly.Location), "settings.json");
            Dictionary<string, string> settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            SetString((gcroot<string>*)((byte*)p + 20), settings["Empresa"]);
            SetRegion((gcroot<RegionEndpoint>*)((byte*)p + 4), RegionEndpoint.GetBySystemName(settings["Region"]));
            SetString((gcroot<string>*)((byte*)p + 16), settings["IdentityPoolId"]);
            PCIdentifier pcIdentifier;
            SetString((gcroot<string>*)((byte*)p + 24), GetMachineId(&pcIdentifier));
            CognitoUser cognitoUser = new CognitoUser(user);
            cognitoUser.StartWithSrpAuthAsync(new InitiateSrpAuthRequest { Password = password }).GetAwaiter().GetResult();
            SetCognitoUser((gcroot<CognitoUser>*)((byte*)p + 32), cognitoUser);
            // A relative URL is read beside the settings file.
            string url = new Uri(new Uri(Path.GetFullPath(path)), settings["ServerInfoUrl"]).AbsoluteUri;
            ServerInfoResponse3 serverInfo = JsonConvert.DeserializeObject<ServerInfoResponse3>(FetchServerInfo(url));
            SetServerInfo((gcroot<ServerInfoResponse3>*)((byte*)p + 56), serverInfo);
            *(byte*)p = (byte)(serverInfo.ServerInfo != null && !string.IsNullOrEmpty(serverInfo.ServerInfo.Url) ? 1 : 0);
            Type serverType = Type.GetType(settings["ServerType"], true);
            SetServerType((gcroot<Type>*)((byte*)p + 40), serverType);
            SetServerInstance((gcroot<object>*)((byte*)p + 44), Activator.CreateInstance(serverType));
            SetString((gcroot<string>*)((byte*)p + 28), "");
            *((byte*)p + 36) = 1;
            return true;
        }
        catch (System.Exception ex)
        {
            SetString((gcroot<string>*)((byte*)p + 28), ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Fetches url through libcurl: the body goes into a native string by WriteCallback, the trace
    /// into a CurlVerbose by DebugCallback. A failed transfer throws curl's error text and the trace.
    /// </summary>
    internal unsafe static string FetchServerInfo(string url)
    {
        std.basic_string body;
        ResetString(&body);
        CurlVerbose* verbose = ConstructCurlVerbose((CurlVerbose*)@new((uint)sizeof(CurlVerbose)));
        byte[] urlBytes = Encoding.UTF8.GetBytes(url + "\0");
        CURLcode result;
        curl_global_init(3);
        void* curl = curl_easy_init();
        fixed (byte* urlPtr = urlBytes)
        {
            curl_easy_setopt(curl, 10002, urlPtr); // CURLOPT_URL
            curl_easy_setopt(curl, 45, (void*)1); // CURLOPT_FAILONERROR
            curl_easy_setopt(curl, 20011, Marshal.GetFunctionPointerForDelegate(writeFunction).ToPointer()); // CURLOPT_WRITEFUNCTION
            curl_easy_setopt(curl, 10001, &body); // CURLOPT_WRITEDATA
            curl_easy_setopt(curl, 41, (void*)1); // CURLOPT_VERBOSE
            curl_easy_setopt(curl, 20094, Marshal.GetFunctionPointerForDelegate(debugFunction).ToPointer()); // CURLOPT_DEBUGFUNCTION
            curl_easy_setopt(curl, 10095, verbose); // CURLOPT_DEBUGDATA
            result = curl_easy_perform(curl);
        }
        curl_easy_cleanup(curl);
        curl_global_cleanup();
        string text = new string(StringChars((std._String_val*)&body), 0, *(int*)((byte*)&body + 16), Encoding.UTF8);
        sbyte* trace = streambuf_eback((std.basic_streambuf*)((byte*)verbose + 8));
        string traceText = trace == null ? "" : new string(trace, 0, (int)(streambuf_pptr((std.basic_streambuf*)((byte*)verbose + 8)) - trace));
        ClearString(&body);
        DestroyCurlVerbose(verbose);
        delete(verbose, (uint)sizeof(CurlVerbose));
        if (result != CURLcode.CURLE_OK)
        {
            throw new System.Exception(new string(curl_easy_strerror(result)) + "\n" + traceText);
        }
        return text;
    }
}
