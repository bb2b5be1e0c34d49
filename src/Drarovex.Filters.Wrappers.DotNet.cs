/*
 * Defines the contracts for a chain of filter stages and a pass-through stage that passes document
 * events along. A component is given a locale, settings, scan info, an input to pull from and an
 * output sink. Parse advances the input by one step. The previous stage then calls this instance's
 * event methods, and each one is forwarded unchanged to the output when one is set. The scanner,
 * parser and writer interfaces use the same Initialise-then-run order.
 */
namespace Drarovex.Filters.Wrappers.DotNet
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A pass-through base stage: a subclass overrides only the event methods it needs to change or
    /// drop, and every other event goes straight to the output.
    /// </summary>
    public class ComponentImpl : IComponent, IEvents
    {
        // Fields
        protected int _Lcid;
        protected string _ScanInfo;
        protected string _Settings;
        /// <summary>
        /// Only Initialise sets this. Parse uses it with no null check, so Initialise must run with
        /// a non-null input before Parse is called.
        /// </summary>
        protected IInput p_Input;
        /// <summary>
        /// May be null, in which case every event reaching this stage is silently discarded instead
        /// of forwarded.
        /// </summary>
        protected IEvents p_Output;

        // Methods
        public ComponentImpl()
        {
        }

        /// <summary>
        /// The locale, settings, scan info, input and output are stored here, and the return value is
        /// this instance, which acts as the event sink for the previous stage.
        /// </summary>
        public virtual IEvents Initialise(int Lcid, string Settings, string ScanInfo, IInput Input, IEvents Output)
        {
            this._Lcid = Lcid;
            this._Settings = Settings;
            this._ScanInfo = ScanInfo;
            this.p_Input = Input;
            this.p_Output = Output;
            return this;
        }

        /// <summary>
        /// U1 marshalling makes the bool cross to unmanaged callers as a single byte, matching the
        /// other Parse and Write declarations here.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Parse()
        {
            // The result is whatever the input's NextEvent returns, with nothing added or checked
            // here.
            return this.p_Input.NextEvent();
        }

        public virtual void StartOfInput(InputProperties Input)
        {
            // Reading the field into a local once means the null check and the call use the same
            // reference.
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.StartOfInput(Input);
            }
        }

        public virtual void EndOfInput()
        {
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.EndOfInput();
            }
        }

        public virtual void Text(TextProperties Text)
        {
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.Text(Text);
            }
        }

        public virtual void Tag(TagProperties Tag)
        {
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.Tag(Tag);
            }
        }

        public virtual void StartSegment(SegmentProperties Seg)
        {
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.StartSegment(Seg);
            }
        }

        public virtual void EndSegment()
        {
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.EndSegment();
            }
        }

        public virtual void CustomInfo(CustomInfoProperties Info)
        {
            IEvents eEvents = this.p_Output;
            if (eEvents != null)
            {
                eEvents.CustomInfo(Info);
            }
        }


    }


    /// <summary>
    /// A filter stage is initialised once with its neighbours and then driven by repeated Parse
    /// calls.
    /// </summary>
    public interface IComponent
    {
        // Methods
        IEvents Initialise(int Lcid, string Settings, string ScanInfo, IInput Input, IEvents Output);
        [return: MarshalAs(UnmanagedType.U1)]
        bool Parse();
    }

    public interface IEvents
    {
        // Methods
        void StartOfInput(InputProperties Input);
        void EndOfInput();
        void Text(TextProperties Text);
        void Tag(TagProperties Tag);
        void StartSegment(SegmentProperties Seg);
        void EndSegment();
        void CustomInfo(CustomInfoProperties Info);
    }

    public interface IInput
    {
        // Properties
        bool IsEndOfInput { [return: MarshalAs(UnmanagedType.U1)] get; }

        // Methods
        [return: MarshalAs(UnmanagedType.U1)]
        bool NextEvent();
    }

    /// <summary>
    /// Unlike a component, a parser takes a file path and codepage itself, pushes events into
    /// Output and reports progress.
    /// </summary>
    public interface IParser
    {
        // Methods
        void Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IProgressReporter ProgressReporter, IEvents Output);
        [return: MarshalAs(UnmanagedType.U1)]
        bool Parse();
    }

    /// <summary>
    /// Differs from IWriter only by the isDual flag and the two properties describing the written
    /// result.
    /// </summary>
    public interface IPreviewWriter
    {
        // Properties
        string ActualFilePath { get; }
        bool ExternalViewing { [return: MarshalAs(UnmanagedType.U1)] get; }

        // Methods
        IEvents Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IInput Input, [MarshalAs(UnmanagedType.U1)] bool isDual);
        [return: MarshalAs(UnmanagedType.U1)]
        bool Write();
    }

    /// <summary>
    /// Percent is write-only and byte-typed, so it takes 0 to 255; nothing here limits it to 100.
    /// </summary>
    public interface IProgressReporter
    {
        // Properties
        byte Percent { set; }
    }

    /// <summary>
    /// DetectedCodepage and ScanInfo match the Codepage and ScanInfo parameters that parsers and
    /// writers take.
    /// </summary>
    public interface IScanner
    {
        // Properties
        short DetectedCodepage { get; }
        string ScanInfo { get; }

        // Methods
        void Initialise(string FilePath, string Settings, short SuggestedCodepage, int Lcid);
        [return: MarshalAs(UnmanagedType.U1)]
        bool Scan();
    }

    public interface IWriter
    {
        // Methods
        IEvents Initialise(string FilePath, string Settings, int Lcid, short Codepage, string ScanInfo, IInput Input);
        [return: MarshalAs(UnmanagedType.U1)]
        bool Write();
    }

    /// <summary>
    /// Backed by a byte. TagEdgeRound is 0, so it is the value of an unset field.
    /// </summary>
    public enum TagEdge : byte
    {
        // Fields
        TagEdgeAngle = 1,
        TagEdgeRound = 0,
        TagEdgeSplit = 2
    }

    /// <summary>
    /// TagHandlingExclude is 0, so an unset TagHandling value means exclude.
    /// </summary>
    public enum TagHandling : byte
    {
        // Fields
        TagHandlingAlwaysInclude = 2,
        TagHandlingExclude = 0,
        TagHandlingInclude = 1
    }



}
