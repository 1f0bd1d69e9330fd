/*
 * Calls the native helpers on Module1 directly through pointers and checks what they leave in
 * memory. Native objects are made by allocating sizeof bytes with @new and constructing in place,
 * then destroyed and handed back to delete with the same size. Several tests change module-wide
 * statics (startup state, exit lists, lock count, dllmain reason) and set them back before they
 * end. These tests run one at a time under the assembly-wide setting in SessionTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// The native half: machine id, hashing, transfer buffers, string and stream helpers,
// module start and unload, exit lists and the module lock.
public unsafe class NativeTests
{
    /// <summary>
    /// Records the order in which exit-list callbacks run; First, Second and Third are static so
    /// their addresses can be passed as function pointers.
    /// </summary>
    private static readonly List<string> calls = new List<string>();
    private static void First() => calls.Add("First");
    private static void Second() => calls.Add("Second");
    private static void Third() => calls.Add("Third");

    /// <summary>
    /// Builds a managed string from a native string's characters, taking the count from the int
    /// stored 16 bytes into the object.
    /// </summary>
    private static string Text(std.basic_string* s) => new string(Module1.StringChars((std._String_val*)s), 0, *(int*)((byte*)s + 16));

    [Fact]
    public void MachineIdHashesThisMachinesValues()
    {
        // The id must be 40 lowercase hex digits, the SHA-1 of the processor, base board and OS
        // ids joined with '|'. The OS id must end with the text of /etc/machine-id, so the test
        // needs that file.
        PCIdentifier id;
        string machineId = Module1.GetMachineId(&id);
        Assert.Matches("^[0-9a-f]{40}$", machineId);
        Assert.Equal(Module1.Sha1Hex(&id, Module1.GetProcessorId(&id) + "|" + Module1.GetBaseBoardId(&id) + "|" + Module1.GetOsId(&id)), machineId);
        Assert.EndsWith(File.ReadAllText("/etc/machine-id").Trim(), Module1.GetOsId(&id));
    }

    [Fact]
    public void HashValueIsBase64Md5()
    {
        // HashValue accepts null as its first argument.
        Assert.Equal("TRhjIcGn8PNUspfokUqyQA==", Module1.HashValue(null, "hola"));
    }

    [Fact]
    public void TransferBuffersCollectBodyAndTrace()
    {
        // WriteCallback appends size times count bytes and returns that product: 1 × 19 appends
        // the whole text and 2 × 2 appends "0123", giving the 23 characters checked below.
        std.basic_string body;
        Module1.ResetString(&body);
        fixed (byte* data = Encoding.ASCII.GetBytes("0123456789abcdefXYZ"))
        {
            Assert.Equal(19u, Module1.WriteCallback(data, 1, 19, &body));
            Assert.Equal(4u, Module1.WriteCallback(data, 2, 2, &body));
            CurlVerbose* verbose = Module1.ConstructCurlVerbose((CurlVerbose*)Module1.@new((uint)sizeof(CurlVerbose)));
            // Each type passes the one character at the index equal to its value, so the "012"
            // read back means only the types valued 0, 1 and 2 reach the trace stream;
            // DebugCallback returns 0 for all of them.
            foreach (curl_infotype type in Enum.GetValues(typeof(curl_infotype)))
            {
                Assert.Equal(0, Module1.DebugCallback(null, type, (sbyte*)data + (int)type, 1, verbose));
            }
            // The stream buffer sits 8 bytes into the trace object, and the written text runs from
            // eback to pptr.
            std.basic_streambuf* buffer = (std.basic_streambuf*)((byte*)verbose + 8);
            Assert.Equal("012", new string(Module1.streambuf_eback(buffer), 0, (int)(Module1.streambuf_pptr(buffer) - Module1.streambuf_eback(buffer))));
            Module1.DestroyCurlVerbose(verbose);
            Module1.delete(verbose, (uint)sizeof(CurlVerbose));
        }
        Assert.Equal("0123456789abcdefXYZ0123", Text(&body));
        Module1.ClearString(&body);
        Assert.Equal(15, *(int*)((byte*)&body + 20));
    }

    [Fact]
    public void NativeStringsGrowAndShrink()
    {
        std.basic_string a, b;
        Module1.ResetString(&a);
        Module1.ResetString(&b);
        Module1.ResizeString(&a, 40, (sbyte)'x');
        Assert.Equal(new string('x', 40), Text(&a));
        // AssignString returns its destination.
        Assert.True(Module1.AssignString(&b, &a) == &b);
        Assert.Equal(new string('x', 40), Text(&b));
        // Shrinking to 3 keeps the first three characters and puts a zero right after them.
        Module1.ResizeString(&a, 3, 0);
        Assert.Equal("xxx", Text(&a));
        Assert.Equal(0, Module1.StringChars((std._String_val*)&a)[3]);
        // Self-assignment leaves the text unchanged, and assigning the 3-character a over the
        // 40-character b shortens b.
        Module1.AssignString(&a, &a);
        Assert.Equal("xxx", Text(&a));
        Module1.AssignString(&b, &a);
        Assert.Equal("xxx", Text(&b));
        Assert.Equal(2147483647U, Module1.MaxStringSize(&a));
        Module1.ClearString(&a);
        Module1.ClearString(&b);
    }

    [Fact]
    public void CharBuffersAreAlignedAndFreed()
    {
        // A zero-length request returns null instead of a block.
        Assert.True(Module1.AllocateChars(null, 0) == null);
        // The returned address is 32-byte aligned, and the int just before it holds the raw
        // block's address. The gap is 4 bytes for that int plus up to 31 for alignment, so 4 to
        // 35, which is why the raw block is freed with 5000 + 35 = 5035.
        byte* aligned = (byte*)Module1.AllocateChars(null, 5000);
        Assert.Equal(0L, (long)aligned % 32);
        long padding = aligned - (byte*)*(int*)(aligned - 4);
        Assert.InRange(padding, 4L, 35L);
        Module1.delete((void*)*(int*)(aligned - 4), 5035);
        // DeleteCharBuffer frees the array whose address is the buffer's first int, here a 16-byte
        // array from NewArray.
        msclr.interop.details.char_buffer buffer;
        *(int*)&buffer = (int)Module1.NewArray(16);
        Module1.DeleteCharBuffer(&buffer);
    }

    [Fact]
    public void StreamsStepBackOnlyWhereAllowed()
    {
        // TranslateOpenMode maps 1 to 2, 3 to 0 and 12 to 30.
        Assert.Equal(new[] { 2, 0, 30 }, new[] { Module1.TranslateOpenMode(1), Module1.TranslateOpenMode(3), Module1.TranslateOpenMode(12) });
        CurlVerbose* stream = Module1.ConstructCurlVerbose((CurlVerbose*)Module1.@new((uint)sizeof(CurlVerbose)));
        std.basic_streambuf* buffer = (std.basic_streambuf*)((byte*)stream + 8);
        std.basic_stringbuf* stringBuffer = (std.basic_stringbuf*)buffer;
        fixed (byte* text = Encoding.ASCII.GetBytes("abc"))
        {
            Module1.ostream_write((std.basic_ostream*)stream, (sbyte*)text, 3);
        }
        // At the start of the get area there is nothing to step back over, so putting back 'a'
        // fails with -1.
        Assert.Equal(-1, Module1.PutBackFail(stringBuffer, 'a'));
        // Two places forward, putting back 'b' returns it, and -1 as the character gives 0.
        Module1.streambuf_gbump(buffer, 2);
        Assert.Equal('b', Module1.PutBackFail(stringBuffer, 'b'));
        Assert.Equal(0, Module1.PutBackFail(stringBuffer, -1));
        // With the int at byte 60 of the buffer set to 2, putting back 'z' is refused; with 0 it
        // is stored and the get pointer then points at it.
        Module1.streambuf_gbump(buffer, 1);
        *(int*)((byte*)buffer + 60) = 2;
        Assert.Equal(-1, Module1.PutBackFail(stringBuffer, 'z'));
        *(int*)((byte*)buffer + 60) = 0;
        Assert.Equal('z', Module1.PutBackFail(stringBuffer, 'z'));
        Assert.Equal((sbyte)'z', *Module1.streambuf_gptr(buffer));
        Module1.DestroyStringStream((std.basic_ostringstream*)stream);
        Module1.delete(stream, (uint)sizeof(CurlVerbose));
    }

    [Fact]
    public void AFailingStageThrowsItsMessage()
    {
        // Module start has finished in this process. Setting the startup state back to
        // initializing makes StartModule fail with a fixed message wrapping an
        // InvalidOperationException.
        Assert.True(Module1.GetInitializedFlag());
        Assert.False(Module1.NeedsInitialization());
        Assert.Equal(CrtImplementationDetails.Progress.Finished, Module1.perAppDomainProgress);
        Module1.processInitialized = false;
        Module1.__scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_initializing;
        var error = Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.StartModule());
        Assert.Equal("The C++ module failed to load during native initialization.\n", error.Message);
        Assert.IsType<InvalidOperationException>(error.InnerException);
        // Both statics are restored so later tests see a started module.
        Module1.__scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_initialized;
        Module1.processInitialized = true;
    }

    [Fact]
    public void UnloadRunsTheExitListsNewestFirstAndAllowsARestart()
    {
        // Taking the address of a static field needs fixed. The argument order is callback, size,
        // end, begin, and a null callback is refused with -1.
        calls.Clear();
        fixed (uint* size = &Module1.__exit_list_size_m)
        fixed (void*** begin = &Module1.__onexitbegin_m, end = &Module1.__onexitend_m)
        {
            Assert.Equal(0, Module1._atexit_helper(&First, size, end, begin));
        }
        fixed (uint* size = &Module1.__exit_list_size_app_domain)
        fixed (void*** begin = &Module1.__onexitbegin_app_domain, end = &Module1.__onexitend_app_domain)
        {
            Assert.Equal(0, Module1._atexit_helper(&Second, size, end, begin));
            Assert.Equal(0, Module1._atexit_helper(&Third, size, end, begin));
            Assert.Equal(-1, Module1._atexit_helper(null, size, end, begin));
        }
        // ResetUninitializeDone lets DomainUnload run again. It calls the app-domain list newest
        // first, then the module list, and leaves the module needing StartModule again.
        Module1.ResetUninitializeDone();
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(new[] { "Third", "Second", "First" }, calls);
        Assert.True(Module1.NeedsInitialization());
        Module1.StartModule();
        Assert.False(Module1.NeedsInitialization());
    }

    [Fact]
    public void ExitListGrowsWhenFull()
    {
        // The size starts at 32 over a 128-byte block whose begin and end are held encoded; it
        // stays 32 for the first 16 adds and becomes 64 on the 17th.
        uint size = 32;
        void** begin = (void**)Module1.EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
        void** end = begin;
        for (int i = 1; i <= 17; i++)
        {
            Assert.Equal(0, Module1._atexit_helper(&First, &size, &end, &begin));
            Assert.Equal(i <= 16 ? 32u : 64u, size);
        }
        // Pointers must be decoded before they are subtracted.
        Assert.Equal(17L * sizeof(void*), (byte*)Module1.DecodePointer(end) - (byte*)Module1.DecodePointer(begin));
    }

    [Fact]
    public void ExitListFallbackGrowthCountsOnlyTheSlotsItAdds()
    {
        // A full list this large asks for more than an int holds, so the fallback grows the block to size * 4 + 8 bytes.
        uint size = 0x1FFFFFFC;
        byte* block = (byte*)Marshal.AllocHGlobal(16).ToPointer();
        void** begin = (void**)Module1.EncodePointer(block);
        void** end = (void**)Module1.EncodePointer(block + 0x7FFFFFF0);
        Assert.Equal(0, Module1._atexit_helper(&First, &size, &end, &begin));
        // 0x1FFFFFFC * 4 + 8 = 0x7FFFFFF8, so size grows by exactly two.
        Assert.Equal(0x7FFFFFF8u, size * 4);
        // Frees whatever block begin holds after the call.
        Marshal.FreeHGlobal(new IntPtr(Module1.DecodePointer(begin)));
    }

    [Fact]
    public void LockCountsReferences()
    {
        // The reference count is saved and restored so other users of the lock keep theirs.
        int references = Module1.lockRefCount;
        Assert.True(Module1.InitLock());
        Assert.Equal(references + 1, Module1.lockRefCount);
        Assert.True(Module1.TryEnterLock());
        Assert.True(System.Threading.Monitor.IsEntered(Module1.GetLockObject()));
        Assert.True(Module1.TryExitLock());
        // Forcing the count to 1 lets TermLock tear the lock down; after that, entering fails and
        // _atexit_helper returns -1.
        Module1.lockRefCount = 1;
        Module1.TermLock();
        Assert.False(Module1.TryEnterLock());
        uint size = 32;
        void** list = (void**)Module1.EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
        Assert.Equal(-1, Module1._atexit_helper(&First, &size, &list, &list));
        Assert.True(Module1.InitLock());
        Module1.lockRefCount = references;
    }

    [Fact]
    public void GuidsReasonsFiltersAndTokensFollowTheirComments()
    {
        // ToGuid reads the byte layout that Guid.ToByteArray produces, so the round trip returns
        // the same Guid.
        Guid guid = Guid.NewGuid();
        fixed (byte* native = guid.ToByteArray())
        {
            Assert.Equal(guid, Module1.ToGuid((_GUID*)native));
        }
        // Among the reasons tried, only 0 and 1 make managed code unsafe; the saved reason is put
        // back afterwards.
        uint reason = Module1.__scrt_native_dllmain_reason;
        foreach (uint value in new uint[] { 0, 1, 2, 3, 4, 9 })
        {
            Module1.__scrt_native_dllmain_reason = value;
            Assert.Equal(value >= 2, Module1.__scrt_is_safe_for_managed_code());
        }
        Module1.__scrt_native_dllmain_reason = reason;
        // A record whose first int is 5, reached through the first of two pointers, makes
        // TerminateFilter return 0.
        int* record = stackalloc int[16];
        record[0] = 5;
        void** pointers = stackalloc void*[2];
        pointers[0] = record;
        Assert.Equal(0, Module1.TerminateFilter((_EXCEPTION_POINTERS*)pointers));
        // ResolveMethod turns a metadata token passed as a function pointer into that method's
        // entry point.
        MethodInfo method = typeof(Module1).GetMethod("HashValue", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.True(Module1.ResolveMethod((delegate*<void*>)method.MetadataToken) == method.MethodHandle.GetFunctionPointer().ToPointer());
    }
}
