/*
 * Wraps a native formatting record and exposes its style flags, font size, text position and font
 * name as managed properties. A wrapper either owns its record, built by the public constructor,
 * or borrows one passed to the internal constructor, and _Owned decides whether Dispose frees
 * anything. Clone always yields an owned record filled through AssignFormatting.
 */
using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    public sealed partial class Formatting : ICloneable, IDisposable
    {
        /// <summary>
        /// Values convert to and from the native enum by number, so On is 0, Off is 1 and
        /// UseDefault is 2 on both sides.
        /// </summary>
        public enum Value : byte
        {
            On = 0,
            Off = 1,
            UseDefault = 2
        }

        /// <summary>
        /// TextPosition converts by number in the same way, so Normal is 0 and UseDefault is 3 on
        /// both sides.
        /// </summary>
        public enum TextPosition : byte
        {
            Normal = 0,
            SuperScript = 1,
            SubScript = 2,
            UseDefault = 3
        }

        private unsafe FilterFramework.Formatting* p_Impl;
        /// <summary>
        /// True only for wrappers whose record was allocated here; a borrowed record is left to its
        /// owner.
        /// </summary>
        private bool _Owned;

        public unsafe Formatting()
        {
            FilterFramework.Formatting* memory = (FilterFramework.Formatting*)Module1.AllocateMemory(56u);
            bool constructed = false;
            try
            {
                p_Impl = memory != null ? Module1.InitFormatting(memory) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(memory);
                }
            }
            _Owned = true;
        }

        internal unsafe Formatting(FilterFramework.Formatting* impl)
        {
            p_Impl = impl;
            // A borrowed record keeps its pointer after Dispose, because Release skips unowned
            // records.
            _Owned = false;
        }

        public unsafe Value Bold
        {
            get { return (Value)p_Impl->Bold; }
            set { p_Impl->Bold = (FilterFramework.Formatting.Value)value; }
        }

        public unsafe Value Italic
        {
            get { return (Value)p_Impl->Italic; }
            set { p_Impl->Italic = (FilterFramework.Formatting.Value)value; }
        }

        public unsafe Value Underline
        {
            get { return (Value)p_Impl->Underline; }
            set { p_Impl->Underline = (FilterFramework.Formatting.Value)value; }
        }

        public unsafe string FontName
        {
            // Builds a new managed string from the native wide characters on every read; there is
            // no setter, so the name can't be changed through this wrapper.
            get { return new string(Module1.GetWideChars(&p_Impl->FontName)); }
        }

        public unsafe byte FontSize
        {
            get { return p_Impl->FontSize; }
            set { p_Impl->FontSize = value; }
        }

        public unsafe TextPosition Position
        {
            get { return (TextPosition)p_Impl->Position; }
            set { p_Impl->Position = (FilterFramework.Formatting.TextPosition)value; }
        }

        internal unsafe FilterFramework.Formatting* Impl
        {
            get { return p_Impl; }
        }

        unsafe public object Clone()
        {
            Formatting copy = new Formatting();

            Module1.AssignFormatting( copy.p_Impl, p_Impl );

            return copy;
        }

        /// <summary>
        /// Frees the block and its font name only when this wrapper owns them.
        /// </summary>
        private unsafe void Release()
        {
            if (_Owned)
            {
                // The font name's character buffer is released before the record, because its
                // pointer is read from inside that record.
                Module1.delete(p_Impl->FontName.Chars);
                Module1.delete(p_Impl);
                p_Impl = null;
            }
        }

        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
