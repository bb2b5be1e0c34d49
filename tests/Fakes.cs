/*
 * Managed fakes for the wrapper tests: Recorder lists each event it gets, and Stage exposes what a
 * component kept from Initialise. Filter plays every filter role, logging each Initialise call and
 * handing events and progress to the objects it was given. Filter's Parse uses Output and
 * Progress, so the seven-argument Initialise must run first. Write likewise needs Input from one
 * of the overloads that take an IInput.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Drarovex.Filters.Wrappers.DotNet;

/// <summary>
/// A managed events sink that records each event with the object it was given.
/// </summary>
internal sealed class Recorder : IEvents
{
    /// <summary>
    /// Each entry pairs the event's method name with its argument, or with null for events without
    /// one.
    /// </summary>
    public readonly List<(string Name, object Properties)> Received = new List<(string, object)>();

    /// <summary>
    /// CallerMemberName fills name with the calling method's name, so Text(t) records ("Text", t).
    /// </summary>
    private void Add(object properties, [CallerMemberName] string name = null)
    {
        Received.Add((name, properties));
    }

    public void StartOfInput(InputProperties Input) { Add(Input); }
    public void EndOfInput() { Add(null); }
    public void Text(TextProperties Text) { Add(Text); }
    public void Tag(TagProperties Tag) { Add(Tag); }
    public void StartSegment(SegmentProperties Seg) { Add(Seg); }
    public void EndSegment() { Add(null); }
    public void CustomInfo(CustomInfoProperties Info) { Add(Info); }
}

/// <summary>
/// A filter author's pass-through stage, which shows what Initialise kept.
/// </summary>
internal sealed class Stage : ComponentImpl
{
    public string Kept
    {
        // Joins the three values Initialise stored, so a test can compare them as one string.
        get { return $"{_Lcid} {_Settings} {_ScanInfo}"; }
    }
}

/// <summary>
/// A .NET scanner, parser, writer and preview writer in one, recording how it is initialised.
/// </summary>
internal sealed class Filter : IScanner, IParser, IWriter, IPreviewWriter
{
    public readonly List<string> Initialised = new List<string>();
    public readonly Recorder Received = new Recorder();
    public readonly SegmentProperties Segment = new SegmentProperties();
    public IProgressReporter Progress;
    public IEvents Output;
    public IInput Input;
    /// <summary>Parse answers true this many times, then false.</summary>
    public int ParsesLeft = 1;
    /// <summary>The answer of Scan, Write and ExternalViewing.</summary>
    public bool Answer = true;

    public short DetectedCodepage { get { return 0; } }
    public string ScanInfo { get { return null; } }
    public string ActualFilePath { get { return null; } }
    public bool ExternalViewing { get { return Answer; } }

    public void Initialise(string FilePath, string Settings, short SuggestedCodepage, int Lcid)
    {
        // Each Initialise overload logs its arguments as one space-joined line, in call order.
        Initialised.Add($"{FilePath} {Settings} {SuggestedCodepage} {Lcid}");
    }

    public void Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IProgressReporter ProgressReporter, IEvents Output)
    {
        Initialised.Add($"{FilePath} {Settings} {Lcid} {Codepage} {ScanInfo}");
        Progress = ProgressReporter;
        this.Output = Output;
    }

    public IEvents Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IInput Input)
    {
        Initialised.Add($"{FilePath} {Settings} {Lcid} {Codepage} {ScanInfo}");
        this.Input = Input;
        // Returns Received, so events sent to the returned sink are recorded.
        return Received;
    }

    public IEvents Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IInput Input, bool isDual)
    {
        Initialised.Add($"{FilePath} {Settings} {Lcid} {Codepage} {ScanInfo} {isDual}");
        this.Input = Input;
        return Received;
    }

    public bool Scan()
    {
        return Answer;
    }

    public bool Parse()
    {
        // Starts a segment on every call, including the one that returns false, and sets progress
        // to 50.
        Output.StartSegment(Segment);
        Progress.Percent = 50;
        // Post-decrement: with ParsesLeft at 1, the first call returns true and later calls return
        // false.
        return ParsesLeft-- > 0;
    }

    public bool Write()
    {
        // Drains the input until NextEvent reports false, then returns the configured Answer.
        while (Input.NextEvent())
        {
        }
        return Answer;
    }
}
