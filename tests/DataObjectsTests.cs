/*
 * Checks the managed wrappers over native filter data blocks: a component keeps its setup and
 * forwards each event unchanged to its output, and formatting values read the same through wrapper
 * properties and native accessors. Clones get their own memory, and Dispose frees only blocks the
 * wrapper allocated. Tests mostly reach native blocks through Impl pointers, so the class is
 * unsafe.
 */
using System;
using Drarovex.Filters.Wrappers.DotNet;
using Xunit;
using Native = FilterFramework;

public unsafe class DataObjectsTests
{
    /// <summary>
    /// Input that reports one event. NextEvent compares EventsLeft before decrementing it, so with
    /// 1 it answers true and then false, and IsEndOfInput turns true after the first call.
    /// </summary>
    private sealed class Input : IInput
    {
        public int EventsLeft = 1;
        public bool IsEndOfInput { get { return EventsLeft <= 0; } }
        public bool NextEvent() { return EventsLeft-- > 0; }
    }

    [Fact]
    public void ComponentKeepsItsSetupParsesItsInputAndPassesEventsOn()
    {
        Recorder output = new Recorder();
        Stage stage = new Stage();
        // Initialise returns the component itself, and Stage.Kept shows the three stored setup
        // values joined with spaces.
        Assert.Same(stage, stage.Initialise(1031, "settings", "scan", new Input(), output));
        Assert.Equal("1031 settings scan", stage.Kept);
        // With one event in the input, the test expects Parse to succeed once and then report
        // false.
        Assert.True(stage.Parse());
        Assert.False(stage.Parse());

        InputProperties input = new InputProperties();
        TextProperties text = new TextProperties();
        TagProperties tag = new TagProperties();
        SegmentProperties segment = new SegmentProperties();
        CustomInfoProperties info = new CustomInfoProperties();
        stage.StartOfInput(input);
        stage.StartSegment(segment);
        stage.Text(text);
        stage.Tag(tag);
        stage.CustomInfo(info);
        stage.EndSegment();
        stage.EndOfInput();
        // The recorder must see each event in call order with the very same object, and null for
        // the events that carry none.
        Assert.Equal(new (string, object)[]
        {
            ("StartOfInput", input), ("StartSegment", segment), ("Text", text), ("Tag", tag),
            ("CustomInfo", info), ("EndSegment", null), ("EndOfInput", null)
        }, output.Received);
    }

    [Fact]
    public void ComponentWithNoOutputDropsEvents()
    {
        // A component that was never initialised has no output, and the test passes as long as
        // none of these calls throws.
        ComponentImpl stage = new ComponentImpl();
        stage.StartOfInput(new InputProperties());
        stage.StartSegment(new SegmentProperties());
        stage.Text(new TextProperties());
        stage.Tag(new TagProperties());
        stage.CustomInfo(new CustomInfoProperties());
        stage.EndSegment();
        stage.EndOfInput();
    }

    [Fact]
    public void NewFormattingHasTheFrameworkDefaults()
    {
        using Formatting formatting = new Formatting();
        // Left unassigned; GetFontColour fills it through the pointer and returns that address for
        // IsColourSet to read.
        Native.Colour colour;
        Assert.Equal(Formatting.Value.UseDefault, formatting.Bold);
        Assert.Equal(Formatting.Value.UseDefault, formatting.Italic);
        Assert.Equal(Formatting.Value.UseDefault, formatting.Underline);
        Assert.Equal(0, formatting.FontSize);
        Assert.Equal("", formatting.FontName);
        Assert.Equal(Formatting.TextPosition.UseDefault, formatting.Position);
        Assert.False(Module1.IsColourSet(Module1.GetFontColour(formatting.Impl, &colour)));
    }

    [Fact]
    public void FormattingReadsTheSameOnBothSides()
    {
        using Formatting formatting = new Formatting();
        formatting.Bold = Formatting.Value.On;
        formatting.Italic = Formatting.Value.Off;
        formatting.Underline = Formatting.Value.On;
        formatting.FontSize = 12;
        formatting.Position = Formatting.TextPosition.SubScript;
        // Values set through the wrapper must show in the native block, and those set natively
        // below must show in the wrapper, so both sides use the one block.
        Assert.Equal(Native.Formatting.Value.On, Module1.GetBold(formatting.Impl));
        Assert.Equal(Native.Formatting.Value.Off, Module1.GetItalic(formatting.Impl));
        Assert.Equal(Native.Formatting.Value.On, Module1.GetUnderline(formatting.Impl));
        Assert.Equal(12, Module1.GetFontSize(formatting.Impl));
        Assert.Equal(Native.Formatting.TextPosition.SubScript, Module1.GetTextPosition(formatting.Impl));

        Module1.SetBold(formatting.Impl, Native.Formatting.Value.Off);
        Module1.SetItalic(formatting.Impl, Native.Formatting.Value.On);
        Module1.SetUnderline(formatting.Impl, Native.Formatting.Value.Off);
        Module1.SetFontSize(formatting.Impl, 9);
        Module1.SetTextPosition(formatting.Impl, Native.Formatting.TextPosition.SuperScript);
        Assert.Equal(Formatting.Value.Off, formatting.Bold);
        Assert.Equal(Formatting.Value.On, formatting.Italic);
        Assert.Equal(Formatting.Value.Off, formatting.Underline);
        Assert.Equal(9, formatting.FontSize);
        Assert.Equal(Formatting.TextPosition.SuperScript, formatting.Position);
    }

