/*
 * Drives a filter wheel through the camera driver's shared memory block, which the FilterShareMem
 * instance maps, reads and writes. Connecting maps the block, picks a move timeout from the
 * camera's position-query flag, sends slot 0 and starts a 500 ms polling timer. Setting Position
 * records the target, marks the current position as -1 and restarts the timer. Each tick compares
 * the slot the camera reports with the target until they match or the timeout passes, then copies
 * the target into the current position and stops. Slot count, names, offsets and connection state
 * live in the common fields, loaded from the ASCOM Profile when the driver is built.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Globalization;
using ASCOM;
using ASCOM.DeviceInterface;

using System.Windows.Forms;
using System.Timers;

namespace ASCOM.IXLATEC
{
    
    //
    // Your driver's DeviceID is ASCOM.IXLATEC.FilterWheel
    //
    // The Guid attribute sets the CLSID for ASCOM.IXLATEC.FilterWheel
    // The ClassInterface/None attribute prevents an empty interface called
    // _IXLATEC from being created and used as the [default] interface
    //

    [Guid("9dd216bb-dd2c-4f02-9ee5-c72b65516796")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class FilterWheel : IFilterWheelV2
    {
        /// <summary>
        /// Profile key for registration and for the Slots, FilterNames and FocusOffsets values read
        /// and written below.
        /// </summary>
        internal static string driverID = "ASCOM.IXLATEC.FilterWheel";
        private static string driverDescription = "NORRETIA FilterWheel";
        private const string STR_SubKey_filterNames = "FilterNames";
        private const string STR_SubKey_focusOffsets = "FocusOffsets";
        private const string STR_Slots = "Slots";
        /// <summary>
        /// Null until the first successful connect creates it; Dispose uses that to decide whether
        /// there is anything to disconnect.
        /// </summary>
        private System.Timers.Timer cfwStatusTimer=null;

        /// <summary>
        /// Millisecond TickCount values: startTime is taken when a move starts, and runTime is the
        /// time since then, checked against common.cfwWaitTime on each tick.
        /// </summary>
        int startTime;
        int endTime;
        int runTime;

        /// <summary>
        /// The one object holding the mapped view, so every read and write of the camera's block
        /// goes through it.
        /// </summary>
        private FilterShareMem Filter = new FilterShareMem();
        //
        // Constructor - Must be public for COM registration!
        //
        public FilterWheel()
        {
            Log.Enabled = true;
            Log.LogMessage("FilterWheel", "Starting initialisation");

            // Fills slot count, names and offsets before any connect, so Names and FocusOffsets
            // work while disconnected.
            ReadProfile();
            Log.LogMessage("FilterWheel", "Completed initialisation");
        }


        //
        // PUBLIC COM INTERFACE IFilterWheelV2 IMPLEMENTATION
        //

        #region Common properties and methods.

        /// <summary>
        /// Displays the Setup Dialog form.
        /// If the user clicks the OK button to dismiss the form, then
        /// the new settings are saved, otherwise the old values are reloaded.
        /// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
        /// </summary>
        public void SetupDialog()
        {
            Log.LogMessage("SetupDialog", "new");

            using (SetupDialogForm F = new SetupDialogForm())
            {
                Log.LogMessage("SetupDialog", "initialization");
                F.InitProperties();
                DialogResult result = F.ShowDialog();
                // Only an OK result writes the common values back to the Profile; any other result
                // leaves the stored settings as they were.
                if (result == DialogResult.OK)
                {
                    this.WriteProfile(); // Persist device configuration values to the ASCOM Profile store
                }
            }
            Log.LogMessage("SetupDialog", "done");
        }

        public ArrayList SupportedActions
        {
            get
            {
                Log.LogMessage("SupportedActions Get", "Returning empty arraylist");
                return new ArrayList();
            }
        }
        public string Action(string actionName, string actionParameters)
        {
            throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        public void CommandBlind(string command, bool raw)
        {
            CheckConnected("CommandBlind");
            CommandString(command, raw);
        }

        public bool CommandBool(string command, bool raw)
        {
            CheckConnected("CommandBool");
            CommandString(command, raw);
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            CheckConnected("CommandString");
            throw new MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            // The timer exists only after a connect, so Dispose disconnects only then;
            // disconnecting stops the timer and releases the view before the timer itself is
            // disposed.
            if (cfwStatusTimer != null)
            {
                Connected = false;
                cfwStatusTimer.Dispose();
            }

        }

        public bool Connected
        {
            get
            {
                Log.LogMessage("Connected Get", IsConnected.ToString());
                return IsConnected;
            }
            set
            {
                Log.LogMessage("Connected Set", value.ToString());
                // A repeated set to the current state returns at once, so a second connect does
                // not move the wheel back to slot 0.
                if (value == IsConnected)
                    return;

                if (value)
                {
                    // Releases any view left mapped from earlier before mapping again;
                    // close_filter does nothing when no view is mapped.
                    Filter.close_filter();
                    Log.LogMessage("Connected Set", "init filter sharedMemory");
                    // 0 means mapped, 2 means the camera's block does not exist; for 1 or 3
                    // neither branch runs, so the driver stays disconnected without an exception.
                    int ret = Filter.init_filter();
                    if (ret == 2)
                    {
                        common.connectedState = false;
                        throw new DriverException("Please connect the camera at first!");
                    }
                    else if (ret == 0)
                    {
                        common.connectedState = true;

                        // A value of 1 in the block's position-query field gives a 28000 ms move
                        // timeout; any other value gives 11300 ms.
                        if (Filter.get_filter_canQueryPos() == 1)
                        {
                            common.cfwWaitTime = 28000;
                        }
                        else
                        {
                            common.cfwWaitTime = 11300;
                        }

                        // Creating the timer leaves it stopped, so it only begins polling at
                        // start_cfwStatusTimer after the move request is written.
                        create_cfwStatusTimer();

                        // -1 is the ASCOM value for a wheel in motion, and slot 0 becomes the
                        // target that the timer waits for.
                        common.curPosition = -1;
                        common.dstPosition = 0;
                        Log.LogMessage("Connected Set", "set_filter_color  0");

                        // Each connect sends the wheel to slot 0.
                        Filter.set_filter_color(0);

                        Log.LogMessage("Connected Set", "start cfwStatusTimer");
                        start_cfwStatusTimer();
                        Log.LogMessage("Connected Set", "Connected to IXLATEC success ");
                    }
                }
                else
                {
                    // Clearing connectedState first makes a tick already running skip polling; the
                    // timer then stops before close_filter releases the view.
                    common.connectedState = false;
                    Log.LogMessage("Connected Set", "stop cfwStatusTimer");
                    stop_cfwStatusTimer();
                    Log.LogMessage("Connected Set", "close filter sharedMemory");
                    Filter.close_filter();
                    Log.LogMessage("Connected Set", "Disconnect IXLATEC success ");
                }
            }
        }

        public string Description
        {
            get
            {
                Log.LogMessage("Description Get", driverDescription);
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Only major and minor version numbers are reported, formatted the same way under
                // any culture.
                string driverInfo = "NORRETIA CFW ASCOM Version: " + string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor); 
                Log.LogMessage("DriverInfo Get", driverInfo);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                Log.LogMessage("DriverVersion Get", driverVersion);
                return driverVersion;
            }
        }

        public short InterfaceVersion
        {
            // set by the driver wizard
            get
            {
                Log.LogMessage("InterfaceVersion Get", "2");
                // Version 2 matches the IFilterWheelV2 interface this class implements.
                return Convert.ToInt16("2");
            }
        }

        public string Name
        {
            get
            {
                string name = "IXLATEC";
                Log.LogMessage("Name Get", name);
                return name;
            }
        }

        #endregion
        #region IFilterWheel Members

        public int[] FocusOffsets
        {
            get
            {
                // Size comes from the Slots setting, so with Slots 5 exactly five offsets are
                // returned; the slot count must not exceed the length of common.fwOffsets.
                int[] offsets = new int[common.fwSlotsNum];
                for (int i = 0; i < common.fwSlotsNum; ++i)
                    offsets[i] = common.fwOffsets[i];
                return offsets;
            }
        }

        public string[] Names
        {
            get
            {
                // Same sizing rule as FocusOffsets, using the first fwSlotsNum entries of
                // common.fwNames.
                string[] names = new string[common.fwSlotsNum];
                for (int i = 0; i < common.fwSlotsNum; ++i)
                    names[i] = common.fwNames[i];
                return names;
            }
        }

        public short Position
        {
            get
            {
                if (this.IsConnected)
                {
                    // Reads -1 while a move is under way and the target slot once the timer sees
                    // it reached or the timeout passes.
                    short curPos = common.curPosition;
                    Log.LogMessage("Position Get", curPos.ToString());
                    return curPos;
                }
                throw new NotConnectedException("No IXLATEC connected");
            }

            set
            {
                if (this.IsConnected)
                {

                    Log.LogMessage("Position Set", value.ToString());
                    // Valid slots run from 0 to fwSlotsNum - 1; with the default 5 slots, 4 is
                    // accepted and 5 is rejected.
                    if (value < 0 | value > common.fwSlotsNum - 1)
                    {
                        Log.LogMessage("", "Throwing InvalidValueException - Position: " + value.ToString() + ", Range: 0 to " + (common.fwSlotsNum - 1).ToString());
                        throw new InvalidValueException("Position", value.ToString(), "0 to " + (common.fwSlotsNum - 1).ToString());
                    }

                    // The target is stored before the request is written and the timer restarted,
                    // so the first tick compares against this new slot.
                    common.dstPosition = value;
                    common.curPosition = -1;
 
                    Log.LogMessage("Position Set", "set cfw dst hole " + value.ToString());

                    Filter.set_filter_color(value);

                    Log.LogMessage("Position Set", "start cfwStatusTimer");
                    // Restarting resets startTime, so the timeout counts from this move even if a
                    // tick from an earlier move is still pending.
                    start_cfwStatusTimer();

                }
                else
                {
                    throw new NotConnectedException("No IXLATEC connected");
                }
            }
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Register or unregister the driver with the ASCOM Platform.
        /// This is harmless if the driver is already registered/unregistered.
        /// </summary>
        /// <param name="bRegister">If <c>true</c>, registers the driver, otherwise unregisters it.</param>
        private static void RegUnregASCOM(bool bRegister)
        {
            using (ASCOM.Utilities.Profile P = new ASCOM.Utilities.Profile())
            {
                // DeviceType is set before Register so the entries go under the filter wheel
                // device type.
                P.DeviceType = "FilterWheel";					//Requires Helper 5.0.3 or later
                if (bRegister) {
                    P.Register(driverID, driverDescription);
                    // Registration creates both subkeys that ReadProfile and WriteProfile use;
                    // unregistering deletes them before removing the driver entry.
                    P.CreateSubKey(driverID, STR_SubKey_filterNames);
                    P.CreateSubKey(driverID, STR_SubKey_focusOffsets);
                }
                else {
                    P.DeleteSubKey(driverID, STR_SubKey_filterNames);
                    P.DeleteSubKey(driverID, STR_SubKey_focusOffsets);
                    P.Unregister(driverID);
                }
            }
        }

        /// <summary>
        /// Called by COM registration and unregistration of the assembly; the Type argument is not
        /// used.
        /// </summary>
        [ComRegisterFunction]
		public static void RegisterASCOM(Type t)
		{
            RegUnregASCOM(true);
		}

        [ComUnregisterFunction]
		public static void UnregisterASCOM(Type t)
		{
            RegUnregASCOM(false);
		}

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware
        /// </summary>
        private bool IsConnected
        {
            get
            {
                // State is kept in common rather than in this instance, so it reports whatever
                // last set common.connectedState.
                return common.connectedState;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            if (!IsConnected)
            {
                throw new NotConnectedException(message);
            }
        }

        /// <summary>
        /// Read the device configuration from the ASCOM Profile store
        /// </summary>
        internal void ReadProfile()
        {
            using (ASCOM.Utilities.Profile P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "FilterWheel";					//Requires Helper 5.0.3 or later
                // Slots falls back to 5 when the Profile has no value; with no stored values each
                // name index i gets "Filter" plus i + 1, so index 0 reads as "Filter1", and each
                // offset gets 0.
                common.fwSlotsNum = Convert.ToInt32(P.GetValue(driverID, STR_Slots, string.Empty, "5"), CultureInfo.InvariantCulture);
                // The loops cover the whole name and offset arrays, not just fwSlotsNum entries,
                // so every entry gets a value.
                for (int i = 0; i < common.fwNames.Length; ++i) {
                    common.fwNames[i] = P.GetValue(driverID, i.ToString(), STR_SubKey_filterNames, "Filter" + Convert.ToString(i + 1));
                }
                for (int i = 0; i < common.fwOffsets.Length; ++i) {
                    common.fwOffsets[i] = Convert.ToInt32(P.GetValue(driverID, i.ToString(), STR_SubKey_focusOffsets, "0"), CultureInfo.InvariantCulture);
                }
                
            }
        }

        /// <summary>
        /// Write the device configuration to the  ASCOM  Profile store
        /// </summary>
        internal void WriteProfile()
        {
            using (ASCOM.Utilities.Profile P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "FilterWheel";
                // Writes the full arrays under the same index keys ReadProfile reads, so a later
                // ReadProfile gets these values back.
                P.WriteValue(driverID, STR_Slots, common.fwSlotsNum.ToString());
                for (int i = 0; i < common.fwNames.Length; ++i)
                {
                    P.WriteValue(driverID, i.ToString(CultureInfo.InvariantCulture), common.fwNames[i], STR_SubKey_filterNames);
                }
                for (int i = 0; i < common.fwOffsets.Length; ++i)
                {
                    P.WriteValue(driverID, i.ToString(CultureInfo.InvariantCulture), common.fwOffsets[i].ToString(CultureInfo.InvariantCulture), STR_SubKey_focusOffsets);
                }
               
            }
        }
        #endregion



        #region cfw status handle
        
        /// <summary>
        /// IXLATEC status update timer event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void cfwStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            if (common.connectedState == true)
            {

                    // The reported slot is the block's position field; init_filter sets it to -1
                    // on mapping, and the getter returns -1 when no view is mapped, so neither
                    // matches a valid target.
                    common.currentCfwStatus = Filter.get_filter_curPos();
                    Log.LogMessage("cfwStatusTimer ", "cfw status " + common.currentCfwStatus.ToString());


                    // On a match the current position becomes the target and polling stops, so the
                    // Position getter stops returning -1.
                    if (common.dstPosition == common.currentCfwStatus)
                    {
                        common.curPosition = common.dstPosition;
                        Log.LogMessage("cfwStatusTimer ", "cfw move done, stop cfwStatusTimer.");
                        cfwStatusTimer.Stop();
                    }  
                    else
                    {   
                        endTime = System.Environment.TickCount;
                        runTime = endTime - startTime;
                        // With an 11300 ms limit and 500 ms ticks, about 23 ticks pass without a
                        // match before this branch marks the target as reached and stops polling.
                        if (runTime >= common.cfwWaitTime)
                        {
                            Log.LogMessage("Position Set", "filter waiting timeout!");
                            common.curPosition = common.dstPosition;
                            cfwStatusTimer.Stop();
                        }                      
                    }
            }
        }

        /// <summary>
        /// Create IXLATEC status update timer
        /// </summary>
        private void create_cfwStatusTimer()
        {
            // The handler is attached only when the timer is first made, so reconnecting reuses it
            // without adding a second handler.
            if (cfwStatusTimer == null)
            {
                cfwStatusTimer = new System.Timers.Timer();
                cfwStatusTimer.Elapsed += new ElapsedEventHandler(cfwStatusTimer_Elapsed);
            }
            // Ticks repeat every 500 ms; setting Enabled then Stop leaves the timer configured but
            // idle until start_cfwStatusTimer.
            cfwStatusTimer.Interval = 500;
            cfwStatusTimer.AutoReset = true;
            cfwStatusTimer.Enabled = true;
            cfwStatusTimer.Stop();

        }

        /// <summary>
        /// start cfwStatusTimer
        /// </summary>
        private void start_cfwStatusTimer()
        {
            // Each start resets the timing fields, so the timeout always measures the current
            // move.
            startTime = System.Environment.TickCount;
            endTime = 0;
            runTime = 0;
            // Makes the timer on demand if a start comes before any connect has created it.
            if (cfwStatusTimer == null)
                create_cfwStatusTimer();
            cfwStatusTimer.Start();
        }

        /// <summary>
        /// stop cfwStatusTimer
        /// </summary>
        private void stop_cfwStatusTimer()
        {
            // Safe to call before a connect, when the timer is still null.
            if (cfwStatusTimer != null)
                cfwStatusTimer.Stop();

        }
        #endregion
    }
}
