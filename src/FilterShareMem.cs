using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;

namespace ASCOM.IXLATEC
{
    public class FilterShareMem
    {
        #region SharedMem flags
        private const int ERROR_ALREADY_EXISTS = 183;

        // Constants
        private const int FILE_MAP_COPY = 0x0001;
        private const int FILE_MAP_WRITE = 0x0002;
        private const int FILE_MAP_READ = 0x0004;
        private const int FILE_MAP_ALL_ACCESS = FILE_MAP_WRITE | FILE_MAP_READ;

        private const int PAGE_READONLY = 0x02;
        private const int PAGE_READWRITE = 0x04;
        private const int PAGE_WRITECOPY = 0x08;
        private const int PAGE_EXECUTE = 0x10;
        private const int PAGE_EXECUTE_READ = 0x20;
        private const int PAGE_EXECUTE_READWRITE = 0x40;

        private const int SEC_COMMIT = 0x8000000;
        private const int SEC_IMAGE = 0x1000000;
        private const int SEC_NOCACHE = 0x10000000;
        private const int SEC_RESERVE = 0x4000000;

        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Six ints make up the exchange block: [0] command flag, [1] target slot, [2] connected
        /// flag, [3] link flag, [4] reported position, [5] position-query support.
        /// </summary>
        private const int SHAR_DATA_LENGTH = 6;

        // Unsafe Native Methods
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(
          IntPtr hWnd,
          int Msg,
          int wParam,
          IntPtr lParam);

