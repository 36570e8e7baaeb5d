/*
 * Runs ONNX models on the CPU through the onnxruntime C API, loaded at run time from
 * AiComponents.DllPath. InitApi loads the library once and creates the environment, CPU memory
 * info and default allocator that every run shares. Lama keeps its own inpainting session in
 * static fields, while Run1 and RunNamed open one session per model path and cache it. Each run
 * pins the caller's arrays, wraps them as input tensors, runs the session, copies the first output
 * into a new float array and releases the tensors in a finally block. All three entry points hold
 * one lock, so initialization and runs happen one at a time.
 */
using System;
using System.Runtime.InteropServices;

namespace NiceExplorer.Services;

/// <summary>
/// onnxruntime C API binding: every call goes through the OrtApi function table returned by
/// OrtApiBase.GetApi, addressed by its slot number.
/// </summary>
internal static class Ort
{
    /// <summary>
    /// The requested API table version. If the loaded library does not offer it, GetApi returns
    /// zero and InitApi throws.
    /// </summary>
    const int ApiVersion = 17;

    /// <summary>
    /// These native handles are created lazily: lib and api by InitApi, then env, memInfo and alloc
    /// right after, and session only by Init for the inpainting model. None of them is released in
    /// this class.
    /// </summary>
    static IntPtr lib, api, env, session, memInfo, alloc;

    /// <summary>
    /// Name is matched against the model's input names. Data given as long[] is sent with element
    /// code 7 and 8 bytes per element; any other array gets code 1 and 4 bytes per element. Shape
    /// is passed as given.
    /// </summary>
    public readonly record struct NamedInput(string Name, Array Data, long[] Shape);