    [Fact]
    public void FontNameIsTheBlocksOwnCopy()
    {
        using Formatting formatting = new Formatting();
        // The first character is changed after SetFontName, and the block must still read Arial,
        // so the setter is expected to copy the characters rather than keep the caller's string.
        std.WideString name = NativeString.Of("Arial");
        Module1.SetFontName(formatting.Impl, &name);
        name.Chars[0] = 'B';
        Assert.Equal("Arial", formatting.FontName);
        Assert.Equal("Arial", new string(Module1.GetFontName(formatting.Impl)->Chars));
    }

    [Fact]
    public void ColourCopiesKeepTheirSetFlag()
    {
        using Formatting formatting = new Formatting();
        // Only Red and IsSet are given, so every other field is zero.
        Native.Colour red = new Native.Colour { Red = 255, IsSet = 1 };
        Native.Colour read;
        Module1.SetFontColour(formatting.Impl, &red);
        Module1.GetFontColour(formatting.Impl, &read);
        // The colour read back must equal the one set field by field, IsSet included.
        Assert.Equal(red, read);
        Assert.True(Module1.IsColourSet(&read));
    }

    [Fact]
    public void FormattingCloneIsIndependentBothWays()
    {
        using Formatting original = new Formatting();
        std.WideString name = NativeString.Of("Arial");
        Native.Colour blue = new Native.Colour { Blue = 255, IsSet = 1 };
        Native.Colour read;
        original.Bold = Formatting.Value.On;
        original.FontSize = 14;
        Module1.SetFontName(original.Impl, &name);
        Module1.SetFontColour(original.Impl, &blue);

        using Formatting clone = (Formatting)original.Clone();
        // The clone carries every value set before cloning, including the font name and colour.
        Assert.Equal(Formatting.Value.On, clone.Bold);
        Assert.Equal(14, clone.FontSize);
        Assert.Equal("Arial", clone.FontName);
        Assert.Equal(blue, *Module1.GetFontColour(clone.Impl, &read));

        // Changes on either side after cloning must not show on the other: the original keeps On
        // and Arial, and the clone keeps size 14 although the original moved to 8.
        std.WideString other = NativeString.Of("Courier");
        clone.Bold = Formatting.Value.Off;
        Module1.SetFontName(clone.Impl, &other);
        original.FontSize = 8;
        Assert.Equal(Formatting.Value.On, original.Bold);
        Assert.Equal("Arial", original.FontName);
        Assert.Equal(14, clone.FontSize);
    }

    [Fact]
    public void DisposeFreesAnOwnedFormattingButNeverAWrappedOne()
    {
        // A formatting created by the wrapper is freed on Dispose, and its Impl is cleared to
        // null.
        Formatting owned = new Formatting();
        owned.Dispose();
        Assert.True(owned.Impl == null);

        // This block is allocated and initialised outside the wrapper. The wrapper must leave it
        // alive on Dispose, so the test frees it itself with delete.
        Native.Formatting* block = Module1.InitFormatting((Native.Formatting*)Module1.AllocateMemory(56u));
        Formatting wrapped = new Formatting(block);
        wrapped.Bold = Formatting.Value.On;
        wrapped.Dispose();
        Assert.True(wrapped.Impl == block);
        // Reading Bold after Dispose shows the block still holds the value set through the
        // wrapper.
        Assert.Equal(Native.Formatting.Value.On, Module1.GetBold(block));
        Module1.delete(block);
    }

    [Fact]
    public void PropertiesClonesOwnACopyOfTheBlock()
    {
        // Each type passes its block address and the byte count that CheckClone fills and
        // compares.
        CheckClone(new InputProperties(), p => (IntPtr)p.Impl, 84);
        CheckClone(new SegmentProperties(), p => (IntPtr)p.Impl, 12);
        CheckClone(new TagProperties(), p => (IntPtr)p.Impl, 128);
        CheckClone(new TextProperties(), p => (IntPtr)p.Impl, 32);
        CheckClone(new CustomInfoProperties(), p => (IntPtr)p.Impl, 60);
    }

    /// <summary>
    /// Fills the original block with a known pattern, clones it, disposes the original and checks
    /// the clone still holds the pattern at another address. A clone that shared the original's
    /// block fails.
    /// </summary>
    private static void CheckClone<T>(T original, Func<T, IntPtr> block, int size) where T : ICloneable, IDisposable
    {
        Span<byte> bytes = new Span<byte>((void*)block(original), size);
        // A new block must start all zero; IndexOfAnyExcept returns -1 when no byte differs from
        // zero.
        Assert.True(bytes.IndexOfAnyExcept((byte)0) < 0);
        for (int i = 0; i < size; i++)
        {
            // Writes 1, 2, 3 and so on, so size 12 gives bytes 1 to 12. No byte is zero, so a
            // zeroed clone cannot match, and sizes up to 128 never wrap past 255.
            bytes[i] = (byte)(i + 1);
        }
        byte[] expected = bytes.ToArray();

        T clone = (T)original.Clone();
        Assert.NotEqual(block(original), block(clone));
        original.Dispose();
        // Compared after the original is disposed, so the clone's bytes must live in its own
        // block.
        Assert.Equal(expected, new Span<byte>((void*)block(clone), size).ToArray());
        clone.Dispose();
    }
}
