/*
 * Forwards managed progress updates to a borrowed native progress reporter and skips them once the
 * native pointer fails its validity check.
 */
using System;
using System.Runtime.InteropServices;

namespace Drarovex.Filters.Wrappers.DotNet
{
    partial class DotNetProgressReporter : IProgressReporter, IDisposable
    {
        private unsafe FilterFramework.IProgressReporter* p_ProgressReporter;

        public unsafe DotNetProgressReporter(FilterFramework.IProgressReporter* pProgressReporter)
        {
            p_ProgressReporter = pProgressReporter;
        }

        /// <summary>
        /// This property is write-only; the byte goes to SetPercent unchanged, nothing here holds
        /// it to 0–100, and it is silently dropped when the pointer check fails.
        /// </summary>
        public unsafe byte Percent
        {
            set
            {
                if (IsCppPointerValid())
                {
                    p_ProgressReporter->SetPercent(value);
                }
            }
        }

        private void Release()
		{
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private unsafe bool IsCppPointerValid()
		{
			if( p_ProgressReporter != null )
			{
				if( Module1.IsBadWritePtr( p_ProgressReporter, 4u ) == 0 )
				{
					return true;
				}
				else
				{	
					// Clearing the pointer makes every later check return false at once.
					p_ProgressReporter = null;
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