    /// <summary>
    /// Esecuzione generica di una sessione con ingressi nominati. Il primo output viene letto a partire da
    /// outOffset (in elementi float). Le sessioni restano in cache per modelPath.
    /// </summary>
    public static float[] RunNamed(string modelPath, NamedInput[] inputs, long outOffset, int outLength)
    {
        // This is the same lock that Run1 and Lama take, so the shared handles and the session
        // cache are touched by one thread at a time.
        lock (gate)
        {
            InitApi();
            // The first call for a path builds a session and reads its names; later calls with the
            // same path reuse both.
            if (!sessions.TryGetValue(modelPath, out var s))
            {
                Check(Fn<CreateOptsD>(10)(out var opts));
                IntPtr sess;
                try
                {
                    // The first integer option gets the processor count clamped to 1..8, so 16
                    // cores give 8 and 2 cores give 2. The second gets 99, the value Init labels
                    // ORT_ENABLE_ALL. The options object is released in finally whether or not
                    // session creation succeeds.
                    Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(8, Environment.ProcessorCount))));
                    Check(Fn<SetIntD>(23)(opts, 99));
                    Check(Fn<CreateSessionD>(7)(env, modelPath, opts, out sess));
                }
                finally { Fn<ReleaseD>(100)(opts); }
                // Name pointers come from the shared default allocator and are stored raw, so
                // later runs can pass the array straight to the run call.
                Check(Fn<GetCountD>(30)(sess, out var inc));
                Check(Fn<GetCountD>(31)(sess, out var outc));
                var inNamesL = new IntPtr[(int)inc];
                var outNamesL = new IntPtr[(int)outc];
                for (int i = 0; i < (int)inc; i++) Check(Fn<GetNameD>(36)(sess, (UIntPtr)i, alloc, out inNamesL[i]));
                for (int i = 0; i < (int)outc; i++) Check(Fn<GetNameD>(37)(sess, (UIntPtr)i, alloc, out outNamesL[i]));
                sessions[modelPath] = s = (sess, inNamesL, outNamesL);
            }
            // One tensor is built for each model input, in the model's own order. The order of
            // inputs therefore does not matter, and unmatched extra entries are ignored.
            int n = s.inNames.Length;
            var handles = new GCHandle[n];
            var vals = new IntPtr[n];
            var outs = new IntPtr[1];
            try
            {
                for (int i = 0; i < n; i++)
                {
                    var nm = Marshal.PtrToStringAnsi(s.inNames[i]) ?? "";
                    var inp = Array.Find(inputs, x => x.Name == nm);
                    // Array.Find returns a default NamedInput when no name matches, and its null
                    // Data signals the missing input.
                    if (inp.Data is null) throw new ArgumentException("Manca l'ingresso " + nm);
                    // Pinning keeps the array in place while the native tensor points at its
                    // memory; the pin is released only in finally.
                    handles[i] = GCHandle.Alloc(inp.Data, GCHandleType.Pinned);
                    int et = inp.Data is long[] ? 7 : 1;
                    // The byte size is the length times 8 for long[] and times 4 otherwise, so a
                    // long[3] gives 24 bytes and a float[1000] gives 4000.
                    Check(Fn<CreateTensorD>(49)(memInfo, handles[i].AddrOfPinnedObject(), (uint)(inp.Data.Length * (et == 7 ? 8 : 4)), inp.Shape, (UIntPtr)inp.Shape.Length, et, out vals[i]));
                }
                // Only the first model output is requested, into outs, which finally releases.
                Check(Fn<RunD>(9)(s.session, IntPtr.Zero, s.inNames, vals, (UIntPtr)n, new[] { s.outNames[0] }, (UIntPtr)1, outs));
                Check(Fn<GetDataD>(51)(outs[0], out var ptr));
                var r = new float[outLength];
                // outOffset counts floats, so it is converted to bytes: an offset of 1000 starts
                // the copy 4000 bytes in. The checked cast throws OverflowException when the byte
                // offset exceeds int range. The caller must keep offset plus outLength within the
                // output.
                Marshal.Copy(IntPtr.Add(ptr, checked((int)(outOffset * 4))), r, 0, outLength);
                return r;
            }
            finally
            {
                // Each entry is checked on its own, because an exception mid-loop can leave later
                // handles unallocated and later tensor slots zero.
                for (int i = 0; i < n; i++) { if (handles[i].IsAllocated) handles[i].Free(); if (vals[i] != IntPtr.Zero) Fn<ReleaseD>(96)(vals[i]); }
                if (outs[0] != IntPtr.Zero) Fn<ReleaseD>(96)(outs[0]);
            }
        }
    }

    /// <summary>
    /// These delegates mirror the C signatures of the table slots. The ones returning IntPtr return
    /// a status pointer that Check inspects.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr RunD(IntPtr s, IntPtr ro, IntPtr[] inNames, IntPtr[] ins, UIntPtr nIn, IntPtr[] outNames, UIntPtr nOut, IntPtr[] outs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetCountD(IntPtr s, out UIntPtr n);

    /// <summary>
    /// Name pointers of the dedicated inpainting session, filled by Init and read by Lama. Cached
    /// sessions keep their own names in the dictionary instead.
    /// </summary>
    static IntPtr[] inNames = Array.Empty<IntPtr>(), outNames = Array.Empty<IntPtr>();

    static readonly object gate = new();
    /// <summary>
    /// Sessions are keyed by model path and stored with their name pointers. Entries are added, and
    /// none is removed in this class.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, (IntPtr session, IntPtr[] inNames, IntPtr[] outNames)>
        sessions = [];

    /// <summary>
    /// Esecuzione di una sessione con un solo ingresso float: il tensore viene passato come primo ingresso
    /// e il primo output viene restituito per copia. Le sessioni restano in cache per modelPath.
    /// </summary>
    public static float[] Run1(string modelPath, float[] input, long[] inShape, int outLength)
    {
        lock (gate)
        {
            InitApi();
            if (!sessions.TryGetValue(modelPath, out var s))
            {
                Check(Fn<CreateOptsD>(10)(out var opts));
                IntPtr sess;
                try
                {
                    Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(8, Environment.ProcessorCount))));
                    Check(Fn<SetIntD>(23)(opts, 99));
                    Check(Fn<CreateSessionD>(7)(env, modelPath, opts, out sess));
                }
                finally { Fn<ReleaseD>(100)(opts); }
                Check(Fn<GetCountD>(30)(sess, out var inc));
                Check(Fn<GetCountD>(31)(sess, out var outc));
                var inputNames = new IntPtr[(int)inc];
                var outputNames = new IntPtr[(int)outc];
                for (int i = 0; i < (int)inc; i++) Check(Fn<GetNameD>(36)(sess, (UIntPtr)i, alloc, out inputNames[i]));
                for (int i = 0; i < (int)outc; i++) Check(Fn<GetNameD>(37)(sess, (UIntPtr)i, alloc, out outputNames[i]));
                sessions[modelPath] = s = (sess, inputNames, outputNames);
            }
            // The input is pinned before the tensor is created so its address stays valid for the
            // run. It is freed in finally even if tensor creation throws.
            var handle = GCHandle.Alloc(input, GCHandleType.Pinned);
            IntPtr tIn = IntPtr.Zero;
            var tensorOut = new IntPtr[1];
            try
            {
                // The caller's shape is used as given, with the same element code 1 and 4 bytes
                // per element that RunNamed uses for non-long arrays.
                Check(Fn<CreateTensorD>(49)(memInfo, handle.AddrOfPinnedObject(), (uint)(input.Length * 4), inShape, (UIntPtr)inShape.Length, 1, out tIn));
                Check(Fn<RunD>(9)(s.session, IntPtr.Zero, s.inNames, new[] { tIn }, (UIntPtr)1, new[] { s.outNames[0] }, (UIntPtr)1, tensorOut));
                Check(Fn<GetDataD>(51)(tensorOut[0], out var ptr));
                var r = new float[outLength];
                // Copies outLength floats from the start of the first output.
                Marshal.Copy(ptr, r, 0, outLength);
                return r;
            }
            finally
            {
                handle.Free();
                if (tIn != IntPtr.Zero) Fn<ReleaseD>(96)(tIn);
                if (tensorOut[0] != IntPtr.Zero) Fn<ReleaseD>(96)(tensorOut[0]);
            }
        }
    }

    /// <summary>
    /// A zero status means success. Otherwise the message is read while the status still exists,
    /// then the status is released, and an exception carries the text.
    /// </summary>
    static void Check(IntPtr status)
    {
        if (status == IntPtr.Zero) return;
        var msg = Marshal.PtrToStringAnsi(Fn<GetMsgD>(2)(status));
        Fn<ReleaseD>(93)(status);
        throw new Exception("onnxruntime: " + msg);
    }

    private static void InitApi()
    {
        // Once api is set, later calls return at once.
        if (api != IntPtr.Zero) return;
        if (!System.IO.File.Exists(AiComponents.DllPath))
            throw new InvalidOperationException("onnxruntime non e' stato scaricato.");
        lib = NativeLibrary.Load(AiComponents.DllPath);
        // OrtGetApiBase returns a pointer to a structure whose first field, at offset 0, is the
        // GetApi function pointer. That pointer is read and called with ApiVersion.
        var getApi = Marshal.GetDelegateForFunctionPointer<GetApiD>(Marshal.ReadIntPtr(Marshal.GetDelegateForFunctionPointer<GetApiBaseD>(NativeLibrary.GetExport(lib, "OrtGetApiBase"))(), 0));
        api = getApi(ApiVersion);
        if (api == IntPtr.Zero)
            throw new Exception("onnxruntime.dll non supporta la versione richiesta dell'interfaccia.");
        // The environment, CPU memory info and default allocator are shared by every session,
        // tensor and name lookup in this class.
        Check(Fn<CreateEnvD>(3)(3, "nice", out env));
        Check(Fn<CreateMemD>(69)(1, 0, out memInfo)); // CreateCpuMemoryInfo: OrtDeviceAllocator=1, OrtMemTypeDefault=0
        Check(Fn<GetAllocD>(78)(out alloc));
    }

    /// <summary>
    /// Creates the dedicated inpainting session once and reads its input and output names.
    /// </summary>
    private static void Init()
    {
        // Returns at once after session is set. Before loading anything it checks
        // AiComponents.IsReady. It builds its session from AiComponents.LamaPath with the same
        // options as the cached sessions, but outside the dictionary.
        if (session != IntPtr.Zero) return;
        if (!AiComponents.IsReady)
            throw new InvalidOperationException("I file per Rimuovi oggetto non sono stati scaricati.");
        InitApi();
        Check(Fn<CreateOptsD>(10)(out var opts));
        try
        {
            Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(8, Environment.ProcessorCount))));
            Check(Fn<SetIntD>(23)(opts, /*ORT_ENABLE_ALL*/ 99));
            Check(Fn<CreateSessionD>(7)(env, AiComponents.LamaPath, opts, out session));
        }
        finally { Fn<ReleaseD>(100)(opts); } // ReleaseSessionOptions

        // The names go into the static arrays that Lama matches and passes on each run.
        Check(Fn<GetCountD>(30)(session, out var inc));
        Check(Fn<GetCountD>(31)(session, out var outc));
        inNames = new IntPtr[(int)inc];
        outNames = new IntPtr[(int)outc];
        for (int i = 0; i < (int)inc; i++) Check(Fn<GetNameD>(36)(session, (UIntPtr)i, alloc, out inNames[i]));
        for (int i = 0; i < (int)outc; i++) Check(Fn<GetNameD>(37)(session, (UIntPtr)i, alloc, out outNames[i]));
    }

    /// <summary>Ingresso float [1,3,512,512], maschera float [1,1,512,512] (1=da riempire), restituisce per-copia.</summary>
    public static float[] Lama(float[] image, float[] mask)
    {
        // Holds the shared lock, so inpainting calls never overlap with each other or with Run1
        // and RunNamed.
        lock (gate)
        {
            Init();
            var imgH = GCHandle.Alloc(image, GCHandleType.Pinned);
            var maskH = GCHandle.Alloc(mask, GCHandleType.Pinned);
            IntPtr tImg = IntPtr.Zero, tMask = IntPtr.Zero;
            IntPtr[] tensorOut = new IntPtr[1];
            try
            {
                // The shapes are fixed, so image must hold 3*512*512 floats and mask 512*512. The
                // byte counts come from the array lengths.
                Check(Fn<CreateTensorD>(49)(memInfo, imgH.AddrOfPinnedObject(), (uint)(image.Length * 4), [1, 3, 512, 512], 4, 1, out tImg));
                Check(Fn<CreateTensorD>(49)(memInfo, maskH.AddrOfPinnedObject(), (uint)(mask.Length * 4), [1, 1, 512, 512], 4, 1, out tMask));
                // l'ordine degli ingressi dipende dal modello: si guarda il nome del primo
                var inVals = Marshal.PtrToStringAnsi(inNames[0]) == "mask" ? new[] { tMask, tImg } : new[] { tImg, tMask };
                // inNames is passed in model order, and the two tensors were arranged to match it.
                // Only the first output is requested.
                Check(Fn<RunD>(9)(session, IntPtr.Zero, inNames, inVals, 2, [outNames[0]], 1, tensorOut));
                Check(Fn<GetDataD>(51)(tensorOut[0], out var ptr));
                // The result is always three 512x512 planes, copied from the start of the first
                // output.
                var result = new float[3 * 512 * 512];
                Marshal.Copy(ptr, result, 0, result.Length);
                return result;
            }
            finally
            {
                // Handles are freed and tensors released even when a call above throws; the zero
                // checks skip tensors that were never created.
                imgH.Free(); maskH.Free();
                if (tImg != IntPtr.Zero) Fn<ReleaseD>(96)(tImg);
                if (tMask != IntPtr.Zero) Fn<ReleaseD>(96)(tMask);
                if (tensorOut[0] != IntPtr.Zero) Fn<ReleaseD>(96)(tensorOut[0]);
            }
        }
    }

    /// <summary>
    /// Reads the function pointer in slot idx of the API table, idx * IntPtr.Size bytes in, so slot
    /// 10 is 80 bytes in on a 64-bit process. It wraps that pointer as a new delegate of type T on
    /// every call.
    /// </summary>
    static T Fn<T>(int idx) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api, idx * IntPtr.Size));

    /// <summary>
    /// GetMsgD returns a pointer to the status text. ReleaseD serves several slot numbers because
    /// each of those release calls takes one handle and returns nothing.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetMsgD(IntPtr st);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate void ReleaseD(IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr CreateEnvD(int level, [MarshalAs(UnmanagedType.LPStr)] string id, out IntPtr env);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr CreateMemD(int a, int m, out IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr CreateOptsD(out IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr SetIntD(IntPtr o, int v);
    /// <summary>
    /// The model path is marshaled as a UTF-16 string, while CreateEnvD marshals its id as ANSI.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr CreateSessionD(IntPtr env, [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr opts, out IntPtr session);
    /// <summary>
    /// data is the caller's pinned array address, and shape is a long[] passed together with its
    /// element count n.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr CreateTensorD(IntPtr mi, IntPtr data, nuint bytes, long[] shape, nuint n, int type, out IntPtr val);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetAllocD(out IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetApiBaseD();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetApiD(uint v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetNameD(IntPtr s, UIntPtr i, IntPtr alloc, out IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate IntPtr GetDataD(IntPtr v, out IntPtr d);
}
