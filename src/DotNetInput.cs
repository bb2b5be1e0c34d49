/*
 * Adapts a borrowed native interactive input to the managed IInput interface, guarding each call
 * with a pointer check that falls back to end-of-input answers once the pointer is found unusable.
 */
using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    partial class DotNetInput : IInput, IDisposable
    {
        private unsafe FilterFramework.IInteractiveInput* p_Input;

        public unsafe DotNetInput(FilterFramework.IInteractiveInput* pInput)
        {
            p_Input = pInput;
        }

        /// <summary>
        /// Without a valid native input there is nothing more to read.
        /// </summary>
        public unsafe bool IsEndOfInput
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return IsCppPointerValid() ? p_Input->IsEndOfInput() : true; }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool NextEvent()
        {
            // Returning false on an invalid pointer ends any loop that reads while NextEvent
            // succeeds.
            return IsCppPointerValid() ? p_Input->NextEvent() : false;
        }

        private void Release()
		{
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private unsafe bool IsCppPointerValid()
		{
			if( p_Input != null )
			{
				// IsBadWritePtr returns zero when the first 4 bytes are writable; any other result
				// clears p_Input, so later calls go straight to the fallback.
				if( Module1.IsBadWritePtr( p_Input, 4u ) == 0 )
				{
					return true;
				}
				else
				{	
					p_Input = null;
				}
			}
			return false;
		}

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
