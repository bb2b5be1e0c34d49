/*
 * Owns a natively constructed input-properties block that is created in the constructor and handed
 * to Module1.delete on Dispose. Impl lets other wrappers, such as the events forwarder's
 * StartOfInput, pass the block to native code.
 */
using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    public sealed partial class InputProperties : ICloneable, IDisposable
    {
        private unsafe FilterFramework.InputProperties* p_Impl;

        public unsafe InputProperties()
        {
            FilterFramework.InputProperties* memory = (FilterFramework.InputProperties*)Module1.AllocateMemory(84u);
            bool constructed = false;
            try
            {
                // ConstructInputProperties runs in the newly allocated memory and its return value
                // becomes p_Impl; a null allocation skips the call.
                p_Impl = memory != null ? Module1.ConstructInputProperties(memory) : null;
                constructed = true;
            }
            finally
            {
                // This runs only when construction throws, so the raw memory isn't kept without an
                // owner.
                if (!constructed)
                {
                    Module1.delete(memory);
                }
            }
        }

        internal unsafe FilterFramework.InputProperties* Impl
        {
            get { return p_Impl; }
        }

        /// <summary>
        /// The copy gets its own native block with the same bytes.
        /// </summary>
        public unsafe object Clone()
        {
            // The copy is built through the public constructor first, so its target block exists
            // before the assignment below overwrites it.
            InputProperties copy = new InputProperties();
            *copy.p_Impl = *p_Impl;
            return copy;
        }

        private unsafe void Release()
        {
            Module1.delete(p_Impl);
            p_Impl = null;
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
