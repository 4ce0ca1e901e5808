/*
 * Runs one driver command chosen by the first argument and turns its outcome into the exit code: 0
 * on success, or 1 for an unknown or missing command or a DriverException, whose message is
 * printed. Register and unregister act on the FilterWheel type, while setup, info and move each
 * build a new FilterWheel instance. Move connects, sets the target slot and polls Position until
 * it stops reading -1. It disconnects in a finally block, so the connection is dropped even when a
 * step fails.
 */
using System;
using System.Threading;
using ASCOM;
using ASCOM.IXLATEC;

namespace Example
{
    /// <summary>
    /// A short ASCOM client: register, unregister, setup, info, or move N.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is an empty string, which falls to the usage branch
            // and returns 1.
            string command = args.Length > 0 ? args[0] : string.Empty;
            try
            {
                switch (command)
                {
                    case "register":
                        FilterWheel.RegisterASCOM(typeof(FilterWheel));
                        break;
                    case "unregister":
                        FilterWheel.UnregisterASCOM(typeof(FilterWheel));
                        break;
                    case "setup":
                        new FilterWheel().SetupDialog();
                        break;
                    case "info":
                        Info(new FilterWheel());
                        break;
                    case "move":
                        Move(new FilterWheel(), short.Parse(args[1]));
                        break;
                    default:
                        Console.WriteLine("usage: Example.exe register | unregister | setup | info | move N");
                        return 1;
                }
            }
            catch (DriverException e)
            {
                // Only DriverException and its subclasses, such as NotConnectedException and
                // InvalidValueException, are caught here; any other exception propagates out of
                // Main.
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        private static void Info(FilterWheel driver)
        {
            Console.WriteLine(driver.Description);
            Console.WriteLine(driver.DriverInfo);
            Console.WriteLine(driver.DriverVersion);
            Console.WriteLine(driver.InterfaceVersion);
            Console.WriteLine(driver.Name);
            foreach (string name in driver.Names)
                Console.WriteLine(name);
            foreach (int offset in driver.FocusOffsets)
                Console.WriteLine(offset);
        }

        /// <summary>
        /// Connects, moves to the slot and reads Position every half second until it is no longer -1.
        /// </summary>
        private static void Move(FilterWheel driver, short slot)
        {
            driver.Connected = true;
            try
            {
                driver.Position = slot;
                short position;
                do
                {
                    // Each pass sleeps before reading, so the first read comes half a second after
                    // the move is set; the output is a line per read, ending with the first value
                    // other than -1.
                    Thread.Sleep(500);
                    position = driver.Position;
                    Console.WriteLine("Position " + position);
                }
                while (position == -1);
            }
            finally
            {
                driver.Connected = false;
            }
        }
    }
}
