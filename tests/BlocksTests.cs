/*
 * Drives Module1's entry points the way the framework would: each test allocates a zeroed block,
 * fills its handle slots with a Filter or Recorder, sets its string and number fields, calls the
 * entry points and checks what the managed object recorded. The tests expect Filter.Initialised to
 * hold one entry of Initialise's arguments, so a single entry shows that the block initialised
 * once however many calls followed. Four tests end with a block whose handle holds null, checking
 * that the entry points then answer false or leave the block's preset value alone instead of
 * failing.
 */
using System;
using System.Runtime.InteropServices;
using Drarovex.Filters.Wrappers.DotNet;
using Xunit;

/// <summary>
/// The framework driving .NET filters: each test makes a block, fills it and calls Module1.
/// </summary>
public unsafe class BlocksTests
{
    /// <summary>
    /// AllocZeroed gives a block with every field zero, as a fresh framework block would be, so
    /// Initialised and the result flags start false.
    /// </summary>
    private static T* New<T>() where T : unmanaged
    {
        return (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
    }

    [Fact]
    public void ScannerInitialisesOnceAndKeepsTheScanResult()
    {
        Filter filter = new Filter();
        DotNetAsFileScanner* scanner = New<DotNetAsFileScanner>();
        Module1.AllocScannerHandle(&scanner->Scanner, filter);
        scanner->FilePath = NativeString.Of("in.txt");
        scanner->Settings = NativeString.Of("settings");
        scanner->Codepage = 1252;
        scanner->Lcid = 1033;
        Module1.ScanFile(scanner);
        Assert.True(Module1.GetScanResult(scanner));
        // With Answer false the second ScanFile's result turns false, so each call scans again
        // while Initialise still runs only once.
        filter.Answer = false;
        Module1.ScanFile(scanner);
        Assert.False(Module1.GetScanResult(scanner));
        // The one entry holds path, settings, suggested codepage and Lcid, in that order.
        Assert.Equal(new[] { "in.txt settings 1252 1033" }, filter.Initialised);

        DotNetAsFileScanner* empty = New<DotNetAsFileScanner>();
        Module1.AllocScannerHandle(&empty->Scanner, null);
        // The preset true survives ScanFile on a block with no scanner, so the stored result is
        // left as it was.
        empty->ScanResult = true;
        Module1.ScanFile(empty);
        Assert.True(Module1.GetScanResult(empty));
    }

    [Fact]
    public void ParserParsesOnceACallUntilFinished()
    {
        Filter filter = new Filter();
        NativeSink sink = new NativeSink();
        NativeReporter reporter = new NativeReporter();
        DotNetAsMonolingualParser* parser = New<DotNetAsMonolingualParser>();
        Module1.AllocParserHandle(&parser->Parser, filter);
        parser->FilePath = NativeString.Of("in.txt");
        parser->Settings = NativeString.Of("settings");
        parser->ScanInfo = NativeString.Of("scan");
        parser->Lcid = 1033;
        parser->Codepage = 932;
        parser->ProgressReporter = reporter.Reporter;
        Module1.SetMonolingualEvents(parser, sink.Events);

        // Two ParseNext calls succeed and the second finishes the parse; a third call after
        // finishing returns false.
        Assert.True(Module1.ParseNext(parser));
        Assert.False(Module1.IsParseFinished(parser));
        Assert.True(Module1.ParseNext(parser));
        Assert.True(Module1.IsParseFinished(parser));
        Assert.False(Module1.ParseNext(parser));
        // The parser's entry orders Lcid before codepage and adds the scan info, unlike the
        // scanner's.
        Assert.Equal(new[] { "in.txt settings 1033 932 scan" }, filter.Initialised);
        IntPtr segment = (IntPtr)filter.Segment.Impl;
        // Both events carry the same native block, the one behind the filter's SegmentProperties,
        // rather than a new block for each call.
        Assert.Equal(new[] { ("StartSegment", segment), ("StartSegment", segment) }, sink.Received);
        // Each of the two parses reports 50 through the block's ProgressReporter.
        Assert.Equal(new byte[] { 50, 50 }, reporter.Percents);

        DotNetAsMonolingualParser* empty = New<DotNetAsMonolingualParser>();
        Module1.AllocParserHandle(&empty->Parser, null);
        // With no parser, ParseNext fails and the parse still counts as unfinished.
        Assert.False(Module1.ParseNext(empty));
        Assert.False(Module1.IsParseFinished(empty));
    }

    [Fact]
    public void WriterPullsTheFrameworksEventsIntoItsSink()
    {
        Filter filter = new Filter();
        NativeInput input = new NativeInput();
        DotNetAsMonolingualWriter* writer = New<DotNetAsMonolingualWriter>();
        Module1.AllocWriterHandle(&writer->Writer, filter);
        // The events slot starts without a target; the assertions below show that the events
        // pulled during WriteMonolingual still reach the filter.
        Module1.AllocEventsHandle(&writer->Events.Target, null);
        writer->FilePath = NativeString.Of("out.txt");
        writer->Settings = NativeString.Of("settings");
        writer->ScanInfo = NativeString.Of("scan");
        writer->Lcid = 1033;
        writer->Codepage = 1252;
        Module1.SetMonolingualWriterInput(writer, input.Input);
        // A pointer to the events block embedded in the writer block; the queued actions notify
        // through it when the writer's input pulls them.
        DotNetAsEvents* events = (DotNetAsEvents*)Module1.GetMonolingualWriterEvents(writer);
        input.Pending.Enqueue(() => Module1.NotifyEndSegment(events));
        input.Pending.Enqueue(() => Module1.NotifyEndOfInput(events));

        Assert.True(Module1.WriteMonolingual(writer));
        filter.Answer = false;
        Assert.False(Module1.WriteMonolingual(writer));
        Assert.Equal(new[] { "out.txt settings 1033 1252 scan" }, filter.Initialised);
        // Two events in all, one for each queued action; the second write added none.
        Assert.Equal(new (string, object)[] { ("EndSegment", null), ("EndOfInput", null) }, filter.Received.Received);

        DotNetAsMonolingualWriter* empty = New<DotNetAsMonolingualWriter>();
        Module1.AllocWriterHandle(&empty->Writer, null);
        Assert.False(Module1.WriteMonolingual(empty));
    }

    [Fact]
    public void PreviewWriterInitialisesOnceForEitherCall()
    {
        Filter filter = new Filter();
        NativeInput input = new NativeInput();
        DotNetAsPreviewWriter* writer = New<DotNetAsPreviewWriter>();
        Module1.AllocPreviewWriterHandle(&writer->Writer, filter);
        Module1.AllocEventsHandle(&writer->Events.Target, null);
        writer->FilePath = NativeString.Of("preview.htm");
        writer->Settings = NativeString.Of("settings");
        writer->ScanInfo = NativeString.Of("scan");
        writer->Lcid = 1033;
        writer->Codepage = 1252;
        writer->IsDual = true;
        Module1.SetPreviewWriterInput(writer, input.Input);
        DotNetAsEvents* events = (DotNetAsEvents*)Module1.GetPreviewWriterEvents(writer);
        input.Pending.Enqueue(() => Module1.NotifyEndOfInput(events));

        Assert.True(Module1.GetExternalViewing(writer));
        filter.Answer = false;
        Assert.False(Module1.WritePreview(writer));
        // GetExternalViewing and WritePreview share one initialisation, and the entry ends with
        // IsDual as True.
        Assert.Equal(new[] { "preview.htm settings 1033 1252 scan True" }, filter.Initialised);
        Assert.Equal(new (string, object)[] { ("EndOfInput", null) }, filter.Received.Received);

        DotNetAsPreviewWriter* empty = New<DotNetAsPreviewWriter>();
        Module1.AllocPreviewWriterHandle(&empty->Writer, null);
        // With no preview writer both calls answer false.
        Assert.False(Module1.WritePreview(empty));
        Assert.False(Module1.GetExternalViewing(empty));
    }

    [Fact]
    public void FrameworkEventsReachTheirManagedTargetOrAreDropped()
    {
        DotNetAsEvents* events = New<DotNetAsEvents>();
        Module1.AllocEventsHandle(&events->Target, null);
        // With no target both notifications are dropped without error; the recorder set afterwards
        // holds only the two sent after it, so nothing was kept for later.
        Module1.NotifyEndSegment(events);
        Module1.NotifyEndOfInput(events);
        Recorder recorder = new Recorder();
        Module1.SetEventsTarget(events, recorder);
        Module1.NotifyEndSegment(events);
        Module1.NotifyEndOfInput(events);
        Assert.Equal(new (string, object)[] { ("EndSegment", null), ("EndOfInput", null) }, recorder.Received);
    }

    [Fact]
    public void InteractiveParserKeepsItsInputAndOutputAndFeedsItsComponent()
    {
        NativeInput input = new NativeInput();
        NativeSink sink = new NativeSink();
        DotNetAsInteractiveParser* parser = New<DotNetAsInteractiveParser>();
        Module1.SetInteractiveInput(parser, input.Input);
        Module1.SetInteractiveEvents(parser, sink.Events);
        // The events block embedded in the interactive parser block; its slot is allocated just
        // below.
        DotNetAsEvents* events = (DotNetAsEvents*)Module1.GetInteractiveEvents(parser);
        Module1.AllocEventsHandle(&events->Target, null);
        Recorder output = new Recorder();
        ComponentImpl component = new ComponentImpl();
        // The component's Initialise returns the IEvents that becomes the block's target, so a
        // notification on the block passes through the component to its output recorder.
        Module1.SetEventsTarget(events, component.Initialise(1033, "", "", null, output));
        Module1.NotifyEndSegment(events);

        Assert.Equal(new (string, object)[] { ("EndSegment", null) }, output.Received);
        // The getters return the same pointers that the setters stored.
        Assert.True(Module1.GetInteractiveInput(parser) == input.Input);
        Assert.True(Module1.GetInteractiveOutput(parser) == sink.Events);
    }

    [Fact]
    public void HandleSlotsKeepTheirValueAndCopiesOutliveTheOriginal()
    {
        InputPropertiesHandle slot;
        InputPropertiesHandle copy;
        InputProperties properties = new InputProperties();
        Module1.InitInputPropertiesHandle(&slot);
        Assert.Null(Module1.GetInputPropertiesTarget(&slot));
        // Setting a target keeps the slot's handle value and changes only what it points to.
        IntPtr value = slot.Handle;
        Module1.SetInputPropertiesTarget(&slot, properties);
        Assert.Equal(value, slot.Handle);
        Assert.Same(properties, Module1.GetInputPropertiesTarget(&slot));

        // The copy gets its own handle: after the original is freed and zeroed, the copy still
        // resolves to the same object, and it is freed separately.
        Module1.CopyInputPropertiesHandle(&copy, &slot);
        Module1.FreeInputPropertiesHandle(&slot);
        Assert.Equal(IntPtr.Zero, slot.Handle);
        Assert.Same(properties, Module1.GetInputPropertiesTargetCopy(&copy));
        Module1.FreeInputPropertiesHandle(&copy);
    }
}
