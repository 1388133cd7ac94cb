/*
 * Runs D5180Driver against stubs/drive.py, a Python script that answers the drive's frames on a
 * pseudo-terminal. Each StandIn starts one copy with its own EEPROM file and alarm bitmap, and
 * aims the static Settings.Default port and station at it. On dispose it kills the script and
 * deletes its folder. The tests check reading into the parameter table, writing and saving, and
 * monitoring with offsets and alarm reset. They also check closing the port and how failures come
 * out as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DataSetting;
using FCTerm3.Properties;
using Xunit;

namespace FCTerm3.Tests
{
    /// <summary>
    /// Starts stubs/drive.py, the drive's stand-in, on a pseudo-terminal and points the program's
    /// settings at it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const byte Station = 1;
        private readonly Process process;
        /// <summary>
        /// A fresh GUID for each instance keeps each test's link and EEPROM file apart.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "fcterm3-" + Guid.NewGuid().ToString("N"));
        public string Eeprom => Path.Combine(Folder, "eeprom");

        public StandIn(string eeprom = "", int alarm = 0)
        {
            Directory.CreateDirectory(Folder);
            // Each EEPROM line is "page command value" in decimal: "0 16 123456" is register 0x10
            // of page 0.
            File.WriteAllText(Eeprom, eeprom);
            string link = Path.Combine(Folder, "tty");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder one parent at a time until it reaches a folder
            // that holds stubs/drive.py.
            while (!File.Exists(Path.Combine(root, "stubs", "drive.py")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The script gets the link path to create, the station to answer, the EEPROM file and
            // the alarm bitmap to report.
            process = Process.Start(new ProcessStartInfo("python3",
                string.Join(" ", Path.Combine(root, "stubs", "drive.py"), link, Station, Eeprom, alarm))
            { UseShellExecute = false });
            // Polls for the link up to 100 times, 50 ms apart (about five seconds), and then goes
            // on either way.
            for (int i = 0; i < 100 && !File.Exists(link); i++)
            {
                Thread.Sleep(50);
            }
            // Every driver reads its port and station from these shared settings, so the drivers
            // built in a test talk to this script.
            Settings.Default.Port = link;
            Settings.Default.Address = Station;
        }

        /// <summary>
        /// The registers the stand-in saved, by command (page 0).
        /// </summary>
        public Dictionary<int, long> Saved() =>
            File.ReadAllLines(Eeprom).Select(l => l.Split(' ')).Where(p => p[0] == "0")
                .ToDictionary(p => int.Parse(p[1]), p => long.Parse(p[2]));

        public void Dispose()
        {
            // The process is waited for before the folder is deleted, so it no longer holds files
            // there.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class DriverTests
    {
        private static string Value(ParameterContext prm, string id) => prm.Attributes.Single(a => a.ID == id).Value;

        [Fact]
        public void InitReadsTheDrivesValues()
        {
            using (new StandIn("0 16 123456\n0 17 300\n0 18 53\n0 32 9\n"))
            {
                ParameterContext prm = ParameterFileTests.Table();
                prm.Attributes.Single(a => a.ID == "20-0").Value = "7";
                new D5180Driver().Init(prm);
                Assert.Equal("123456", Value(prm, "10-0"));
                Assert.Equal("300", Value(prm, "11-0"));
                // Register 18 holds 53 = 0x35. Its low nibble gives 12-0 = 5, and with Meta
                // "1,4,240", (0x35 & 0xF0) >> 4 gives 12-1 = 3.
                Assert.Equal("5", Value(prm, "12-0"));
                Assert.Equal("3", Value(prm, "12-1"));
                // The test expects 20-0 to keep the 7 set before Init, even though register 32
                // (0x20) holds 9.
                Assert.Equal("7", Value(prm, "20-0"));
            }
        }

        [Fact]
        public void WriteSendsEachRegisterAndSavesToEeprom()
        {
            using (var drive = new StandIn())
            {
                ParameterContext prm = ParameterFileTests.Table();
                var values = new Dictionary<string, string>
                    { { "10-0", "100000" }, { "11-0", "300" }, { "12-0", "5" }, { "12-1", "3" }, { "20-0", "77" }, { "21-0", "88" } };
                foreach (ParameterAttribute a in prm.Attributes)
                {
                    a.Value = values[a.ID];
                }
                // The high packed field comes first, so it starts the register.
                prm.Attributes.Reverse(2, 2);
                new D5180Driver().Write(prm);
                // 0x12 is 3 shifted into the high nibble plus 5, which is 0x35. 21-0, marked
                // SkipWrite, is expected not to reach the EEPROM.
                Assert.Equal(new Dictionary<int, long> { { 0x10, 100000 }, { 0x11, 300 }, { 0x12, 0x35 }, { 0x20, 77 } }, drive.Saved());
            }
        }

        [Fact]
        public void MonitorGraphsResetsAndCloses()
        {
            using (new StandIn(alarm: 4))
            {
                var driver = new D5180Driver();
                driver.BeginGraph();
                // Takes the present positions as offsets, so Graph reports how far each position
                // has moved since then.
                driver.PositionReset();
                PointItem point = driver.Graph(200);
                Assert.Equal(200, point.Time);
                // The test expects the position to have advanced by 1 to 100 counts, with the
                // encoder following the command exactly.
                Assert.InRange(point.CommandPosition, 1, 100);
                Assert.Equal(point.CommandPosition, point.EncoderPosition);

                var val = new ValueReadContext();
                driver.ValueRead(val);
                Assert.Equal(4, val.D5180AlarmBitmap);
                // 4 is the alarm bitmap passed to StandIn, and the test expects AlarmToText to
                // give it as "4".
                Assert.Equal("4", val.AlertMessage);
                Assert.Equal(val.CommandPosition - val.EncoderPosition, val.Diff);
                Assert.Equal(driver.CommandPositionOffset, val.CommandPositionOffset);
                // 'C' clears the alarms, so the next monitor frame reports an empty bitmap.
                driver.Reset();
                driver.ValueRead(val);
                Assert.Equal(0, val.D5180AlarmBitmap);

                driver.EndGraph();
                // Pumps the dispatcher for 500 ms in a nested frame, which the timer's tick ends,
                // before the closed port is used.
                var frame = new DispatcherFrame();
                var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                wait.Tick += (s, e) => { wait.Stop(); frame.Continue = false; };
                wait.Start();
                Dispatcher.PushFrame(frame);
                // With the port closed, a read fails with ComExceptionMsg0 and not with a frame
                // fault.
                Exception closed = Assert.ThrowsAny<Exception>(() => driver.ValueRead(val));
                Assert.Equal(Resources.ComExceptionMsg0, closed.Message);
            }
        }

        [Fact]
        public void FailuresBecomeMessages()
        {
            using (new StandIn())
            {
                var driver = new D5180Driver();
                // Frames for another station get no reply, so the read ends as a frame fault.
                Settings.Default.Address = StandIn.Station + 1;
                Exception silent = Assert.ThrowsAny<Exception>(() => driver.Read(ParameterFileTests.Table()));
                // Formatting with an empty fault word gives the message's fixed text, and the
                // start of the real message is compared against it.
                Assert.StartsWith(string.Format(Resources.ComExceptionMsg1, ""), silent.Message);

                Settings.Default.Address = StandIn.Station;
                driver.BeginGraph();
                // keta 0 sends 'W' 0 0x10 with no value bytes, and the test expects the drive to
                // refuse it with status 1.
                Exception refused = Assert.ThrowsAny<Exception>(() => driver.SendValue(0, 0x10, 1, 0));
                Assert.Contains("status 1", refused.Message);
                driver.EndGraph();

                Settings.Default.Port = "/nonexistent/tty";
                Assert.ThrowsAny<Exception>(() => driver.Read(ParameterFileTests.Table()));
            }
        }

        [Fact]
        public void BadRepliesAreRejected()
        {
            // MakePacket and ChkPacket take the station from Settings, so it is set even though no
            // script runs.
            Settings.Default.Address = StandIn.Station;
            var driver = new D5180Driver();
            byte[] cmd = { (byte)'C' };
            // With station 1 this is {5, 1, 0x43, 0, 0x49}, a status-0 reply to 'C' whose sum is
            // 5+1+0x43+0 = 0x49.
            byte[] good = driver.MakePacket(new byte[] { (byte)'C', 0 });
            driver.ChkPacket(cmd, good);
            // Bumping the length, station, op or sum byte trips that field's own check, because
            // the fields before it stay intact.
            foreach (int i in new[] { 0, 1, 2, 4 })
            {
                byte[] bad = (byte[])good.Clone();
                bad[i]++;
                Assert.StartsWith(string.Format(Resources.ComExceptionMsg1, ""),
                    Assert.ThrowsAny<Exception>(() => driver.ChkPacket(cmd, bad)).Message);
            }
        }
    }
}
