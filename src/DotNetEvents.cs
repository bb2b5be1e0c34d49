using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    partial class DotNetEvents : IEvents, IDisposable
    {
        private unsafe FilterFramework.SafeEventsPtr* p_Events;

        public unsafe DotNetEvents(FilterFramework.IEvents* pEvents)
        {
            // Allocates an 8-byte holder that wraps pEvents. If AssignSafeEvents throws, the
            // finally block deletes the holder.
            FilterFramework.SafeEventsPtr* memory = (FilterFramework.SafeEventsPtr*)Module1.AllocateMemory(8u);
            bool constructed = false;
            try
            {
                p_Events = memory != null ? Module1.AssignSafeEvents(memory, pEvents) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(memory);
                }
            }
        }

        /// <summary>
        /// Only explicit disposal calls Release, and Dispose(false) does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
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