        [DllImport("Kernel32.dll", EntryPoint = "CreateFileMapping", CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFileMapping(
          int hFile,								// handle to file
          IntPtr lpAttributes,						// optional security attributes
          uint flProtect,							// protection for mapping object
          uint dwMaxSizeHi,						// high-order 32 bits of object size
          uint dwMaxSizeLow,						// low-order 32 bits of object size
          string lpName);							// name of file-mapping object

        [DllImport("Kernel32.dll", EntryPoint = "OpenFileMapping", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenFileMapping(
           int dwDesiredAccess,				// access mode
           [MarshalAs(UnmanagedType.Bool)]
			bool bInheritHandle,				// inherit flag
           string lpName);						// pointer to name of file-mapping object

        [DllImport("Kernel32.dll", EntryPoint = "MapViewOfFile", CharSet = CharSet.Auto)]
        public static extern IntPtr MapViewOfFile(
          IntPtr hFileMapping,					// file-mapping object to map into address space
          uint dwDesiredAccess,					// access mode
          uint dwFileOffsetHigh,				// high-order 32 bits of file offset
          uint dwFileOffsetLow,					// low-order 32 bits of file offset
          uint dwNumberOfBytesToMap);			// number of bytes to map

        [DllImport("Kernel32.dll", EntryPoint = "UnmapViewOfFile", CharSet = CharSet.Auto)]
        public static extern bool
        UnmapViewOfFile(IntPtr pvBaseAddress);

        [DllImport("Kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(
          IntPtr handle);					// handle to object

        [DllImport("kernel32", EntryPoint = "GetLastError")]
        public static extern int GetLastError();
        #endregion

        private IntPtr m_hSharedMemoryFile = IntPtr.Zero;
        private IntPtr m_pwData = IntPtr.Zero;				// The Shared Memory
        private long m_MemSize = 1 * 1024;

        /// <summary>
        /// The camera driver must create a mapping with this exact name; this class only opens it
        /// and never creates it.
        /// </summary>
        private string szName = "GlobalSetColorWheelMappingObject";

        private bool m_bInit = false;
        private bool m_IsCamConnected = false;

        private int[] m_tmpShareData = new int[SHAR_DATA_LENGTH];

        public FilterShareMem()
        {

        }

        /// <summary>
        /// The finalizer releases the view and handle when a client never disconnects.
        /// </summary>
        ~FilterShareMem()
        {
            this.close_filter();
        }

        /// <summary>
        /// Opens the shared memory area of the camera driver.
        /// </summary>
        /// <returns>0: open filter success; 1: not open; 2: not exist; 3: MapViewOfFile failed</returns>
        public int init_filter()
        {
            if (szName.Length > 0)
            {

                // A second call while mapped does nothing and returns 0.
                if (false == m_bInit)
                {
                    m_hSharedMemoryFile = OpenFileMapping(FILE_MAP_ALL_ACCESS, false, szName);
                    if (m_hSharedMemoryFile == IntPtr.Zero)
                    {
                        Log.LogMessage("init_filter", "Shared Memory Area Not Exist! OpenFileMapping failed");
                        m_IsCamConnected = false;
                        return 2;
                    }

                    // Maps the first 1024 bytes, which is more than the 24-byte block needs.
                    m_pwData = MapViewOfFile(m_hSharedMemoryFile, FILE_MAP_WRITE, 0, 0, (uint)m_MemSize);
                    if (m_pwData == IntPtr.Zero)
                    {
                        m_bInit = false;

                        // Close Valid Handle
                        CloseHandle(m_hSharedMemoryFile);
                        Log.LogMessage("init_filter", "MapViewOfFile failed");
                        return 3;
                    }
                    else
                    {
                        Log.LogMessage("init_filter", "OpenFileMapping success");
                        m_bInit = true;
                        m_IsCamConnected = true;

                        // Read-modify-write keeps the camera's fields intact; only [3] = 1 and [4]
                        // = -1 are set here, so no stale position is taken as the current one.
                        Marshal.Copy(m_pwData, m_tmpShareData, 0, SHAR_DATA_LENGTH);
                        m_tmpShareData[3] = 1;
                        m_tmpShareData[4] = -1;
                        Marshal.Copy(m_tmpShareData, 0, m_pwData, 5);
                    }
                }
            }
            else
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Requests a move of the filter wheel to the given slot.
        /// </summary>
        /// <param name="posi"></param>
        public void set_filter_color(int posi)
        {

            if (m_bInit)
            {
                Marshal.Copy(m_pwData, m_tmpShareData, 0, SHAR_DATA_LENGTH);
                // [2] = 0 means the camera side reports it is disconnected; the link is closed and
                // the move dropped with no error sent to the caller.
                if(m_tmpShareData[2]==0)
                {
                    close_filter();
                    MessageBox.Show("Camera not connected, cannot control Filter Wheel.");
                    return;
                }
                // Only [0] to [3] are written back, so the camera's [4] and [5] stay as it
                // wrote them.
                m_tmpShareData[0] = 1;
                m_tmpShareData[1] = posi;
                m_tmpShareData[2] = 1;
                m_tmpShareData[3] = 1;
                Marshal.Copy(m_tmpShareData, 0, m_pwData, 4);

            }
            else
            {
                // When not mapped, it tries to map first; on success it checks and writes the
                // block as init_filter just read it.
                init_filter();
                if (m_IsCamConnected)
                {
                    if (m_bInit)
                    {

                        if (m_tmpShareData[2] == 0)
                        {
                            close_filter();
                            MessageBox.Show("Camera not connected, cannot control Filter Wheel.");
                            return;
                        }
                        m_tmpShareData[0] = 1;
                        m_tmpShareData[1] = posi;
                        m_tmpShareData[2] = 1;
                        m_tmpShareData[3] = 1;
                        Marshal.Copy(m_tmpShareData, 0, m_pwData, 4);
                    }
                }
                else
                {
                    MessageBox.Show("Camera not connected, cannot control Filter Wheel.");
                }
            }
        }

        /// <summary>
        /// Reads the current filter wheel position.
        /// </summary>
        /// <returns></returns>
        public int get_filter_curPos()
        {
            if (m_bInit)
            {
                Marshal.Copy(m_pwData, m_tmpShareData, 0, SHAR_DATA_LENGTH);

                // Slot [4] holds the position the camera side reports; it stays -1 until the
                // camera writes it.
                return m_tmpShareData[4];
            }
            else
            {
                Log.LogMessage("get_filter_status", "not Open FileMapping");
                return -1;
            }
        }

        /// <summary>
        /// Reads whether the filter wheel position can be queried.
        /// </summary>
        /// <returns></returns>
        public int get_filter_canQueryPos()
        {
            if (m_bInit)
            {
                Marshal.Copy(m_pwData, m_tmpShareData, 0, SHAR_DATA_LENGTH);
                return m_tmpShareData[5];
            }
            else
            {
                // When not mapped, 0 is returned, which selects the shorter timeout.
                return 0;
            }
        }

        /// <summary>
        /// Releases the shared memory area.
        /// </summary>
        public void close_filter()
        {
            if (m_bInit)
            {
                Marshal.Copy(m_pwData, m_tmpShareData, 0, SHAR_DATA_LENGTH);
                // Only clears the link flag while the camera side still reports connected, leaving
                // the camera's state untouched otherwise.
                if (m_tmpShareData[2] == 1)
                {
                    m_tmpShareData[3] = 0;
                    Marshal.Copy(m_tmpShareData, 0, m_pwData, 4);
                }
                m_IsCamConnected = false;
                // m_bInit is cleared before unmapping so a later call cannot reuse m_pwData after
                // it is released.
                m_bInit = false;
                UnmapViewOfFile(m_pwData); CloseHandle(m_hSharedMemoryFile); 
            }
        }
    }
}
