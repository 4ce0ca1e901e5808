/*
 * Checks the driver's registry profile, default and stored slot settings, setup dialog, identity
 * strings and trace log, each against a real FilterWheel. Tests begin with UnregisterASCOM to
 * clear stored settings, so new instances read a known profile. RunSetup drives the dialog through
 * Application.Idle while SetupDialog blocks. The assembly attribute stops tests in this file and
 * ConnectionTests from running together, since they share the driver's static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The driver's state is static: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASCOM.IXLATEC.Tests
{
    /// <summary>
    /// Registration, settings, setup dialog, identity and trace.
    /// </summary>
    public class ProfileTests
    {
        /// <summary>
        /// The profile key is under HKEY_CURRENT_USER, so these tests need no admin rights.
        /// </summary>
        private const string DriverKey = @"Software\ASCOM\FilterWheel Drivers\ASCOM.IXLATEC.FilterWheel";

        [Fact]
        public void RegisterThenUnregisterIsSeenInTheProfile()
        {
            FilterWheel.RegisterASCOM(typeof(FilterWheel));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DriverKey))
            {
                // The key's default value holds the driver's Description.
                Assert.Equal("NORRETIA FilterWheel", key.GetValue(string.Empty));
            }
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(DriverKey + @"\FilterNames"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(DriverKey + @"\FocusOffsets"));

            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            // Unregistering removes the whole key, subkeys included.
            Assert.Null(Registry.CurrentUser.OpenSubKey(DriverKey));
        }

        [Fact]
        public void NothingStoredGivesFiveDefaultSlots()
        {
            // Clearing the profile first makes the constructor fall back to defaults.
            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            FilterWheel driver = new FilterWheel();
            Assert.Equal(new[] { "Filter1", "Filter2", "Filter3", "Filter4", "Filter5" }, driver.Names);
            // Every default focus offset is 0.
            Assert.Equal(new int[5], driver.FocusOffsets);
        }

        [Fact]
        public void SetupOkIsStoredAndCancelKeepsIt()
        {
            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            RunSetup(new FilterWheel(), "Red", 120, true);
            // A new instance reads the saved settings: 3 slots, with the first one renamed and its
            // offset set to 120.
            FilterWheel reread = new FilterWheel();
            Assert.Equal(new[] { "Red", "Filter2", "Filter3" }, reread.Names);
            Assert.Equal(new[] { 120, 0, 0 }, reread.FocusOffsets);

            RunSetup(reread, "Blue", 7, false);
            // Cancel leaves the stored "Red" settings in place.
            Assert.Equal(new[] { "Red", "Filter2", "Filter3" }, new FilterWheel().Names);
            // Removes the saved settings so later tests start from defaults.
            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
        }

        /// <summary>
        /// Opens the setup dialog and, once it shows, sets 3 slots and the first slot's name and
        /// offset, then clicks OK or Cancel.
        /// </summary>
        private static void RunSetup(FilterWheel driver, string name, int offset, bool ok)
        {
            // Starts as null so the lambda can refer to itself when it unsubscribes.
            EventHandler fill = null;
            fill = (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                // Unsubscribing on the first visible form fills the dialog once only, not on every
                // idle pass.
                Application.Idle -= fill;
                ((NumericUpDown)form.Controls["slotsNum"]).Value = 3;
                form.Controls["name0"].Text = name;
                ((NumericUpDown)form.Controls["offset0"]).Value = offset;
                ((Button)(ok ? form.AcceptButton : form.CancelButton)).PerformClick();
            };
            Application.Idle += fill;
            // The call returns only after the click closes the dialog.
            driver.SetupDialog();
        }

        [Fact]
        public void IdentityIsTheDriversOwn()
        {
            FilterWheel driver = new FilterWheel();
            Assert.Equal("NORRETIA FilterWheel", driver.Description);
            // The version has exactly two dot-separated numbers.
            Assert.Matches(@"^\d+\.\d+$", driver.DriverVersion);
            Assert.Equal("NORRETIA CFW ASCOM Version: " + driver.DriverVersion, driver.DriverInfo);
            Assert.Equal(2, driver.InterfaceVersion);
            Assert.Equal("IXLATEC", driver.Name);
            Assert.Empty(driver.SupportedActions);
        }

        [Fact]
        public void EachStepIsALineInTheLog()
        {
            string logFile = Path.Combine(Path.GetTempPath(), "ASCOM.IXLATEC.FilterWheel.log");
            // Deletes the old log so that the checks see only lines this constructor writes.
            File.Delete(logFile);
            new FilterWheel();
            string[] lines = File.ReadAllLines(logFile);
            // EndsWith ignores any text at the start of each line.
            Assert.Contains(lines, l => l.EndsWith("FilterWheel Starting initialisation"));
            Assert.Contains(lines, l => l.EndsWith("FilterWheel Completed initialisation"));
        }
    }
}
