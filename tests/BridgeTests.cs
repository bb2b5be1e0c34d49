/*
 * Checks DotNetEvents, DotNetInput and DotNetProgressReporter against the host's NativeSink,
 * NativeInput and NativeReporter: each wrapper is given a native block, its calls go through that
 * block's function table, and the test reads what the host object recorded. The last test also
 * checks that Module1's probes reject null and read-only blocks, and that a wrapper refused once
 * stays refused.
 */
using System;
using System.Runtime.InteropServices;
using Drarovex.Filters.Wrappers.DotNet;
using Xunit;
using Native = FilterFramework;

/// <summary>
/// A .NET filter talking to the framework's native objects.
/// </summary>
public unsafe class BridgeTests
{
    [Fact]
    public void EventsReachTheNativeSinkWithTheManagedObjectsBlocks()
    {
        NativeSink sink = new NativeSink();
        InputProperties input = new InputProperties();
        TextProperties text = new TextProperties();
        TagProperties tag = new TagProperties();
        SegmentProperties segment = new SegmentProperties();
        CustomInfoProperties info = new CustomInfoProperties();
        // The sink records each call's name with the Impl pointer of the managed properties
        // object; the two end events carry no properties and so record zero.
        using (DotNetEvents events = new DotNetEvents(sink.Events))
        {
            events.StartOfInput(input);
            events.StartSegment(segment);
            events.Text(text);
            events.Tag(tag);
            events.CustomInfo(info);
            events.EndSegment();
            events.EndOfInput();
        }
        Assert.Equal(new (string, IntPtr)[]
        {
            ("StartOfInput", (IntPtr)input.Impl), ("StartSegment", (IntPtr)segment.Impl),
            ("Text", (IntPtr)text.Impl), ("Tag", (IntPtr)tag.Impl), ("CustomInfo", (IntPtr)info.Impl),
            ("EndSegment", IntPtr.Zero), ("EndOfInput", IntPtr.Zero)
        }, sink.Received);
    }

    [Fact]
    public void InputGivesTheNativeInputsAnswers()
    {
        NativeInput native = new NativeInput();
        bool delivered = false;
        native.Pending.Enqueue(() => delivered = true);
        // IMonolingualInput starts with an IInteractiveInput, so the cast gives the same address.
        DotNetInput input = new DotNetInput((Native.IInteractiveInput*)native.Input);
        // With one action queued the input is not at its end; NextEvent runs the action and
        // returns true, after which the queue is empty.
        Assert.False(input.IsEndOfInput);
        Assert.True(input.NextEvent());
        Assert.True(delivered);
        Assert.True(input.IsEndOfInput);
        Assert.False(input.NextEvent());
    }

    [Fact]
    public void PercentReachesTheNativeReporter()
    {
        NativeReporter native = new NativeReporter();
        new DotNetProgressReporter(native.Reporter).Percent = 40;
        Assert.Equal(new byte[] { 40 }, native.Percents);
    }

    [DllImport("libc")]
    private static extern void* mmap(void* address, nuint length, int protection, int flags, int file, nint offset);

    [DllImport("libc")]
    private static extern int mprotect(void* address, nuint length, int protection);

    [Fact]
    public void PointersThatFailTheWriteProbeAreDroppedForGood()
    {
        // Null pointers fail both probes; a DotNetInput over null reads as ended, and a reporter
        // over null takes a percent without throwing.
        Assert.False(Module1.IsInteractiveInputValid(null));
        Assert.False(Module1.IsProgressReporterValid(null));
        DotNetInput none = new DotNetInput(null);
        Assert.False(none.NextEvent());
        Assert.True(none.IsEndOfInput);
        new DotNetProgressReporter(null).Percent = 1;

        // A live input's block on a page that is read-only at first: PROT_READ 1, PROT_WRITE 2,
        // MAP_PRIVATE | MAP_ANONYMOUS 0x22.
        NativeInput native = new NativeInput();
        native.Pending.Enqueue(() => { });
        byte* page = (byte*)mmap(null, 4096, 3, 0x22, -1, 0);
        // The sixteen bytes are the NativeObject block, its table pointer and owner handle, so the
        // copy answers calls as the live input does.
        Buffer.MemoryCopy(native.Input, page, 16, 16);
        mprotect(page, 4096, 1);
        // The write probe fails on the read-only page, and an input built on it refuses NextEvent.
        Assert.False(Module1.IsInteractiveInputValid((Native.IInteractiveInput*)page));
        DotNetInput input = new DotNetInput((Native.IInteractiveInput*)page);
        Assert.False(input.NextEvent());

        mprotect(page, 4096, 3);
        // Once the page is writable again the probe passes, yet the input stays ended and its
        // action is still queued, so the native NextEvent was never called.
        Assert.True(Module1.IsInteractiveInputValid((Native.IInteractiveInput*)page));
        Assert.True(input.IsEndOfInput);
        Assert.False(input.NextEvent());
        Assert.Single(native.Pending);

        NativeReporter reporter = new NativeReporter();
        Assert.True(Module1.IsProgressReporterValid(reporter.Reporter));
        Buffer.MemoryCopy(reporter.Reporter, page, 16, 16);
        mprotect(page, 4096, 1);
        Assert.False(Module1.IsProgressReporterValid((Native.IProgressReporter*)page));
        DotNetProgressReporter progress = new DotNetProgressReporter((Native.IProgressReporter*)page);
        // Neither percent, sent before or after the page became writable, reaches the reporter.
        progress.Percent = 1;
        mprotect(page, 4096, 3);
        progress.Percent = 2;
        Assert.Empty(reporter.Percents);
    }
}
