/*
 * Implements the managed IEvents contract by forwarding every call to a native event sink. The
 * constructor wraps the given native pointer in a small SafeEventsPtr holder, and each method
 * reaches the sink through that holder's Events member. Property arguments are not copied; their
 * Impl pointers are passed as they are, so a disposed argument passes null.
 */
using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    partial class DotNetEvents : IEvents, IDisposable
    {
        private unsafe FilterFramework.SafeEventsPtr* p_Events;

        public unsafe DotNetEvents(FilterFramework.IEvents* pEvents)
        {
            FilterFramework.SafeEventsPtr* memory = (FilterFramework.SafeEventsPtr*)Module1.AllocateMemory(8u);
            bool constructed = false;
            try
            {
                // AssignSafeEvents builds the holder in place around pEvents; a null allocation
                // leaves p_Events null.
                p_Events = memory != null ? Module1.AssignSafeEvents(memory, pEvents) : null;
                constructed = true;
            }
            finally
            {
                // If AssignSafeEvents throws, the unused holder memory is handed back here.
                if (!constructed)
                {
                    Module1.delete(memory);
                }
            }
        }

        // Each event goes to the native events with the managed object's own native block.

        public unsafe void StartOfInput(InputProperties Input)
        {
            p_Events->Events->StartOfInput(Input.Impl);
        }

        public unsafe void EndOfInput()
        {
            p_Events->Events->EndOfInput();
        }

        public unsafe void Text(TextProperties Text)
        {
            p_Events->Events->Text(Text.Impl);
        }

        public unsafe void Tag(TagProperties Tag)
        {
            p_Events->Events->Tag(Tag.Impl);
        }

        public unsafe void StartSegment(SegmentProperties Seg)
        {
            p_Events->Events->StartSegment(Seg.Impl);
        }

        public unsafe void EndSegment()
        {
            p_Events->Events->EndSegment();
        }

        public unsafe void CustomInfo(CustomInfoProperties Info)
        {
            p_Events->Events->CustomInfo(Info.Impl);
        }

        /// <summary>
        /// Frees the holder; the native events belong to the framework.
        /// </summary>
        private unsafe void Release()
        {
            Module1.delete(p_Events);
            p_Events = null;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// The false path does nothing, so only an explicit Dispose releases the holder.
			if( disposing )
			{
				Release();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize( this );
		}
    }
}
