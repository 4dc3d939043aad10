/*
 * Tests Connection against a stub program. The constructor uses native setenv to point TMPDIR at a
 * fresh temporary folder and both program settings at the stub, and Dispose deletes that folder.
 * The tests cover finding program paths from the environment, starting a program and then joining
 * it while it runs, command replies and events, using a closed connection, and how failures map to
 * AutomationError values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;


namespace welveLio.Net.Tests
{
    // One class, so that the tests, which set the environment, run one at a time.
    public class ConnectionTests : IDisposable
    {
        /// <summary>
        /// Five levels up from the test build output is the stubs/app program that both program
        /// settings point at.
        /// </summary>
        static readonly string AppPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/app"));
        /// <summary>
        /// Set as TMPDIR, so the socket files that connections create land here and are removed on
        /// Dispose.
        /// </summary>
        readonly string socketFolder = Directory.CreateTempSubdirectory().FullName;


        // Environment.SetEnvironmentVariable doesn't reach the native getenv on Linux.
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);


        /// <summary>
        /// Used to remove a program setting so that the lookup for it comes back empty.
        /// </summary>
        [DllImport("libc")]
        static extern int unsetenv(string name);


        /// <summary>
        /// xUnit makes a new instance for each test, and overwrite 1 replaces any value an earlier
        /// test changed, so every test starts from these three settings.
        /// </summary>
        public ConnectionTests()
        {
            setenv("TMPDIR", socketFolder, 1);
            setenv("WELVELIO_RECORDER", AppPath, 1);
            setenv("WELVELIO_MOCAPSTUDIO", AppPath, 1);
        }


        public void Dispose()
        {
            Directory.Delete(socketFolder, true);
        }


        [Fact]
        public void FindsBothProgramsFromTheirSettings()
        {
            // A path with a space and a non-ASCII letter is returned exactly as stored.
            setenv("WELVELIO_MOCAPSTUDIO", "/opt/Mocap Stüdio", 1);
            Assert.Equal(AppPath, Connection.FindRecorderProgramPath());
            Assert.Equal("/opt/Mocap Stüdio", Connection.FindMocapStudioProgramPath());

            unsetenv("WELVELIO_RECORDER");
            Assert.Null(Connection.FindRecorderProgramPath());
        }


        [Theory]
        [InlineData("Recorder")]
        [InlineData("MocapStudio")]
        public void StartsTheProgramRunsCommandsAndJoinsItRunning(string program)
        {
            // Both open methods share the (path, join) signature; with true the call joins the
            // program already running instead of starting it.
            Func<string, bool, Connection> open = program == "Recorder" ? Connection.OpenForRecorder : Connection.OpenForMocapStudio;

            using (var started = open(null, false))
            using (var joined = open(null, true))
            {
                // The socket is named after the program and placed in the TMPDIR folder.
                Assert.True(File.Exists(Path.Combine(socketFolder, $"welveLio-{program}.sock")));
                Assert.Equal("{\"success\": true, \"command\": \"start-recording\"}", started.ExecuteCommand("{\n  \"command\": \"start-recording\"\n}"));
                Assert.Equal("{\"success\": false, \"error\": \"invalid command\"}", joined.ExecuteCommand("stop"));
                // A null command throws InvalidParameter, while a malformed string such as "stop"
                // gets an error reply instead.
                Assert.Equal(AutomationError.InvalidParameter, Assert.Throws<AutomationException>(() => joined.ExecuteCommand(null)).Error);
            }
        }


        [Fact]
        public void EventArrivesForACommand()
        {
            var events = new List<string>();

            using (var connection = Connection.OpenForRecorder())
            {
                connection.EventArrived += (sender, e) => events.Add(e.JsonEvent);
                connection.ExecuteCommand("{\"command\": \"start-recording\"}");
            }

            Assert.Equal(new[] { "{\"event\": \"command-executed\", \"command\": \"start-recording\"}" }, events);
        }


        [Fact]
        public void ClosedConnectionRefusesCommands()
        {
            var connection = Connection.OpenForMocapStudio();
            connection.Dispose();

            Assert.Throws<ObjectDisposedException>(() => connection.ExecuteCommand("{\"command\": \"start-recording\"}"));
        }


        [Fact]
        public void ReportsFailuresAsAutomationErrors()
        {
            // Joining when nothing is running gives CannotConnect; a program path that doesn't
            // exist gives CannotStartApp.
            Assert.Equal(AutomationError.CannotConnect, Assert.Throws<AutomationException>(() => Connection.OpenForRecorder(null, true)).Error);
            Assert.Equal(AutomationError.CannotStartApp, Assert.Throws<AutomationException>(() => Connection.OpenForMocapStudio("/no/such/program")).Error);
        }
    }
}
