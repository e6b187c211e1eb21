/*
 * Wraps a native reader handle in a SafeHandle, so that disposing or finalizing it closes the
 * reader with dpfpdd_close; a zero pointer counts as invalid and is not released.
 */
using System;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace DPUruNet
{
    public sealed class ReaderHandle : SafeHandle
    {
        public override bool IsInvalid
        {
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            [PrePrepareMethod]
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// Starts as zero and owns the handle, so release runs only after a nonzero value is set.
        /// </summary>
        public ReaderHandle()
            : base(IntPtr.Zero, true)
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        [PrePrepareMethod]
        public void DangerousSetHandle(IntPtr ptr)
        {
            SetHandle(ptr);
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        [PrePrepareMethod]
        protected override bool ReleaseHandle()
        {

            // Release reports success only when dpfpdd_close returns DP_SUCCESS.
            return NativeMethods.dpfpdd_close(handle) == Constants.ResultCode.DP_SUCCESS;

        }
    }
}
