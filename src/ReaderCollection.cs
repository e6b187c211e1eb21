using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    /// <summary>
    ///   Fingerprint reader collection.
    /// </summary>
    /// <remarks>
    /// <para>
    ///   Typical number of lines of code: 2
    /// </para>
    /// </remarks>
    public class ReaderCollection : IEnumerable<Reader>, IDisposable
    {
        /// <summary>
        /// Singleton object
        /// </summary>
        private static ReaderCollection instance = null;

        /// <summary>
        /// Collection of readers.
        /// </summary>
        private IEnumerable<Reader> m_items;

        /// <summary>
        /// Walks the list on every access. An index outside 0 to Count-1 gives null rather than an
        /// exception.
        /// </summary>
        public Reader this[int index]
        {
            get
            {
                if (index >= 0 && index < Count)
                {
                    int x = 0;
                    foreach (Reader loopItem in m_items)
                    {
                        if (x.Equals(index)) return loopItem;
                        ++x;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Counted by enumeration on every read; Refresh reads it on each loop pass.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                foreach (Reader loopItem in m_items) ++count;
                return count;
            }
        }

        /// <summary>
        ///   Default constructor.
        /// </summary>
        private ReaderCollection()
        {
        }

        /// <summary>
        ///   Destructor.  Used to release unmanaged objects.
        /// </summary>
        ~ReaderCollection()
        {
            // Releases the readers and exits the library if Dispose was never called. Dispose
            // suppresses this afterwards.
            Dispose();
        }

        /// <summary>
        ///   Gets all of the fingerprint readers attached to the computer. 
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Use the Constants.CapturePriority.DP_PRIORITY_COOPERATIVE to indicate that
        ///     other applications can communicate with the fingerprint reader.
        ///   </para>
        ///   <para>
        ///     Use the Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE to indicate that only
        ///     your application will communicate with the fingerprint reader.
        ///   </para>
        /// </remarks>
        /// <returns>
        ///   A collection of fingerprint readers attached to the computer.
        /// </returns>
        public static ReaderCollection GetReaders()
        {
            // Always returns the one shared collection. The library is initialized and the engine
            // selected only when no instance exists, which is on the first call or after Dispose.
            // Every call queries the devices again and refreshes the same object, so earlier
            // references see the change.
            using (Tracer tracer = new Tracer("ReaderCollection::GetReaders"))
            {
                Constants.ResultCode ret = Constants.ResultCode.DP_DEVICE_FAILURE;

                if (instance == null)
                {
                    instance = new ReaderCollection();

                    try
                    {
                        // Create the list that will contain the items.
                        instance.m_items = new List<Reader>();

                        // Set the DLL load path...
                        NativeMethods.SetDllDirectory();

                        // Initialize the dp_device library.
                        Constants.ResultCode initResult = NativeMethods.dpfpdd_init();

                        tracer.TraceResult((int)initResult);

                        // Check for failure.
                        if (!initResult.Equals(Constants.ResultCode.DP_SUCCESS) &&
                            !initResult.Equals(Constants.ResultCode.DP_ALREADY_INITIALIZED))
                        {
                            // DP_ALREADY_INITIALIZED is accepted as well as DP_SUCCESS. Clearing
                            // instance on failure lets the next call retry initialization.
                            instance = null;
                            throw new SDKException(initResult, "Could not initialize driver", new InvalidOperationException());
                        }

                        // Select DP_ENGINE
                        Constants.ResultCode selResult = NativeMethods.dpfj_select_engine(IntPtr.Zero, Constants.EngineType.DP_ENGINE_DPFJ);

                        tracer.TraceResult((int)selResult);

                        // Check for failure.
                        if (!selResult.Equals(Constants.ResultCode.DP_SUCCESS))
                        {
                            instance = null;
                            throw new SDKException(selResult, "Could not slect Engine Type", new InvalidOperationException());
                        }
                    }
                    catch (Exception ex) when (!(ex is SDKException))
                    {
                        // The filter lets the SDKExceptions thrown above keep their codes. Any
                        // other failure becomes DP_FAILURE, and instance is cleared so
                        // initialization runs again.
                        tracer.Trace(ex.Message);
                        instance = null;
                        throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                    }
                }

                ret = Constants.ResultCode.DP_FAILURE;
                int deviceCount = 0;
                NativeMethods.DPFPDD_DEV_INFO[] infos = null;
                // The first query, with a null array, only fetches the count. With zero devices,
                // infos stays null and Refresh empties the collection.
                try
                {
                    // Retrieve the reader count...
                    ret = NativeMethods.dpfpdd_query_devices(ref deviceCount, infos);

                    // Initialize the structure...
                    if (deviceCount != 0)
                    {
                        infos = new NativeMethods.DPFPDD_DEV_INFO[deviceCount];
                        infos[0].size = Marshal.SizeOf(infos[0]);

                        // Now retrieve the array of connected readers.
                        ret = NativeMethods.dpfpdd_query_devices(ref deviceCount, infos);

                        tracer.Trace(String.Format("dpfpdd_query_devices called, count is {0}",
                            deviceCount.ToString()));
                    }
                    Refresh(infos);
                    return instance;
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                }
            }
        }

        /// <summary>
        /// Used to refresh the collection with new data
        /// </summary>
        /// <param name="infos">Reader device info array.</param>
        private static void Refresh(NativeMethods.DPFPDD_DEV_INFO[] infos)
        {
            // Readers are matched by decoded Name, so a device that stays connected keeps its
            // existing Reader object and any open handle. The cast assumes m_items is a
            // List<Reader>, which GetReaders and this method always assign.
            using (Tracer tracer = new Tracer("ReaderCollection::Refresh"))
            {
                if (infos == null || infos.Length == 0)
                {
                    // Destroy existing members...
                    foreach (Reader reader in instance.m_items) reader.Dispose();

                    // Refresh the collection.
                    instance.m_items = new List<Reader>();
                }
                else
                {
                    List<Reader> readers = (List<Reader>)instance.m_items;

                    // Now find new Readers on the USB bus...
                    for (int i = 0; i < infos.Length; ++i)
                    {
                        bool exists = false;

                        // Search to see if the item exists.
                        for (int x = 0; x < instance.Count; ++x)
                        {
                            if (DecodeUTF8(infos[i].name) == instance[x].Description.Name) exists = true;
                        }

                        // Add the new Reader to the list.
                        if (exists == false)
                        {
                            // Create a new Reader object.
                            Reader reader = new Reader();

                            // Reset to force a handle release and new device detection event.
                            reader.Reset();

                            // Set the reader's description.
                            reader.Description = new Reader.ReaderDescription(DecodeUTF8(infos[i].descr.serial_num),
                                DecodeUTF8(infos[i].name),
                                (Constants.ReaderModality)infos[i].modality,
                                (Constants.ReaderTechnology)infos[i].technology,
                                new Reader.ReaderDescription.ReaderId(DecodeUTF8(infos[i].descr.vendor_name),
                                infos[i].id.vendor_id,
                                DecodeUTF8(infos[i].descr.product_name),
                                infos[i].id.product_id),
                                new Reader.ReaderDescription.ReaderVersion(String.Format("{0}.{1}.{2}",
                                    infos[i].ver.fw_ver.major,
                                    infos[i].ver.fw_ver.minor,
                                    infos[i].ver.fw_ver.maintenance),
                                String.Format("{0}.{1}.{2}",
                                    infos[i].ver.hw_ver.major,
                                    infos[i].ver.hw_ver.minor,
                                    infos[i].ver.hw_ver.maintenance)));

                            // Add the reader to the list...
                            readers.Add(reader);

                            tracer.Trace(String.Format("reader {0} added to readercollection", DecodeUTF8(infos[i].descr.serial_num)));
                        }
                    }

                    // Now search the instance's list for elements that should be removed...
                    for (int instanceCount = 0; instanceCount < instance.Count; ++instanceCount)
                    {
                        bool exists = false;

                        for (int x = 0; x < infos.Length; ++x)
                        {
                            if (DecodeUTF8(infos[x].name) == instance[instanceCount].Description.Name) exists = true;
                        }

                        if (exists == false)
                        {
                            // The serial number is read before Dispose and removal so the trace
                            // can name the reader.
                            string serialNumber = instance[instanceCount].Description.SerialNumber;
                            instance[instanceCount].Dispose();
                            readers.RemoveAt(instanceCount);
                            tracer.Trace(String.Format("reader {0} removed from readercollection",
                                serialNumber));
                            // Stepping back after RemoveAt makes the item that shifted into this
                            // index get checked too; removing index 1 of 3 moves the old index 2
                            // to 1. Count is re-read on every pass.
                            --instanceCount;
                        }
                    }

                    instance.m_items = readers;
                }
            }
        }

        /// <summary>
        ///     Disposes all readers and closes the device library.
        /// </summary>
        public void Dispose()
        {
            // Disposes every reader, including ones referenced elsewhere, exits the library and
            // clears the singleton, so the next GetReaders initializes from scratch.
            using (Tracer tracer = new Tracer("ReaderCollection::Dispose"))
            {
                // Dispose all readers...
                foreach (Reader reader in m_items) reader.Dispose();

                // Close the DP DEVICE library...
                NativeMethods.dpfpdd_exit();

                tracer.Trace("dpfpdd_exit called");

                // The next GetReaders initializes the library again.
                instance = null;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        ///   Converts from UTF8 to a C# string.
        /// </summary>
        /// <param name = "value">Array of UTF8 encoded bytes. </param>
        /// <returns>A string based on the array of UTF8 encoded bytes.</returns>
        private static string DecodeUTF8(byte[] value)
        {
            // Native names are fixed-size byte arrays. Every NUL is removed, not only trailing
            // padding; the bytes "AB\0\0" give "AB".
            return Encoding.UTF8.GetString(value, 0, value.Length).Replace("\0", "");
        }

        #region IEnumerable member implementations

        /// <summary>
        ///   Gets an iterator over the readers.
        /// </summary>
        /// <returns>
        ///   Reader iterator.
        /// </returns>
        /// <remarks>
        /// <para>
        ///   Typical number of lines of code: 1
        /// </para>
        /// </remarks>
        public IEnumerator<Reader> GetEnumerator()
        {
            // Enumerates the live list. A GetReaders call during enumeration modifies that list,
            // and List enumeration then throws.
            return m_items.GetEnumerator();
        }

        /// <summary>
        /// Gets an iterator over the readers.
        /// </summary>
        /// <returns>
        ///   Reader iterator.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        /// <summary>
        ///   The iterator over the readers.
        /// </summary>
        /// <returns>
        ///   The enumerator over the readers.
        /// </returns>
        IEnumerator<Reader> IEnumerable<Reader>.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
        #endregion
    }
}
