// Stand-in for the camera's own driver: it creates the shared block that FilterShareMem opens,
// through the same file-mapping calls, and answers the filter wheel's move commands.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ASCOM.IXLATEC;

namespace Camera
{
    /// <summary>
    /// The camera's side of the block: [0] command flag, [1] target slot, [2] camera connected,
    /// [3] link flag, [4] reported position, [5] position-query support.
    /// </summary>
    public class CameraStandIn
    {
        private IntPtr mapping;
        private IntPtr block;
        private Thread poller;
        private volatile bool running = true;

        /// <summary>
        /// Creates the 1024-byte block as a connected camera; one that can't query its position
        /// never reports one.
        /// </summary>
        public CameraStandIn(bool canQueryPos)
        {
            mapping = FilterShareMem.CreateFileMapping(-1, IntPtr.Zero, 0x04, 0, 1024, "GlobalSetColorWheelMappingObject");
            block = FilterShareMem.MapViewOfFile(mapping, 0x0002, 0, 0, 1024);
            this[2] = 1;
            this[5] = canQueryPos ? 1 : 0;
            poller = new Thread(Poll) { IsBackground = true };
            poller.Start();
        }

        /// <summary>
        /// One int of the block.
        /// </summary>
        public int this[int index]
        {
            get { return Marshal.ReadInt32(block, index * 4); }
            set { Marshal.WriteInt32(block, index * 4, value); }
        }

        /// <summary>
        /// Takes each command; where the position can be queried, reports the slot after a turn of
        /// about a second.
        /// </summary>
        private void Poll()
        {
            while (running)
            {
                if (this[0] == 1)
                {
                    this[0] = 0;
                    int slot = this[1];
                    Console.WriteLine("Moving to slot " + slot);
                    if (this[5] == 1)
                    {
                        Thread.Sleep(1000);
                        this[4] = slot;
                        Console.WriteLine("At slot " + slot);
                    }
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Stops answering and closes the block, which removes its name.
        /// </summary>
        public void Close()
        {
            running = false;
            poller.Join();
            FilterShareMem.UnmapViewOfFile(block);
            FilterShareMem.CloseHandle(mapping);
        }

        /// <summary>
        /// Any argument: a camera that can't query its position. A typed line disconnects the
        /// camera; an empty line or the end of input closes the block.
        /// </summary>
        public static void Main(string[] args)
        {
            CameraStandIn camera = new CameraStandIn(args.Length == 0);
            Console.WriteLine("Camera connected, position query " + camera[5] + ". A typed line disconnects it; an empty line ends.");
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                camera[2] = 0;
                Console.WriteLine("Camera disconnected");
            }
            camera.Close();
        }
    }
}
