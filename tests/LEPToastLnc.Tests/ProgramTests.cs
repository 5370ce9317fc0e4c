/*
 * Runs the built LEPToastLnc.exe under mono as a child process and checks its exit code and
 * standard output, so each test goes through the stubbed Windows Runtime and ImController. Run
 * sets the package list and feeds scripted toast answers on standard input. Expected texts come
 * from the program's own resource strings, and tests that call Run twice share one HOME, so state
 * written by the first run is seen by the second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using Xunit;

namespace LEPToastLnc.Tests
{
    // Each test runs LEPToastLnc.exe under mono with its own HOME (the registry) and packages.
    public class ProgramTests
    {
        private const string VANTAGE_PFN = "E046963F.LenovoCompanion_k1h2ywk1493x8";
        private const string ENTERPRISE_PFN = "E046963F.LenovoSettingsforEnterprise_k1h2ywk1493x8";
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LEPToastLnc.exe");
        /// <summary>
        /// Loads the resource set from the executable itself; GetString resolves it for the test's
        /// current UI culture.
        /// </summary>
        private static readonly ResourceManager Strings = new ResourceManager("LEPToastLnc.Strings.Resource", Assembly.LoadFrom(Exe));
        /// <summary>
        /// An instance field, so xUnit's new class instance per test gives each test its own HOME,
        /// while runs within one test share it.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "leptoastlnc-" + Guid.NewGuid());

        private (int ExitCode, string Output) Run(string packages, string input, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = _home;
            start.EnvironmentVariables["LEPTOASTLNC_PACKAGES"] = packages;
            using (Process process = Process.Start(start))
            {
                // Reading output starts before input is written, so a child that fills its output
                // pipe cannot stall the write.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing input makes the stub's reader thread get null and stop, so an empty
                // input means no toast answer ever arrives.
                process.StandardInput.Close();
                // After 30 seconds the child is killed and the assertion below fails the test
                // instead of letting it hang.
                bool ended = process.WaitForExit(30000);
                if (!ended)
                {
                    process.Kill();
                }
                Assert.True(ended, "LEPToastLnc did not end");
                return (process.ExitCode, output.Result);
            }
        }

        [Fact]
        public void IsUwpInstalledAnswersByExitCode()
        {
            Assert.Equal(1, Run(VANTAGE_PFN, "", "IS_UWP_INSTALLED").ExitCode);
            Assert.Equal(0, Run("Other.App_1", "", "IS_UWP_INSTALLED").ExitCode);
        }

        [Fact]
        public void NoticeIsQueuedWithTheImController()
        {
            string output = Run(VANTAGE_PFN, "", "IMPORTANT").Output;
            Assert.StartsWith("Result: ", output);
            // The ImController stub writes the queued request's Id, app, component and resources
            // into its response data, so these checks look for them there.
            Assert.Contains("1A1B16B1-39E4-34FE-3756-EBDA00436345", output);
            Assert.Contains(VANTAGE_PFN, output);
            Assert.Contains(Strings.GetString("TOAST_IMPORTANT_NOTICE"), output);

            // Enterprise wins over Vantage; no argument means WIFI_DETECT_OFF.
            output = Run(VANTAGE_PFN + ";" + ENTERPRISE_PFN, "").Output;
            Assert.Contains("1C1D2E2C-8364-DA4E-A4B6-00BDECAD6345", output);
            Assert.Contains(ENTERPRISE_PFN, output);
            Assert.Contains(Strings.GetString("TOAST_WIFI_DETECT_OFF_NOTICE"), output);
        }

        [Fact]
        public void NoticeIsItsOwnToastWhenNoAppIsInstalled()
        {
            // With no package installed, the toast goes out under a fixed app ID with its own
            // launch URI.
            string output = Run("", "activate\n", "NORMAL").Output;
            Assert.StartsWith("Toast LenovoCorporation.LenovoSettings_4642shxvsv8s2!App: <toast duration=\"Long\" launch=\"lenovo-settings:PARAM?section=PowerSection\">", output);
            Assert.Contains("<text id=\"1\">" + Strings.GetString("LE_TITLE") + "</text>", output);
            Assert.Contains("<text id=\"2\">" + Strings.GetString("TOAST_NORMAL_NOTICE") + "</text>", output);
        }

        [Fact]
        public void DockToastButtonHidesLaterDockToasts()
        {
            // The stub passes action=HidePopup as the click's Arguments, as a press of the toast's
            // button would.
            string output = Run("", "activate action=HidePopup\n", "DOCK_USBC").Output;
            Assert.Contains("<text>" + Strings.GetString("DOCK_TITLE_USBC") + "</text>", output);
            Assert.Contains("content=\"" + Strings.GetString("DOCK_BUTTON") + "\" arguments=\"action=HidePopup\"", output);

            // Same HOME as the run above, so the hide choice is remembered and this dock toast
            // prints nothing.
            Assert.Equal("", Run("", "", "DOCK_TBT").Output);
        }

        [Fact]
        public void DockToastClickedOrDismissedStillShowsLaterDockToasts()
        {
            string output = Run(VANTAGE_PFN, "activate\n", "DOCK_USBC").Output;
            Assert.StartsWith("Toast " + VANTAGE_PFN + "!App: ", output);

            output = Run(ENTERPRISE_PFN, "dismiss\n", "DOCK_TBT").Output;
            Assert.StartsWith("Toast " + ENTERPRISE_PFN + "!App: ", output);
            Assert.Contains("<text>" + Strings.GetString("DOCK_TITLE_TBT") + "</text>", output);
        }

        [Fact]
        public void UnknownArgumentEndsAtOnce()
        {
            (int exitCode, string output) = Run(VANTAGE_PFN, "", "SOMETHING");
            Assert.Equal(0, exitCode);
            Assert.Equal("", output);
        }
    }
}
