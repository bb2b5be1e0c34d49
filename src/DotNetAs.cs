using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    // The framework's blocks that drive a .NET object. Module1 reaches them by the offsets below,
    // those of the framework's 32-bit build; here a pointer or a handle takes eight bytes. What an
    // Initialize function hands on (path, settings, scan info, locale, codepage, ...) is filled in
    // by the framework before the block runs.

    /// <summary>
    /// The first four bytes are left free: where the block is embedded they are covered by the
    /// input pointer stored just before it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    internal struct DotNetAsEvents
    {
        [FieldOffset(4)] public EventsHandle Target;
    }

    [StructLayout(LayoutKind.Explicit, Size = 88)]
    internal struct DotNetAsFileScanner
    {
        [FieldOffset(4)] public ScannerHandle Scanner;
        [FieldOffset(16)] public std.WideString FilePath;
        [FieldOffset(24)] public std.WideString Settings;
        [FieldOffset(32)] public int Lcid;
        /// <summary>The suggested codepage.</summary>
        [FieldOffset(36)] public short Codepage;
        [FieldOffset(80)] public bool Initialised;
        [FieldOffset(81)] public bool ScanResult;
    }

    [StructLayout(LayoutKind.Explicit, Size = 120)]
    internal unsafe struct DotNetAsMonolingualParser
    {
        [FieldOffset(4)] public ParserHandle Parser;
        [FieldOffset(16)] public std.WideString FilePath;
        [FieldOffset(24)] public std.WideString Settings;
        [FieldOffset(32)] public std.WideString ScanInfo;
        [FieldOffset(40)] public int Lcid;
        [FieldOffset(44)] public short Codepage;
        [FieldOffset(48)] public FilterFramework.IProgressReporter* ProgressReporter;
        [FieldOffset(104)] public FilterFramework.IEvents* Output;
        [FieldOffset(116)] public bool Initialised;
        [FieldOffset(117)] public bool Finished;
    }

    [StructLayout(LayoutKind.Explicit, Size = 144)]
    internal unsafe struct DotNetAsMonolingualWriter
    {
        [FieldOffset(4)] public WriterHandle Writer;
        [FieldOffset(16)] public std.WideString FilePath;
        [FieldOffset(24)] public std.WideString Settings;
        [FieldOffset(32)] public std.WideString ScanInfo;
        [FieldOffset(40)] public int Lcid;
        [FieldOffset(44)] public short Codepage;
        [FieldOffset(108)] public FilterFramework.IMonolingualInput* Input;
        [FieldOffset(112)] public DotNetAsEvents Events;
        [FieldOffset(140)] public bool Initialised;
    }

    [StructLayout(LayoutKind.Explicit, Size = 152)]
    internal unsafe struct DotNetAsPreviewWriter
    {
        [FieldOffset(4)] public PreviewWriterHandle Writer;
        [FieldOffset(16)] public std.WideString FilePath;
        [FieldOffset(24)] public std.WideString Settings;
        [FieldOffset(32)] public std.WideString ScanInfo;
        [FieldOffset(40)] public int Lcid;
        [FieldOffset(44)] public short Codepage;
        [FieldOffset(46)] public bool IsDual;
        [FieldOffset(112)] public FilterFramework.IMonolingualInput* Input;
        [FieldOffset(116)] public DotNetAsEvents Events;
        [FieldOffset(144)] public bool Initialised;
    }

    [StructLayout(LayoutKind.Explicit, Size = 112)]
    internal unsafe struct DotNetAsInteractiveParser
    {
        [FieldOffset(72)] public FilterFramework.IMonolingualInput* Input;
        [FieldOffset(76)] public DotNetAsEvents Events;
        [FieldOffset(104)] public FilterFramework.IEvents* Output;
    }
}
