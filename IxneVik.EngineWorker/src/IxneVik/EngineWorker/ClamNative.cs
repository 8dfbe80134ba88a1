/*
 * Wraps the native scanning library through P/Invoke. LoadLibrary checks a library file against an
 * expected SHA-256, loads it, points this assembly's imports of the library name at that handle,
 * checks the reported version and then initializes it. Callers then create and configure an engine
 * with the field constants, load and compile databases, and scan memory maps through the externs,
 * turning return codes into exceptions with Check. Native log messages only raise a shared warning
 * flag, which callers clear with ResetWarnings and read through HasWarnings.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace IxneVik.EngineWorker;

internal static class ClamNative
{
    private const string Library = "ixnevik-clamav";
    /// <summary>
    /// Set by LoadLibrary and handed back by the import resolver; zero until a library has been
    /// loaded.
    /// </summary>
    private static nint library;
    /// <summary>
    /// Holds 0 or 1. OnMessage writes it on whatever thread the native side calls back on, so
    /// access is interlocked or volatile.
    /// </summary>
    private static int warning;

    /// <summary>
    /// Field identifiers passed to SetNumber, SetString and GetNumber. They must match the
    /// numbering of the native library that LoadLibrary accepts.
    /// </summary>
    internal const int MaxScanSize = 0;
    internal const int MaxFileSize = 1;
    internal const int MaxRecursion = 2;
    internal const int MaxFiles = 3;
    internal const int TempDirectory = 13;
    internal const int DisableCache = 25;
    internal const int MaxScanTime = 31;
    internal const int CvdCertificates = 37;
    internal const uint StandardDatabases = 8202u;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MessageCallback(int severity, nint fullMessage, nint message, nint context);

    [DllImport(Library, EntryPoint = "cl_retver", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint RetVersion();

    [DllImport(Library, EntryPoint = "cl_init", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Init(uint options);

    [DllImport(Library, EntryPoint = "cl_set_clcb_msg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetMessageCallback(MessageCallback callback);

    [DllImport(Library, EntryPoint = "cl_engine_new", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint New();

    [DllImport(Library, EntryPoint = "cl_engine_set_num", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SetNumber(nint engine, int field, long value);

    [DllImport(Library, EntryPoint = "cl_engine_get_num", CallingConvention = CallingConvention.Cdecl)]
    internal static extern long GetNumber(nint engine, int field, out int error);

    [DllImport(Library, EntryPoint = "cl_engine_set_str", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SetString(nint engine, int field, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Library, EntryPoint = "cl_load", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Load([MarshalAs(UnmanagedType.LPUTF8Str)] string database, nint engine,
        out uint signatures, uint options);

    [DllImport(Library, EntryPoint = "cl_engine_compile", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Compile(nint engine);

    [DllImport(Library, EntryPoint = "cl_engine_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Free(nint engine);

    [DllImport(Library, EntryPoint = "cl_fmap_open_memory", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint OpenMemory(nint bytes, nuint length);

    [DllImport(Library, EntryPoint = "cl_fmap_close", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CloseMemory(nint map);

    [DllImport(Library, EntryPoint = "cl_scanmap_ex", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Scan(nint map, nint filename, out int verdict, out nint alert, out ulong scanned,
        nint engine, ref Options options, nint context, nint hashHint, nint hashOut, nint hashAlgorithm,
        nint fileTypeHint, nint fileTypeOut);

    /// <summary>
    /// Ignores both message strings and the context. Any severity at or above 0x40 sets the flag,
    /// which stays set until ResetWarnings.
    /// </summary>
    private static void OnMessage(int severity, nint fullMessage, nint message, nint context)
    {
        if (severity >= 0x40)
        {
            Interlocked.Exchange(ref warning, 1);
        }
    }

    /// <summary>
    /// The steps run in this order: check the path, hash the file, load it, register the resolver
    /// so the first extern call (RetVersion) binds to it, compare the version, register the
    /// callback, then Init. Any mismatch throws InvalidDataException with a short tag.
    /// </summary>
    internal static string LoadLibrary(string file, string sha256)
    {
        Paths.RequireOrdinary(file, false);
        using (var stream = File.OpenRead(file))
        {
            if (Convert.ToHexStringLower(SHA256.HashData(stream)) != sha256)
            {
                throw new InvalidDataException("library_hash");
            }
            library = NativeLibrary.Load(file, Assembly.GetExecutingAssembly(),
                DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.SafeDirectories);
            // Other names return 0, which leaves them to default resolution. A resolver can be set
            // only once per assembly, so a second LoadLibrary call throws here.
            NativeLibrary.SetDllImportResolver(Assembly.GetExecutingAssembly(),
                static (name, _, _) => name == Library ? library : 0);
            var version = Marshal.PtrToStringUTF8(RetVersion());
            if (version != "1.5.4")
            {
                throw new InvalidDataException("library_version");
            }
            // Registered before Init, so messages from initialization already reach OnMessage.
            SetMessageCallback(Messages);
            Check(Init(0));
            return version;
        }
    }

    internal static bool HasWarnings => Volatile.Read(ref warning) != 0;
    internal static void ResetWarnings() => Interlocked.Exchange(ref warning, 0);

    /// <summary>
    /// A nonzero code throws, with the code stored under NativeCode for the worker's catch block to
    /// report.
    /// </summary>
    internal static void Check(int code)
    {
        if (code != 0)
        {
            // UTF-8 ClamAV names/messages may contain database or scanned-object
            // identifiers and are deliberately not emitted on the normal path.
            var exception = new InvalidDataException("native_error");
            exception.Data["NativeCode"] = code;
            throw exception;
        }
    }

    /// <summary>
    /// Held in a static field so the delegate stays reachable for as long as the native side keeps
    /// its function pointer.
    /// </summary>
    private static readonly MessageCallback Messages = OnMessage;

    internal struct Options
    {
        internal uint General, Parse, Heuristic, Mail, Dev;

        internal static Options Default => new()
        {
            General = 1u << 2,
            Parse = 8191u,
            Heuristic = 2u | 4u | 64u | 128u,
        };
    }
}
