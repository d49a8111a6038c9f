/*
 * Starts the built mirrasql.dll through the dotnet host as a separate process, with HOME and the
 * working directory set to a new folder. Each test calls Mirrasql with command-line arguments and
 * checks the exit code, standard output and standard error that come back. The connection test
 * depends on state kept between processes: files that one call writes under HOME are read back by
 * the calls after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MirraSql.Tests
{
    /// <summary>
    /// The built program, started as a user would, with HOME in a fresh folder.
    /// </summary>
    public class CliTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own empty
        /// HOME folder.
        /// </summary>
        private readonly string _home = TestSupport.NewFolder();

        private (int ExitCode, string Output, string Error) Mirrasql(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _home };
            // The first argument is the program dll beside the test assembly; the test's own
            // arguments follow it unchanged.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mirrasql.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = _home;

            using var process = Process.Start(start);
            // Standard error is drained asynchronously while standard output is read to its end,
            // so the child cannot block writing to one pipe while the test waits on the other.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        [Fact]
        public void HelpIsHeadedByTheBanner()
        {
            var (code, output, _) = Mirrasql("--help");

            Assert.Equal(0, code);
            // The banner must come before the usage text in the help output.
            Assert.True(output.IndexOf("Sql Sync Commandline!") < output.IndexOf("Usage:"));
            Assert.Contains("run <tables>", output);
            // The help text must list each of these three option names exactly as given.
            Assert.Contains("-557729764", output);
            Assert.Contains("-557729620", output);
            Assert.Contains("-557729020", output);
        }

        [Fact]
        public void SetSavesConnectionsThatVerifyAndListRead()
        {
            Assert.Equal(0, Mirrasql("-557729764", "set", "-n", "demo", "-s", "Url=/some/org.json", "-d", "Data Source=/some/dest.db").ExitCode);
            // A second set with the same name and only -d replaces the destination, and the source
            // saved by the first call is kept, as the file checks below show.
            Assert.Equal(0, Mirrasql("-557729764", "set", "-n", "demo", "-d", "Data Source=/other.db").ExitCode);

            // Connections are saved as JSON at HOME/.MirraSql/dataconnections/<name>.json.
            var saved = File.ReadAllText(Path.Combine(_home, ".MirraSql", "dataconnections", "demo.json"));
            Assert.Contains("\"source\": \"Url=/some/org.json\"", saved);
            Assert.Contains("\"dest\": \"Data Source=/other.db\"", saved);

            var (code, output, _) = Mirrasql("-557729764", "verify", "-n", "demo");
            Assert.Equal(0, code);
            Assert.Contains("Source Connection: Url=/some/org.json" + Environment.NewLine + "Destination Connection: Data Source=/other.db", output);

            (code, output, _) = Mirrasql("-557729764", "verify", "-n", "never-saved");
            Assert.Equal(0, code);
            Assert.Contains("Source Connection: " + Environment.NewLine + "Destination Connection: " + Environment.NewLine, output);

            Assert.Equal(0, Mirrasql("-557729764", "list").ExitCode);
        }

        [Fact]
        public void RunAndPreviewStopAtTheExpiryCheck()
        {
            Mirrasql("-557729764", "set", "-n", "demo", "-s", "Url=/some/org.json", "-d", "Data Source=/some/dest.db");

            // Both argument sets must stop at the expiry check with exit code 255 and the expiry
            // error text.
            foreach (var args in new[] { new[] { "run", "-n", "demo", "account", "contact" }, new[] { "-557729620", "-557729662" } })
            {
                var (code, output, _) = Mirrasql(args);
                Assert.Equal(255, code);
                Assert.Contains("MirraSql Expiration: ", output);
                Assert.Contains("Error: This release of MirraSql requires a more recent version of MirraSql.", output);
            }

            // Because the run stops at the expiry check, no mirrasql.log is written to HOME.
            Assert.False(File.Exists(Path.Combine(_home, "mirrasql.log")));
        }

        [Fact]
        public void StatusDetailPrintsTheVersion()
        {
            var (code, output, _) = Mirrasql("-557729020", "-557728780");

            Assert.Equal(0, code);
            Assert.Contains("Version: ", output);
            Assert.Contains("Copyright (c) ", output);
            Assert.Contains("End of preview ", output);
        }

        [Fact]
        public void AnUnknownOptionIsAnErrorWithoutTheBanner()
        {
            // The unknown option makes the exit code non-zero and is named on standard error, and
            // the banner is not printed.
            var (code, output, error) = Mirrasql("-557729764", "verify", "--bogus");

            Assert.NotEqual(0, code);
            Assert.Contains("--bogus", error);
            Assert.DoesNotContain("Sql Sync Commandline!", output);
        }
    }
}
