/*
 * Runs a native trace session for one named operation. The constructor turns the name into a
 * null-terminated UTF-8 buffer and starts the native trace, which fills in the context. Trace,
 * TraceError and TraceResult pass that context to the native calls, and the error and result calls
 * also pass the name. Dispose ends the session and frees the name buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DPUruNet
{
    /// <summary>
    /// Used to trace method calls and operations, internal class not intended for public consumption.
    /// </summary>
    public class Tracer : IDisposable
    {
        private IntPtr context; // internal trace context
        private IntPtr namePointer; // internal name pointer
        
        public Tracer(string name)
        {
            context = IntPtr.Zero;
            // The appended "\0" gives native code its terminator. The pointer is kept until
            // Dispose because TraceError and TraceResult reuse it.
            namePointer = PointerUtilities.GetDataIntPtr(Encoding.UTF8.GetBytes(string.Format("{0}\0", name)));
            NativeMethods.dpfpdd_trace_start(namePointer, ref context);
        }

        internal void Trace(string description)
        {
            // This buffer is built per call and freed as soon as the native trace returns.
            IntPtr descriptionPointer = PointerUtilities.GetDataIntPtr(Encoding.UTF8.GetBytes(string.Format("{0}\0", description)));
            NativeMethods.dpfpdd_trace(context, descriptionPointer);
            Marshal.FreeHGlobal(descriptionPointer);
        }

        internal void TraceError(int error)
        {
            NativeMethods.dpfpdd_trace_error(context, namePointer, error);
        }

        internal void TraceResult(int result)
        {
            NativeMethods.dpfpdd_trace_result(context, namePointer, result);
        }

        /// <summary>
        /// Disposes internal resources.
        /// </summary>
        public void Dispose()
        {
            NativeMethods.dpfpdd_trace_dispose(context);
            Marshal.FreeHGlobal(namePointer);
        }
    }
}
