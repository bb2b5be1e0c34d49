/*
 * Connects native filter framework objects to managed filter components by keeping GCHandles in
 * pointer-sized slots inside native memory and by reading and writing native fields at fixed byte
 * offsets. The preview writer, file scanner, monolingual parser and monolingual writer blocks each
 * keep their managed component's handle at offset 4, plus a flag byte that stays zero until the
 * first Write, Scan or Parse call. That first call runs the matching Initialize method, which
 * copies the native strings into managed ones and gives the component its input, events or
 * progress wrappers. Writers get a managed events object back from Initialise, and it becomes the
 * target of the events block embedded in their native struct. Handle slots follow one life cycle:
 * Init, Alloc or Copy allocates, Set changes the target, and Free releases and zeroes the slot,
 * after which reading it throws. Formatting accessors map each attribute to its offset and pass
 * font name and colour copies to the native library.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Managed = Drarovex.Filters.Wrappers.DotNet;
using Native = FilterFramework;

internal unsafe partial class Module1
{
    /// <summary>
    /// With ThisCall the first argument, target, is passed as the native this pointer, so the call
    /// acts as an assignment on the target string; SetFontName does not use the pointer it returns.
    /// </summary>
    [DllImport("filterframework", EntryPoint = "AssignStringCopy", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern std.WideString* AssignStringCopy(std.WideString* target, std.WideString* source);

    /// <summary>
    /// Fills target from source and returns a pointer; GetFontColour uses it to write into storage
    /// the caller supplies.
    /// </summary>
    [DllImport("filterframework", EntryPoint = "CopyColour")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern Native.Colour* CopyColour(Native.Colour* target, Native.Colour* source);

    /// <summary>
    /// Used by SetFontColour, and so by InitFormatting and AssignFormatting, to write the colour
    /// kept at offset 48 of a formatting block.
    /// </summary>
    [DllImport("filterframework", EntryPoint = "AssignColour")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern Native.Colour* AssignColour(Native.Colour* target, Native.Colour* source);

    /// <summary>
    /// The Win32 call returns nonzero when the process cannot write the whole range; the pointer
    /// checks at the end pass a size of 4, so only the first four bytes are tested.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "IsBadWritePtr", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int IsBadWritePtr(void* pointer, uint size);

    /// <summary>
    /// A raw, uninitialised block on the C heap, as the framework's operator new gives it.
    /// </summary>
    internal static void* AllocateMemory(uint size)
    {
        // NativeMemory.Alloc throws OutOfMemoryException instead of returning null when the block
        // cannot be had, and it leaves the contents as they were.
        return NativeMemory.Alloc(size);
    }

    /// <summary>
    /// Releases a block from AllocateMemory; NativeMemory.Free does nothing for a null pointer.
    /// </summary>
    internal static void delete(void* memory)
    {
        NativeMemory.Free(memory);
    }

    /// <summary>
    /// The managed string of a native one's characters, empty when it has none.
    /// </summary>
    private static string ManagedString(std.WideString* text)
    {
        // The string(char*) constructor copies characters up to the first null character, so
        // anything after an embedded null is dropped, and a null Chars pointer gives an empty
        // string.
        return new string(GetWideChars(text));
    }

    /// <summary>
    /// Reads the managed handle stored in a native slot.
    /// </summary>
    private static GCHandle HandleAt(void* slot)
    {
        // The slot holds the IntPtr form of a GCHandle; a zero slot, as FreeHandleAt leaves it,
        // makes FromIntPtr throw InvalidOperationException, so every reader needs a slot that
        // holds a live handle.
        return GCHandle.FromIntPtr(*(IntPtr*)slot);
    }

    /// <summary>
    /// Allocates a new handle for the object and stores it in the slot.
    /// </summary>
    private static void StoreNewHandle(void* slot, object target)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(target));
    }

    /// <summary>
    /// Frees the handle held in the slot and clears the slot.
    /// </summary>
    private static void FreeHandleAt(void* slot)
    {
        // The slot value is read before Free, because Free invalidates the handle. The slot is
        // zeroed afterwards, so a later read fails in HandleAt instead of reaching a freed handle.
        GCHandle handle = HandleAt(slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    /// <summary>
    /// Retargets the existing handle instead of allocating a new one, so the slot keeps its value;
    /// the slot must hold a live handle, as HandleAt requires.
    /// </summary>
    private static void SetHandleTarget(void* slot, object target)
    {
        GCHandle handle = HandleAt(slot);
        // GCHandle is a struct, but its Target setter changes the object the underlying handle
        // refers to, not just this local copy.
        handle.Target = target;
    }

    // Preview writer

    internal static void SetPreviewWriterInput(Managed.DotNetAsPreviewWriter* writer, Native.IMonolingualInput* input)
    {
        *(Native.IMonolingualInput**)((byte*)writer + 112) = input;
    }

    /// <summary>
    /// Returns the raw input pointer at offset 112, as SetPreviewWriterInput stored it; it is
    /// neither owned nor released here.
    /// </summary>
    internal static Native.IMonolingualInput* GetPreviewWriterInput(Managed.DotNetAsPreviewWriter* writer)
    {
        return *(Native.IMonolingualInput**)((byte*)writer + 112);
    }

    /// <summary>
    /// Returns the address of the events block embedded at offset 116, not a pointer read from
    /// there; that block's handle slot is four bytes further in, at writer offset 120, where
    /// SetEventsTarget writes.
    /// </summary>
    internal static Native.IEvents* GetPreviewWriterEvents(Managed.DotNetAsPreviewWriter* writer)
    {
        return (Native.IEvents*)((byte*)writer + 116);
    }

    /// <summary>
    /// Called from WritePreview or GetExternalViewing when the byte at offset 144 is still zero.
    /// </summary>
    private static void InitializePreviewWriter(Managed.DotNetAsPreviewWriter* writer)
    {
        // The events the writer returns receive what the framework sends to the embedded events.
        Managed.IEvents events = GetPreviewWriter(&writer->Writer).Initialise(ManagedString(&writer->FilePath), ManagedString(&writer->Settings), writer->Lcid, writer->Codepage, ManagedString(&writer->ScanInfo), new Managed.DotNetInput((Native.IInteractiveInput*)GetPreviewWriterInput(writer)), writer->IsDual);
        // Must follow Initialise, because the events object only exists once Initialise has
        // returned.
        SetEventsTarget((Managed.DotNetAsEvents*)GetPreviewWriterEvents(writer), events);
        // Set last, so if Initialise throws the writer stays uninitialised and the next call tries
        // again.
        writer->Initialised = true;
    }

    /// <summary>
    /// Returns false without initialising when the handle at offset 4 has no managed target;
    /// otherwise it initialises on first use and returns the managed writer's Write result.
    /// </summary>
    internal static bool WritePreview(Managed.DotNetAsPreviewWriter* writer)
    {
        if (HandleAt((byte*)writer + 4).Target == null)
        {
            return false;
        }
        // A zero byte at 144 marks a writer whose Initialise has not yet run.
        if (*((byte*)writer + 144) == 0)
        {
            InitializePreviewWriter(writer);
        }
        Managed.IPreviewWriter previewWriter = (Managed.IPreviewWriter)HandleAt((byte*)writer + 4).Target;
        return previewWriter.Write();
    }

    /// <summary>
    /// Follows the same steps as WritePreview, so reading ExternalViewing first also triggers
    /// initialisation; with no target it reports false.
    /// </summary>
    internal static bool GetExternalViewing(Managed.DotNetAsPreviewWriter* writer)
    {
        if (HandleAt((byte*)writer + 4).Target == null)
        {
            return false;
        }
        if (*((byte*)writer + 144) == 0)
        {
            InitializePreviewWriter(writer);
        }
        Managed.IPreviewWriter previewWriter = (Managed.IPreviewWriter)HandleAt((byte*)writer + 4).Target;
        return previewWriter.ExternalViewing;
    }

    // Events handle

    internal static EventsHandle* AllocEventsHandle(EventsHandle* handle, Managed.IEvents target)
    {
        // The slot must hold no live handle, because StoreNewHandle overwrites it without freeing
        // the old value; each Alloc pairs with one FreeEventsHandle.
        StoreNewHandle(handle, target);
        return handle;
    }

    internal static EventsHandle* CopyEventsHandle(EventsHandle* handle, EventsHandle* source)
    {
        // Allocates a second handle to the same managed object, so both slots keep it reachable
        // and each must be freed on its own; freeing one leaves the other valid.
        StoreNewHandle(handle, HandleAt(source).Target);
        return handle;
    }

    internal static void FreeEventsHandle(EventsHandle* handle)
    {
        // After this the slot is zero, and any Get or Set on it throws until a new handle is
        // stored.
        FreeHandleAt(handle);
    }

    internal static EventsHandle* SetEventsHandleTarget(EventsHandle* handle, Managed.IEvents target)
    {
        // Handles made earlier by CopyEventsHandle are separate handles, so they keep the old
        // target; only this handle changes.
        SetHandleTarget(handle, target);
        return handle;
    }

    internal static Managed.IEvents GetEventsTarget(EventsHandle* handle)
    {
        return (Managed.IEvents)HandleAt(handle).Target;
    }

    /// <summary>
    /// Returns the same reference as GetEventsTarget; no copy of the managed object is made.
    /// </summary>
    internal static Managed.IEvents GetEventsTargetCopy(EventsHandle* handle)
    {
        return (Managed.IEvents)HandleAt(handle).Target;
    }

    // Input properties handle

    internal static InputPropertiesHandle* InitInputPropertiesHandle(InputPropertiesHandle* handle)
    {
        // GCHandle.Alloc accepts null, so the slot holds a live handle with no target until
        // SetInputPropertiesTarget sets one; Get calls before that return null.
        StoreNewHandle(handle, null);
        return handle;
    }

    internal static InputPropertiesHandle* CopyInputPropertiesHandle(InputPropertiesHandle* handle, InputPropertiesHandle* source)
    {
        // The new handle shares the source's object, so changes made through either handle's
        // target are seen through both.
        StoreNewHandle(handle, HandleAt(source).Target);
        return handle;
    }

    internal static void FreeInputPropertiesHandle(InputPropertiesHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static InputPropertiesHandle* SetInputPropertiesTarget(InputPropertiesHandle* handle, Managed.InputProperties target)
    {
        SetHandleTarget(handle, target);
        return handle;
    }

    internal static Managed.InputProperties GetInputPropertiesTarget(InputPropertiesHandle* handle)
    {
        return (Managed.InputProperties)HandleAt(handle).Target;
    }

    /// <summary>
    /// Like GetInputPropertiesTarget, this returns the shared object itself, not a copy.
    /// </summary>
    internal static Managed.InputProperties GetInputPropertiesTargetCopy(InputPropertiesHandle* handle)
    {
        return (Managed.InputProperties)HandleAt(handle).Target;
    }

    // Segment properties handle

    internal static SegmentPropertiesHandle* InitSegmentPropertiesHandle(SegmentPropertiesHandle* handle)
    {
        // Starts with a null target; the casts in the Get methods pass null through, so a read
        // before SetSegmentPropertiesTarget yields null instead of throwing.
        StoreNewHandle(handle, null);
        return handle;
    }

    internal static SegmentPropertiesHandle* CopySegmentPropertiesHandle(SegmentPropertiesHandle* handle, SegmentPropertiesHandle* source)
    {
        StoreNewHandle(handle, HandleAt(source).Target);
        return handle;
    }

    internal static void FreeSegmentPropertiesHandle(SegmentPropertiesHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static SegmentPropertiesHandle* SetSegmentPropertiesTarget(SegmentPropertiesHandle* handle, Managed.SegmentProperties target)
    {
        // Keeps the slot value, so a handle copied earlier from this one still refers to the
        // previous object.
        SetHandleTarget(handle, target);
        return handle;
    }

    internal static Managed.SegmentProperties GetSegmentPropertiesTarget(SegmentPropertiesHandle* handle)
    {
        return (Managed.SegmentProperties)HandleAt(handle).Target;
    }

    internal static Managed.SegmentProperties GetSegmentPropertiesTargetCopy(SegmentPropertiesHandle* handle)
    {
        return (Managed.SegmentProperties)HandleAt(handle).Target;
    }

    // Text properties handle

    internal static TextPropertiesHandle* InitTextPropertiesHandle(TextPropertiesHandle* handle)
    {
        // Starts with a null target, as the other Init methods do.
        StoreNewHandle(handle, null);
        return handle;
    }

    internal static TextPropertiesHandle* CopyTextPropertiesHandle(TextPropertiesHandle* handle, TextPropertiesHandle* source)
    {
        StoreNewHandle(handle, HandleAt(source).Target);
        return handle;
    }

    internal static void FreeTextPropertiesHandle(TextPropertiesHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static TextPropertiesHandle* SetTextPropertiesTarget(TextPropertiesHandle* handle, Managed.TextProperties target)
    {
        SetHandleTarget(handle, target);
        return handle;
    }

    internal static Managed.TextProperties GetTextPropertiesTarget(TextPropertiesHandle* handle)
    {
        return (Managed.TextProperties)HandleAt(handle).Target;
    }

    internal static Managed.TextProperties GetTextPropertiesTargetCopy(TextPropertiesHandle* handle)
    {
        return (Managed.TextProperties)HandleAt(handle).Target;
    }

    // Tag properties handle

    internal static TagPropertiesHandle* InitTagPropertiesHandle(TagPropertiesHandle* handle)
    {
        // Starts with a null target; TagPropertiesHandle slots follow the same Init, Set and Free
        // order as the other property handles.
        StoreNewHandle(handle, null);
        return handle;
    }

    internal static TagPropertiesHandle* CopyTagPropertiesHandle(TagPropertiesHandle* handle, TagPropertiesHandle* source)
    {
        StoreNewHandle(handle, HandleAt(source).Target);
        return handle;
    }

    internal static void FreeTagPropertiesHandle(TagPropertiesHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static TagPropertiesHandle* SetTagPropertiesTarget(TagPropertiesHandle* handle, Managed.TagProperties target)
    {
        SetHandleTarget(handle, target);
        return handle;
    }

    internal static Managed.TagProperties GetTagPropertiesTarget(TagPropertiesHandle* handle)
    {
        return (Managed.TagProperties)HandleAt(handle).Target;
    }

    internal static Managed.TagProperties GetTagPropertiesTargetCopy(TagPropertiesHandle* handle)
    {
        return (Managed.TagProperties)HandleAt(handle).Target;
    }

    // Custom info properties handle

    internal static CustomInfoPropertiesHandle* InitCustomInfoPropertiesHandle(CustomInfoPropertiesHandle* handle)
    {
        // Starts with a null target, as the other Init methods do.
        StoreNewHandle(handle, null);
        return handle;
    }

    internal static CustomInfoPropertiesHandle* CopyCustomInfoPropertiesHandle(CustomInfoPropertiesHandle* handle, CustomInfoPropertiesHandle* source)
    {
        // Gives this slot its own handle to the source's object, which may be null if the source
        // was only initialised.
        StoreNewHandle(handle, HandleAt(source).Target);
        return handle;
    }

    internal static void FreeCustomInfoPropertiesHandle(CustomInfoPropertiesHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static Managed.CustomInfoProperties GetCustomInfoPropertiesTarget(CustomInfoPropertiesHandle* handle)
    {
        return (Managed.CustomInfoProperties)HandleAt(handle).Target;
    }

    internal static Managed.CustomInfoProperties GetCustomInfoPropertiesTargetCopy(CustomInfoPropertiesHandle* handle)
    {
        return (Managed.CustomInfoProperties)HandleAt(handle).Target;
    }

    // Preview writer handle

    internal static PreviewWriterHandle* AllocPreviewWriterHandle(PreviewWriterHandle* handle, Managed.IPreviewWriter target)
    {
        StoreNewHandle(handle, target);
        return handle;
    }

    internal static void FreePreviewWriterHandle(PreviewWriterHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static Managed.IPreviewWriter GetPreviewWriter(PreviewWriterHandle* handle)
    {
        // Returns the same reference as GetPreviewWriterTarget; InitializePreviewWriter reaches
        // the managed writer through this method.
        return (Managed.IPreviewWriter)HandleAt(handle).Target;
    }

    internal static Managed.IPreviewWriter GetPreviewWriterTarget(PreviewWriterHandle* handle)
    {
        return (Managed.IPreviewWriter)HandleAt(handle).Target;
    }

    // Events

    internal static Native.SafeEventsPtr* AssignSafeEvents(Native.SafeEventsPtr* holder, Native.IEvents* events)
    {
        // Stores only the raw pointer; the events object is neither copied nor released by this
        // assignment.
        holder->Events = events;
        return holder;
    }

    internal static void SetEventsTarget(Managed.DotNetAsEvents* events, Managed.IEvents output)
    {
        // An events block's handle slot sits four bytes in, so for the events embedded in a
        // preview writer at offset 116 this writes writer offset 120, and for a monolingual
        // writer's at 112 it writes 116.
        SetHandleTarget((byte*)events + 4, output);
    }

    internal static void NotifyEndOfInput(Managed.DotNetAsEvents* events)
    {
        // A null target is allowed; the notification is then dropped instead of passed on.
        Managed.IEvents target = (Managed.IEvents)HandleAt((byte*)events + 4).Target;
        if (target != null)
        {
            target.EndOfInput();
        }
    }

    internal static void NotifyEndSegment(Managed.DotNetAsEvents* events)
    {
        Managed.IEvents target = (Managed.IEvents)HandleAt((byte*)events + 4).Target;
        if (target != null)
        {
            target.EndSegment();
        }
    }

    // File scanner

    private static void InitializeFileScanner(Managed.DotNetAsFileScanner* scanner)
    {
        // Codepage comes before Lcid in this call, the other way round from the parser and writer
        // Initialise calls.
        GetScanner(&scanner->Scanner).Initialise(ManagedString(&scanner->FilePath), ManagedString(&scanner->Settings), scanner->Codepage, scanner->Lcid);
        // Set after Initialise returns, so if Initialise throws the flag stays clear and the next
        // ScanFile tries again.
        scanner->Initialised = true;
    }

    /// <summary>
    /// Returns without scanning, and without touching the result byte, when no managed scanner is
    /// attached.
    /// </summary>
    internal static void ScanFile(Managed.DotNetAsFileScanner* scanner)
    {
        if (HandleAt((byte*)scanner + 4).Target == null)
        {
            return;
        }
        // The byte at 80 is zero until the scanner has been initialised.
        if (*((byte*)scanner + 80) == 0)
        {
            InitializeFileScanner(scanner);
        }
        // The Scan result is not returned; it is stored as a bool at offset 81 for GetScanResult
        // to read.
        Managed.IScanner target = (Managed.IScanner)HandleAt((byte*)scanner + 4).Target;
        *(bool*)((byte*)scanner + 81) = target.Scan();
    }

    /// <summary>
    /// Reads the byte that ScanFile wrote at 81; any nonzero value counts as true, and before a
    /// scan has run it reports whatever that byte already held.
    /// </summary>
    internal static bool GetScanResult(Managed.DotNetAsFileScanner* scanner)
    {
        return *((byte*)scanner + 81) != 0;
    }

    internal static ScannerHandle* AllocScannerHandle(ScannerHandle* handle, Managed.IScanner target)
    {
        StoreNewHandle(handle, target);
        return handle;
    }

    internal static void FreeScannerHandle(ScannerHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static Managed.IScanner GetScanner(ScannerHandle* handle)
    {
        return (Managed.IScanner)HandleAt(handle).Target;
    }

    internal static Managed.IScanner GetScannerTarget(ScannerHandle* handle)
    {
        return (Managed.IScanner)HandleAt(handle).Target;
    }

    // Interactive parser

    internal static void SetInteractiveInput(Managed.DotNetAsInteractiveParser* parser, Native.IMonolingualInput* input)
    {
        *(Native.IMonolingualInput**)((byte*)parser + 72) = input;
    }

    /// <summary>
    /// This block keeps the input pointer at 72, an embedded events block at 76 and a stored output
    /// pointer at 104.
    /// </summary>
    internal static Native.IMonolingualInput* GetInteractiveInput(Managed.DotNetAsInteractiveParser* parser)
    {
        return *(Native.IMonolingualInput**)((byte*)parser + 72);
    }

    /// <summary>
    /// Returns an address inside the parser, unlike GetInteractiveOutput, which reads the pointer
    /// that SetInteractiveEvents wrote at 104.
    /// </summary>
    internal static Native.IEvents* GetInteractiveEvents(Managed.DotNetAsInteractiveParser* parser)
    {
        return (Native.IEvents*)((byte*)parser + 76);
    }

    internal static void SetInteractiveEvents(Managed.DotNetAsInteractiveParser* parser, Native.IEvents* output)
    {
        *(Native.IEvents**)((byte*)parser + 104) = output;
    }

    internal static Native.IEvents* GetInteractiveOutput(Managed.DotNetAsInteractiveParser* parser)
    {
        return *(Native.IEvents**)((byte*)parser + 104);
    }

    // Component handle

    internal static ComponentHandle* AllocComponentHandle(ComponentHandle* handle, Managed.IComponent target)
    {
        StoreNewHandle(handle, target);
        return handle;
    }

    internal static void FreeComponentHandle(ComponentHandle* handle)
    {
        FreeHandleAt(handle);
    }

    /// <summary>
    /// Returns the same reference as GetComponentTarget.
    /// </summary>
    internal static Managed.IComponent GetComponent(ComponentHandle* handle)
    {
        return (Managed.IComponent)HandleAt(handle).Target;
    }

    internal static Managed.IComponent GetComponentTarget(ComponentHandle* handle)
    {
        return (Managed.IComponent)HandleAt(handle).Target;
    }

    // Monolingual parser

    internal static void SetMonolingualEvents(Managed.DotNetAsMonolingualParser* parser, Native.IEvents* output)
    {
        // A pointer takes eight bytes here, so it is kept below the flags at 116 and 117.
        *(Native.IEvents**)((byte*)parser + 104) = output;
    }

    /// <summary>
    /// InitializeMonolingualParser captures the pointer read here, so SetMonolingualEvents has to
    /// run before the first ParseNext; a later change does not reach a parser that is already
    /// initialised.
    /// </summary>
    internal static Native.IEvents* GetMonolingualEvents(Managed.DotNetAsMonolingualParser* parser)
    {
        return *(Native.IEvents**)((byte*)parser + 104);
    }

    private static void InitializeMonolingualParser(Managed.DotNetAsMonolingualParser* parser)
    {
        // The progress reporter and the output events are wrapped afresh for this one Initialise
        // call; the parser is given no input object.
        GetParser(&parser->Parser).Initialise(ManagedString(&parser->FilePath), ManagedString(&parser->Settings), parser->Lcid, parser->Codepage, ManagedString(&parser->ScanInfo), new Managed.DotNetProgressReporter(parser->ProgressReporter), new Managed.DotNetEvents(GetMonolingualEvents(parser)));
        parser->Initialised = true;
    }

    /// <summary>
    /// Returns false when parsing has already finished or no managed parser is attached; otherwise
    /// it initialises on first use and runs one Parse step.
    /// </summary>
    internal static bool ParseNext(Managed.DotNetAsMonolingualParser* parser)
    {
        // Once the finished flag at 117 is set, calls return false without touching the managed
        // parser, even if its handle still has a target.
        if (*((byte*)parser + 117) != 0)
        {
            return false;
        }
        if (HandleAt((byte*)parser + 4).Target == null)
        {
            return false;
        }
        // The flag at 116 marks initialisation and sits next to the finished flag at 117.
        if (*((byte*)parser + 116) == 0)
        {
            InitializeMonolingualParser(parser);
        }
        // Parse returning true is stored as 0 and false as 1. If the third Parse returns false,
        // ParseNext returns true three times and then false from the fourth call on, and
        // IsParseFinished becomes true after the third.
        Managed.IParser target = (Managed.IParser)HandleAt((byte*)parser + 4).Target;
        *((byte*)parser + 117) = (byte)(target.Parse() ? 0 : 1);
        // True means a Parse call was made, not that more remains; IsParseFinished tells that.
        return true;
    }

    internal static bool IsParseFinished(Managed.DotNetAsMonolingualParser* parser)
    {
        return *((byte*)parser + 117) != 0;
    }

    internal static ParserHandle* AllocParserHandle(ParserHandle* handle, Managed.IParser target)
    {
        StoreNewHandle(handle, target);
        return handle;
    }

    internal static void FreeParserHandle(ParserHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static Managed.IParser GetParser(ParserHandle* handle)
    {
        return (Managed.IParser)HandleAt(handle).Target;
    }

    internal static Managed.IParser GetParserTarget(ParserHandle* handle)
    {
        return (Managed.IParser)HandleAt(handle).Target;
    }

    // Monolingual writer

    internal static void SetMonolingualWriterInput(Managed.DotNetAsMonolingualWriter* writer, Native.IMonolingualInput* input)
    {
        *(Native.IMonolingualInput**)((byte*)writer + 108) = input;
    }

    /// <summary>
    /// This block keeps the input pointer at 108, an embedded events block at 112 and the
    /// initialisation flag at 140.
    /// </summary>
    internal static Native.IMonolingualInput* GetMonolingualWriterInput(Managed.DotNetAsMonolingualWriter* writer)
    {
        return *(Native.IMonolingualInput**)((byte*)writer + 108);
    }

    /// <summary>
    /// The embedded events block starts at 112, so its handle slot is at writer offset 116.
    /// </summary>
    internal static Native.IEvents* GetMonolingualWriterEvents(Managed.DotNetAsMonolingualWriter* writer)
    {
        return (Native.IEvents*)((byte*)writer + 112);
    }

    private static void InitializeMonolingualWriter(Managed.DotNetAsMonolingualWriter* writer)
    {
        // The events the writer returns receive what the framework sends to the embedded events.
        Managed.IEvents events = GetWriter(&writer->Writer).Initialise(ManagedString(&writer->FilePath), ManagedString(&writer->Settings), writer->Lcid, writer->Codepage, ManagedString(&writer->ScanInfo), new Managed.DotNetInput((Native.IInteractiveInput*)GetMonolingualWriterInput(writer)));
        // No dual flag is passed here, unlike the preview writer; the returned events become the
        // target of the block at 112.
        SetEventsTarget((Managed.DotNetAsEvents*)GetMonolingualWriterEvents(writer), events);
        writer->Initialised = true;
    }

    internal static bool WriteMonolingual(Managed.DotNetAsMonolingualWriter* writer)
    {
        if (HandleAt((byte*)writer + 4).Target == null)
        {
            return false;
        }
        // A zero byte at 140 means the writer has not been initialised.
        if (*((byte*)writer + 140) == 0)
        {
            InitializeMonolingualWriter(writer);
        }
        Managed.IWriter target = (Managed.IWriter)HandleAt((byte*)writer + 4).Target;
        // The Write result is returned directly; unlike ScanFile and ParseNext, nothing is stored
        // in the block.
        return target.Write();
    }

    internal static WriterHandle* AllocWriterHandle(WriterHandle* handle, Managed.IWriter target)
    {
        StoreNewHandle(handle, target);
        return handle;
    }

    internal static void FreeWriterHandle(WriterHandle* handle)
    {
        FreeHandleAt(handle);
    }

    internal static Managed.IWriter GetWriter(WriterHandle* handle)
    {
        return (Managed.IWriter)HandleAt(handle).Target;
    }

    internal static Managed.IWriter GetWriterTarget(WriterHandle* handle)
    {
        return (Managed.IWriter)HandleAt(handle).Target;
    }

    // Formatting

    internal static bool IsColourSet(Native.Colour* colour)
    {
        // A colour counts as set when its byte at offset 3 is nonzero, so a default Colour, which
        // InitFormatting writes, reads as not set.
        return *((byte*)colour + 3) != 0;
    }

    /// <summary>
    /// The accessors use this layout: bold at 4, italic at 8 and underline at 12 as ints, font size
    /// at 16 as a byte, font name at 20, colour at 48, text position at 52 as an int.
    /// </summary>
    internal static Native.Formatting.Value GetBold(Native.Formatting* formatting)
    {
        return (Native.Formatting.Value)(*(int*)((byte*)formatting + 4));
    }

    internal static Native.Formatting.Value GetItalic(Native.Formatting* formatting)
    {
        return (Native.Formatting.Value)(*(int*)((byte*)formatting + 8));
    }

    internal static Native.Formatting.Value GetUnderline(Native.Formatting* formatting)
    {
        return (Native.Formatting.Value)(*(int*)((byte*)formatting + 12));
    }

    /// <summary>
    /// Stored in a single byte, so sizes run from 0 to 255; InitFormatting writes 0.
    /// </summary>
    internal static byte GetFontSize(Native.Formatting* formatting)
    {
        return *((byte*)formatting + 16);
    }

    /// <summary>
    /// Returns the address of the string embedded at 20, so writes through it change the formatting
    /// block itself.
    /// </summary>
    internal static std.WideString* GetFontName(Native.Formatting* formatting)
    {
        return (std.WideString*)((byte*)formatting + 20);
    }

    /// <summary>
    /// The colour is copied into the caller's result instead of being exposed in place.
    /// </summary>
    internal static Native.Colour* GetFontColour(Native.Formatting* formatting, Native.Colour* result)
    {
        CopyColour(result, (Native.Colour*)((byte*)formatting + 48));
        return result;
    }

    internal static Native.Formatting.TextPosition GetTextPosition(Native.Formatting* formatting)
    {
        return (Native.Formatting.TextPosition)(*(int*)((byte*)formatting + 52));
    }

    internal static void SetBold(Native.Formatting* formatting, Native.Formatting.Value bold)
    {
        *(int*)((byte*)formatting + 4) = (int)bold;
    }

    internal static void SetItalic(Native.Formatting* formatting, Native.Formatting.Value italic)
    {
        *(int*)((byte*)formatting + 8) = (int)italic;
    }

    internal static void SetUnderline(Native.Formatting* formatting, Native.Formatting.Value underline)
    {
        *(int*)((byte*)formatting + 12) = (int)underline;
    }

    internal static void SetFontSize(Native.Formatting* formatting, byte fontSize)
    {
        *((byte*)formatting + 16) = fontSize;
    }

    internal static void SetFontName(Native.Formatting* formatting, std.WideString* fontName)
    {
        // Passes to the native string assignment instead of copying the bytes of the embedded
        // string block.
        AssignStringCopy((std.WideString*)((byte*)formatting + 20), fontName);
    }

    internal static void SetFontColour(Native.Formatting* formatting, Native.Colour* colour)
    {
        AssignColour((Native.Colour*)((byte*)formatting + 48), colour);
    }

    internal static void SetTextPosition(Native.Formatting* formatting, Native.Formatting.TextPosition position)
    {
        *(int*)((byte*)formatting + 52) = (int)position;
    }

    /// <summary>
    /// Sets up a new formatting block as the framework does: every attribute UseDefault, size 0,
    /// no font name and no colour.
    /// </summary>
    internal static Native.Formatting* InitFormatting(Native.Formatting* formatting)
    {
        // A default Colour has a zero byte 3, so the colour written below reads as not set through
        // IsColourSet.
        Native.Colour none = default;
        SetBold(formatting, Native.Formatting.Value.UseDefault);
        SetItalic(formatting, Native.Formatting.Value.UseDefault);
        SetUnderline(formatting, Native.Formatting.Value.UseDefault);
        // After the size, the font name block is zeroed by a direct write instead of through
        // AssignStringCopy, so its uninitialised contents are never passed to the native
        // assignment.
        SetFontSize(formatting, 0);
        *GetFontName(formatting) = default;
        SetFontColour(formatting, &none);
        SetTextPosition(formatting, Native.Formatting.TextPosition.UseDefault);
        return formatting;
    }

    /// <summary>
    /// Copies every attribute; the target gets its own copy of the font name.
    /// </summary>
    internal static Native.Formatting* AssignFormatting(Native.Formatting* target, Native.Formatting* source)
    {
        // Local storage that CopyColour fills before the value is assigned to the target's colour
        // at 48.
        Native.Colour colour;
        SetBold(target, GetBold(source));
        SetItalic(target, GetItalic(source));
        SetUnderline(target, GetUnderline(source));
        SetFontSize(target, GetFontSize(source));
        // Goes through AssignStringCopy, so the target's font name is assigned natively instead of
        // sharing the source block's bytes.
        SetFontName(target, GetFontName(source));
        SetFontColour(target, GetFontColour(source, &colour));
        SetTextPosition(target, GetTextPosition(source));
        return target;
    }

    internal static char* GetWideChars(std.WideString* text)
    {
        // Returns the buffer pointer itself; ManagedString copies from it, so the characters must
        // be read while the native string is still alive.
        return text->Chars;
    }

    // Properties: each constructor's setup call clears its block to empty properties.

    internal static Native.InputProperties* ConstructInputProperties(Native.InputProperties* properties)
    {
        *properties = default;
        // Every byte of the block, embedded pointers included, is zero by now, and the same
        // pointer is returned so the call can be chained.
        return properties;
    }

    internal static Native.SegmentProperties* ConstructSegmentProperties(Native.SegmentProperties* properties)
    {
        *properties = default;
        return properties;
    }

    internal static Native.TagProperties* ConstructTagProperties(Native.TagProperties* properties)
    {
        *properties = default;
        return properties;
    }

    internal static Native.TextProperties* ConstructTextProperties(Native.TextProperties* properties)
    {
        *properties = default;
        return properties;
    }

    internal static Native.CustomInfoProperties* ConstructCustomInfo(Native.CustomInfoProperties* properties)
    {
        *properties = default;
        return properties;
    }

    // Pointer checks

    internal static bool IsInteractiveInputValid(Native.IInteractiveInput* input)
    {
        // Valid here means the process can write the first four bytes; any nonzero result from
        // IsBadWritePtr makes this false.
        return IsBadWritePtr(input, 4u) == 0;
    }

    internal static bool IsProgressReporterValid(Native.IProgressReporter* reporter)
    {
        // Applies the same four-byte write test to the progress reporter.
        return IsBadWritePtr(reporter, 4u) == 0;
    }
}
