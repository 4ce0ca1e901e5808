/*
 * Runs one FilterWheel per test through connect, move, disconnect and the command calls, with a
 * CameraStandIn as the camera the driver needs. A test builds the CameraStandIn before connecting,
 * because connecting without it is refused. After a move the test polls Position through
 * SettledPosition, since it reads -1 until the move ends. xUnit builds a new instance for every
 * test, so Dispose disconnects and closes the camera after each one. The static cfwWaitTime and
 * connection state mean these tests must not run at the same time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Camera;
using Xunit;

namespace ASCOM.IXLATEC.Tests
{
    /// <summary>
    /// Connect, move, disconnect and the refused commands, with the camera's side played by the
    /// Camera stand-in.
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        private FilterWheel driver = new FilterWheel();
        private CameraStandIn camera;

        public void Dispose()
        {
            // Disconnect before Dispose so the next test starts unconnected; the camera is closed
            // only when the test made one.
            driver.Connected = false;
            driver.Dispose();
            if (camera != null)
                camera.Close();
        }

        /// <summary>
        /// Reads Position until it is no longer -1, for at most 20 s.
        /// </summary>
        private short SettledPosition()
        {
            // Polling every 100 ms gives at most about 200 reads. When 20 s pass it returns
            // whatever Position reads, so a move that never ends fails the assertion instead of
            // hanging.
            Stopwatch watch = Stopwatch.StartNew();
            while (driver.Position == -1 && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(100);
            return driver.Position;
        }

        [Fact]
        public void ConnectWithoutCameraIsRefused()
        {
            DriverException e = Assert.Throws<DriverException>(() => driver.Connected = true);
            Assert.Equal("Please connect the camera at first!", e.Message);
            Assert.False(driver.Connected);
        }

        [Fact]
        public void ConnectSendsTheWheelToSlotZero()
        {
            camera = new CameraStandIn(true);
            driver.Connected = true;
            // The wait time depends on the camera side: 28000 ms here and 11300 ms when
            // CameraStandIn is built with false.
            Assert.Equal(28000, common.cfwWaitTime);
            Assert.Equal(-1, driver.Position);
            // A second instance must not drop the connection the first one holds.
            new FilterWheel();
            Assert.True(driver.Connected);
            Assert.Equal(0, SettledPosition());
        }

        [Fact]
        public void MoveReadsMinusOneUntilTheCameraReportsTheSlot()
        {
            camera = new CameraStandIn(true);
            driver.Connected = true;
            SettledPosition();
            driver.Position = 3;
            // The assignment returns before the wheel arrives, so the first read is -1.
            Assert.Equal(-1, driver.Position);
            Assert.Equal(3, SettledPosition());

            Assert.Throws<InvalidValueException>(() => driver.Position = -1);
            // Names.Length is one past the last slot, so the valid range is 0 to Names.Length - 1.
            Assert.Throws<InvalidValueException>(() => driver.Position = (short)driver.Names.Length);
            // Refused values leave the last reached slot in place.
            Assert.Equal(3, driver.Position);
        }

        [Fact]
        public void CameraThatCannotReportArrivesWhenTheWaitRunsOut()
        {
            camera = new CameraStandIn(false);
            driver.Connected = true;
            Assert.Equal(11300, common.cfwWaitTime);
            // Shortens the wait to 1 s so the move ends well inside SettledPosition's 20 s limit.
            // The change is not restored.
            common.cfwWaitTime = 1000;
            driver.Position = 2;
            Assert.Equal(-1, driver.Position);
            Assert.Equal(2, SettledPosition());
        }

        [Fact]
        public void CameraGoneDropsEveryMoveWithAMessage()
        {
            camera = new CameraStandIn(true);
            driver.Connected = true;
            SettledPosition();
            // Writing 0 here makes every later move end in a message.
            camera[2] = 0;
            int messages = 0;
            // The test relies on Idle being raised while each message is shown. The handler closes
            // the first visible form and counts it, so each move is dismissed once.
            EventHandler dismiss = (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (box != null)
                {
                    messages++;
                    box.Close();
                }
            };
            Application.Idle += dismiss;
            driver.Position = 1;
            driver.Position = 2;
            Application.Idle -= dismiss;
            Assert.Equal(2, messages);
            // The driver leaves this value at 0 after both failed moves.
            Assert.Equal(0, camera[2]);
        }

        [Fact]
        public void DisconnectClearsTheLink()
        {
            camera = new CameraStandIn(true);
            driver.Connected = true;
            // Connecting sets this camera value to 1, and disconnecting clears it.
            Assert.Equal(1, camera[3]);
            driver.Connected = false;
            Assert.Equal(0, camera[3]);
            Assert.Throws<NotConnectedException>(() => driver.Position);
            Assert.Throws<NotConnectedException>(() => driver.Position = 1);
        }

        [Fact]
        public void CommandsAreRefused()
        {
            // Action is refused even before a connection, while the Command methods check the
            // connection first.
            Assert.Throws<ActionNotImplementedException>(() => driver.Action("Spin", ""));
            Assert.Throws<NotConnectedException>(() => driver.CommandBlind("X", false));
            Assert.Throws<NotConnectedException>(() => driver.CommandBool("X", false));
            Assert.Throws<NotConnectedException>(() => driver.CommandString("X", false));

            camera = new CameraStandIn(true);
            driver.Connected = true;
            Assert.Throws<MethodNotImplementedException>(() => driver.CommandBlind("X", false));
            Assert.Throws<MethodNotImplementedException>(() => driver.CommandBool("X", false));
            Assert.Throws<MethodNotImplementedException>(() => driver.CommandString("X", false));
        }
    }
}
