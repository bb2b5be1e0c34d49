// The framework's own native objects, played in C# as the framework would build them: an events
// sink, an input and a progress reporter, each a block whose first field points to its function
// table, followed by the managed object that answers its calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Native = FilterFramework;

internal abstract unsafe class NativeObject
{
    private struct Block
    {
        public void* Functions;
        public IntPtr Owner;
    }

    /// <summary>The native block; it and this object live as long as the process.</summary>
    protected readonly void* _Block;

    protected NativeObject(void* functions)
    {
        Block* block = (Block*)NativeMemory.Alloc((nuint)sizeof(Block));
        block->Functions = functions;
        block->Owner = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        _Block = block;
    }

    protected static T Owner<T>(void* block)
    {
        return (T)GCHandle.FromIntPtr(((Block*)block)->Owner).Target;
    }
}

/// <summary>
/// Records each event it receives with the native block it was given.
/// </summary>
internal sealed unsafe class NativeSink : NativeObject
{
    private static readonly Native.IEvents.Table* Functions = MakeTable();

    public readonly List<(string Name, IntPtr Block)> Received = new List<(string, IntPtr)>();

    public NativeSink() : base(Functions)
    {
    }

    public Native.IEvents* Events
    {
        get { return (Native.IEvents*)_Block; }
    }

    private static Native.IEvents.Table* MakeTable()
    {
        Native.IEvents.Table* table = (Native.IEvents.Table*)NativeMemory.Alloc((nuint)sizeof(Native.IEvents.Table));
        table->StartOfInput = &StartOfInput;
        table->EndOfInput = &EndOfInput;
        table->Text = &Text;
        table->Tag = &Tag;
        table->StartSegment = &StartSegment;
        table->EndSegment = &EndSegment;
        table->CustomInfo = &CustomInfo;
        return table;
    }

    private static void Record(Native.IEvents* events, void* block, [CallerMemberName] string name = null)
    {
        Owner<NativeSink>(events).Received.Add((name, (IntPtr)block));
    }

    [UnmanagedCallersOnly] private static void StartOfInput(Native.IEvents* events, Native.InputProperties* input) { Record(events, input); }
    [UnmanagedCallersOnly] private static void EndOfInput(Native.IEvents* events) { Record(events, null); }
    [UnmanagedCallersOnly] private static void Text(Native.IEvents* events, Native.TextProperties* text) { Record(events, text); }
    [UnmanagedCallersOnly] private static void Tag(Native.IEvents* events, Native.TagProperties* tag) { Record(events, tag); }
    [UnmanagedCallersOnly] private static void StartSegment(Native.IEvents* events, Native.SegmentProperties* segment) { Record(events, segment); }
    [UnmanagedCallersOnly] private static void EndSegment(Native.IEvents* events) { Record(events, null); }
    [UnmanagedCallersOnly] private static void CustomInfo(Native.IEvents* events, Native.CustomInfoProperties* info) { Record(events, info); }
}

/// <summary>
/// Each NextEvent delivers the next queued event; the input ends when none is left.
/// </summary>
internal sealed unsafe class NativeInput : NativeObject
{
    private static readonly Native.IInteractiveInput.Table* Functions = MakeTable();

    public readonly Queue<Action> Pending = new Queue<Action>();

    public NativeInput() : base(Functions)
    {
    }

    public Native.IMonolingualInput* Input
    {
        get { return (Native.IMonolingualInput*)_Block; }
    }

    private static Native.IInteractiveInput.Table* MakeTable()
    {
        Native.IInteractiveInput.Table* table = (Native.IInteractiveInput.Table*)NativeMemory.Alloc((nuint)sizeof(Native.IInteractiveInput.Table));
        table->NextEvent = &NextEvent;
        table->IsEndOfInput = &IsEndOfInput;
        return table;
    }

    [UnmanagedCallersOnly]
    private static byte NextEvent(Native.IInteractiveInput* input)
    {
        Queue<Action> pending = Owner<NativeInput>(input).Pending;
        if (pending.Count == 0)
        {
            return 0;
        }
        pending.Dequeue()();
        return 1;
    }

    [UnmanagedCallersOnly]
    private static byte IsEndOfInput(Native.IInteractiveInput* input)
    {
        return (byte)(Owner<NativeInput>(input).Pending.Count == 0 ? 1 : 0);
    }
}

internal sealed unsafe class NativeReporter : NativeObject
{
    private static readonly Native.IProgressReporter.Table* Functions = MakeTable();

    public readonly List<byte> Percents = new List<byte>();

    public NativeReporter() : base(Functions)
    {
    }

    public Native.IProgressReporter* Reporter
    {
        get { return (Native.IProgressReporter*)_Block; }
    }

    private static Native.IProgressReporter.Table* MakeTable()
    {
        Native.IProgressReporter.Table* table = (Native.IProgressReporter.Table*)NativeMemory.Alloc((nuint)sizeof(Native.IProgressReporter.Table));
        table->SetPercent = &SetPercent;
        return table;
    }

    [UnmanagedCallersOnly]
    private static void SetPercent(Native.IProgressReporter* reporter, byte percent)
    {
        Owner<NativeReporter>(reporter).Percents.Add(percent);
    }
}

internal static unsafe class NativeString
{
    /// <summary>
    /// A framework string of the text, on the C heap as the framework's strings are.
    /// </summary>
    public static std.WideString Of(string text)
    {
        return new std.WideString { Chars = (char*)Marshal.StringToHGlobalUni(text) };
    }
}
