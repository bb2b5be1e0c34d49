// Stand-in for the native filter framework's blocks and interfaces that the wrapper uses. The
// blocks have the sizes and offsets the wrapper relies on; each interface is a C++ object whose
// first field points to its table of functions, which the host fills.
using System.Runtime.InteropServices;

namespace FilterFramework
{
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    public struct Formatting
    {
        public enum Value
        {
            On = 0,
            Off = 1,
            UseDefault = 2
        }

        public enum TextPosition
        {
            Normal = 0,
            SuperScript = 1,
            SubScript = 2,
            UseDefault = 3
        }

        // The first four bytes hold nothing, and the colour at 48 is reached by offset only.
        [FieldOffset(4)] public Value Bold;
        [FieldOffset(8)] public Value Italic;
        [FieldOffset(12)] public Value Underline;
        [FieldOffset(16)] public byte FontSize;
        [FieldOffset(20)] public std.WideString FontName;
        [FieldOffset(52)] public TextPosition Position;
    }

    public struct Colour
    {
        public byte Red;
        public byte Green;
        public byte Blue;
        public byte IsSet;
    }

    // The properties are opaque to the wrapper: only their sizes matter.
    public unsafe struct InputProperties { private fixed byte _Block[84]; }
    public unsafe struct SegmentProperties { private fixed byte _Block[12]; }
    public unsafe struct TagProperties { private fixed byte _Block[128]; }
    public unsafe struct TextProperties { private fixed byte _Block[32]; }
    public unsafe struct CustomInfoProperties { private fixed byte _Block[60]; }

    public unsafe struct SafeEventsPtr
    {
        public IEvents* Events;
    }

    public unsafe struct IEvents
    {
        public Table* Functions;

        public struct Table
        {
            public delegate* unmanaged<IEvents*, InputProperties*, void> StartOfInput;
            public delegate* unmanaged<IEvents*, void> EndOfInput;
            public delegate* unmanaged<IEvents*, TextProperties*, void> Text;
            public delegate* unmanaged<IEvents*, TagProperties*, void> Tag;
            public delegate* unmanaged<IEvents*, SegmentProperties*, void> StartSegment;
            public delegate* unmanaged<IEvents*, void> EndSegment;
            public delegate* unmanaged<IEvents*, CustomInfoProperties*, void> CustomInfo;
        }

        public void StartOfInput(InputProperties* input) { fixed (IEvents* self = &this) Functions->StartOfInput(self, input); }
        public void EndOfInput() { fixed (IEvents* self = &this) Functions->EndOfInput(self); }
        public void Text(TextProperties* text) { fixed (IEvents* self = &this) Functions->Text(self, text); }
        public void Tag(TagProperties* tag) { fixed (IEvents* self = &this) Functions->Tag(self, tag); }
        public void StartSegment(SegmentProperties* segment) { fixed (IEvents* self = &this) Functions->StartSegment(self, segment); }
        public void EndSegment() { fixed (IEvents* self = &this) Functions->EndSegment(self); }
        public void CustomInfo(CustomInfoProperties* info) { fixed (IEvents* self = &this) Functions->CustomInfo(self, info); }
    }

    public unsafe struct IInteractiveInput
    {
        public Table* Functions;

        public struct Table
        {
            // A byte answer, as a C++ bool is one byte.
            public delegate* unmanaged<IInteractiveInput*, byte> NextEvent;
            public delegate* unmanaged<IInteractiveInput*, byte> IsEndOfInput;
        }

        public bool NextEvent() { fixed (IInteractiveInput* self = &this) return Functions->NextEvent(self) != 0; }
        public bool IsEndOfInput() { fixed (IInteractiveInput* self = &this) return Functions->IsEndOfInput(self) != 0; }
    }

    /// <summary>
    /// Derives from IInteractiveInput, so it starts with one and a pointer to it is one to that.
    /// </summary>
    public struct IMonolingualInput
    {
        public IInteractiveInput Interactive;
    }

    public unsafe struct IProgressReporter
    {
        public Table* Functions;

        public struct Table
        {
            public delegate* unmanaged<IProgressReporter*, byte, void> SetPercent;
        }

        public void SetPercent(byte percent) { fixed (IProgressReporter* self = &this) Functions->SetPercent(self, percent); }
    }
}
