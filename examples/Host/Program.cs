// The shortest start: plays the framework's part for one file. It makes a scanner, a parser and a
// writer block, fills their handles and fields, and calls Module1 on them; the three .NET filters
// below are what a filter author would write.
using System;
using System.Collections.Generic;
using System.IO;
using Drarovex.Filters.Wrappers.DotNet;

/// <summary>
/// Plays the framework's three stages for one file in order, scan, parse and write, each block fed
/// from the one before: the parser takes the scanner's detected codepage and scan info, and the
/// writer replays the event names that the parser's sink recorded.
/// </summary>
internal static unsafe class Program
{
    internal static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project examples/Host -- FILE");
            return 2;
        }
        try
        {
            Run(args[0]);
            return 0;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static void Run(string path)
    {
        Scanner scanner = new Scanner();
        DotNetAsFileScanner scanning = default;
        // The handle is allocated before ScanFile, since Module1 reaches the managed Scanner
        // through this slot of the block.
        Module1.AllocScannerHandle(&scanning.Scanner, scanner);
        scanning.FilePath = NativeString.Of(path);
        scanning.Settings = NativeString.Of("");
        scanning.Codepage = 1252;
        scanning.Lcid = 1033;
        Module1.ScanFile(&scanning);
        // The codepage is cast to ushort for printing: a UTF-8 file stores 65001 as the short
        // -535, and the cast turns it back into 65001.
        Console.WriteLine($"scan: {Module1.GetScanResult(&scanning)}, codepage {(ushort)scanner.DetectedCodepage}");

        NativeSink sink = new NativeSink();
        NativeReporter reporter = new NativeReporter();
        DotNetAsMonolingualParser parsing = default;
        Module1.AllocParserHandle(&parsing.Parser, new Parser());
        // The parser block reuses the scanner's string pointers instead of making new ones, so
        // both blocks point at the same C-heap buffers.
        parsing.FilePath = scanning.FilePath;
        parsing.Settings = scanning.Settings;
        parsing.ScanInfo = NativeString.Of(scanner.ScanInfo);
        parsing.Lcid = scanning.Lcid;
        parsing.Codepage = scanner.DetectedCodepage;
        parsing.ProgressReporter = reporter.Reporter;
        Module1.SetMonolingualEvents(&parsing, sink.Events);
        // Cursors into the sink's and reporter's lists, so each pass prints only what the latest
        // ParseNext added.
        int events = 0;
        int percents = 0;
        while (Module1.ParseNext(&parsing))
        {
            for (; events < sink.Received.Count; events++)
            {
                Console.WriteLine($"event: {sink.Received[events].Name}");
            }
            for (; percents < reporter.Percents.Count; percents++)
            {
                Console.WriteLine($"progress: {reporter.Percents[percents]}%");
            }
        }

        // The writer pulls the parser's events back through the host's input, one a NextEvent.
        NativeInput input = new NativeInput();
        DotNetAsMonolingualWriter writing = default;
        Module1.AllocWriterHandle(&writing.Writer, new Writer());
        // The events slot is allocated without a target; Deliver reads it only while
        // WriteMonolingual is pulling events.
        Module1.AllocEventsHandle(&writing.Events.Target, null);
        writing.FilePath = NativeString.Of(path + ".out");
        writing.Settings = parsing.Settings;
        writing.ScanInfo = parsing.ScanInfo;
        writing.Lcid = parsing.Lcid;
        writing.Codepage = parsing.Codepage;
        Module1.SetMonolingualWriterInput(&writing, input.Input);
        // A pointer into the writing struct on this stack frame; the queued lambdas capture it,
        // which works only because they all run inside WriteMonolingual before Run returns.
        DotNetAsEvents* target = (DotNetAsEvents*)Module1.GetMonolingualWriterEvents(&writing);
        // Only the names are replayed: the native block pointers the sink recorded are dropped,
        // and Deliver builds fresh property objects.
        foreach ((string name, IntPtr _) in sink.Received)
        {
            input.Pending.Enqueue(() => Deliver(target, name));
        }
        Module1.WriteMonolingual(&writing);
        Console.WriteLine($"wrote {path}.out");
    }

    /// <summary>
    /// Turns one recorded name back into a call: events with properties go straight to the managed
    /// target, the two end events go through Module1's Notify functions on the block, and any other
    /// name, such as Tag, is ignored.
    /// </summary>
    private static void Deliver(DotNetAsEvents* events, string name)
    {
        IEvents target = Module1.GetEventsTarget(&events->Target);
        switch (name)
        {
            case "StartOfInput": target.StartOfInput(new InputProperties()); break;
            case "StartSegment": target.StartSegment(new SegmentProperties()); break;
            case "Text": target.Text(new TextProperties()); break;
            case "EndSegment": Module1.NotifyEndSegment(events); break;
            case "EndOfInput": Module1.NotifyEndOfInput(events); break;
        }
    }

    /// <summary>
    /// Detects UTF-8 by its byte-order mark, else keeps the suggested codepage.
    /// </summary>
    private sealed class Scanner : IScanner
    {
        private string _FilePath;
        private short _Suggested;

        public short DetectedCodepage { get; private set; }
        public string ScanInfo { get { return ""; } }

        public void Initialise(string FilePath, string Settings, short SuggestedCodepage, int Lcid)
        {
            _FilePath = FilePath;
            _Suggested = SuggestedCodepage;
        }

        public bool Scan()
        {
            // Reads the whole file and checks its first three bytes; a file shorter than three
            // bytes never matches.
            bool utf8 = File.ReadAllBytes(_FilePath).AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
            // unchecked because 65001 exceeds short.MaxValue 32767; it is stored as 65001 - 65536
            // = -535.
            DetectedCodepage = utf8 ? unchecked((short)65001) : _Suggested;
            return true;
        }
    }

    /// <summary>
    /// One segment of text a line, one line a Parse.
    /// </summary>
    private sealed class Parser : IParser
    {
        private string[] _Lines;
        private int _Next;
        private IProgressReporter _Progress;
        private IEvents _Output;

        public void Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IProgressReporter ProgressReporter, IEvents Output)
        {
            _Lines = File.ReadAllLines(FilePath);
            _Progress = ProgressReporter;
            _Output = Output;
        }

        /// <summary>
        /// Each call sends one segment, and the first call also sends StartOfInput; the call that
        /// finds no lines left sends EndOfInput and returns false. For two lines: call 1 sends
        /// StartOfInput and a segment, percent 50; call 2 a segment, percent 100; call 3 EndOfInput
        /// and false.
        /// </summary>
        public bool Parse()
        {
            if (_Next == 0)
            {
                _Output.StartOfInput(new InputProperties());
            }
            if (_Next == _Lines.Length)
            {
                _Output.EndOfInput();
                return false;
            }
            _Output.StartSegment(new SegmentProperties());
            _Output.Text(new TextProperties());
            _Output.EndSegment();
            _Next++;
            // Multiplying before dividing keeps integer division from truncating to 0: three lines
            // give 33, 66, 100. The end check above means Length is never 0 here.
            _Progress.Percent = (byte)(100 * _Next / _Lines.Length);
            return true;
        }
    }

    /// <summary>
    /// Writes one line for each event it receives.
    /// </summary>
    private sealed class Writer : ComponentImpl, IWriter
    {
        private readonly List<string> _Received = new List<string>();
        private string _FilePath;

        /// <summary>
        /// Keeps the output path and hands the rest to ComponentImpl's Initialise with no output;
        /// the IEvents that call returns is what this Initialise returns.
        /// </summary>
        public IEvents Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IInput Input)
        {
            _FilePath = FilePath;
            return Initialise(Lcid, Settings, ScanInfo, Input, null);
        }

        public bool Write()
        {
            // Each NextEvent runs one queued Deliver, whose calls land on the overrides below; the
            // loop stops when the input reports that nothing is left.
            while (p_Input.NextEvent())
            {
            }
            File.WriteAllLines(_FilePath, _Received);
            return true;
        }

        public override void StartOfInput(InputProperties Input) { _Received.Add("StartOfInput"); }
        public override void StartSegment(SegmentProperties Seg) { _Received.Add("StartSegment"); }
        public override void Text(TextProperties Text) { _Received.Add("Text"); }
        public override void EndSegment() { _Received.Add("EndSegment"); }
        public override void EndOfInput() { _Received.Add("EndOfInput"); }
    }
}
