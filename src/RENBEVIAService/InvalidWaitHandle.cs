using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RENBEVIAService
{
    /// <summary>
    /// A wait handle that is never signalled: given to Timer.Dispose, it makes the dispose return
    /// without waiting for a running callback.
    /// </summary>
    internal sealed class InvalidWaitHandle : WaitHandle
    {
        public static readonly InvalidWaitHandle Instance = new InvalidWaitHandle();

        private InvalidWaitHandle()
        {
            SafeWaitHandle = new SafeWaitHandle(InvalidHandle, false);
        }
    }
}
