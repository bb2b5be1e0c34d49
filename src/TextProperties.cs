using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    public sealed partial class TextProperties : ICloneable, IDisposable
    {
        /// <summary>
        /// Native block owned by this wrapper. It is null only when the allocation returned null.
        /// </summary>
        private unsafe FilterFramework.TextProperties* p_Impl;

        public unsafe TextProperties()
        {
            // If the native setup call throws, constructed stays false and the finally block frees
            // the raw 32-byte allocation, so it does not leak.
            FilterFramework.TextProperties* memory = (FilterFramework.TextProperties*)Module1.AllocateMemory(32u);
            bool constructed = false;
            try
            {
                p_Impl = memory != null ? Module1.DestroyTextProperties(memory) : null;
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

        internal unsafe FilterFramework.TextProperties* Impl
        {
            get { return p_Impl; }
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
