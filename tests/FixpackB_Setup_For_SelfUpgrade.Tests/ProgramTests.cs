/*
 * Runs the built setup program as a child process, with the stubs folder first on PATH and used as
 * PSModulePath, and checks what it prints. The tests expect app registration before provisioning
 * before the installer, only the installer with -win32, and a missing dependency printed while the
 * installer still runs. They expect -ns to send "LaunchUI" over the "ACCPipe" named pipe only when
 * neither -s is given nor the installer fails. Tests that listen on that pipe must create the
 * server before calling Run, because the client waits only a few seconds to connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Alririo.CareCenter.ACCUtilities;
using Xunit;

namespace FixpackB_Setup_For_SelfUpgrade.Tests
{
    /// <summary>
    /// Starts the built program from this test's own output folder, which the build fills with it
    /// and its settings, laid out as a setup package: the store-app files in Appx, the desktop
    /// installer's stand-in as "&lt;folder&gt;\Setup_msi.exe", the other stand-ins on PATH and
    /// PSModulePath.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Trimming a trailing '/' keeps Folder + @"\Setup_msi.exe" from having a slash just before
        /// the backslash.
        /// </summary>
        private static readonly string Folder = AppContext.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// The stubs folder is expected five levels above the test output folder.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(Folder, "../../../../../stubs"));
        /// <summary>
        /// The registration line must show these names with ", " between them, and the provisioning
        /// line must show them separated by spaces only.
        /// </summary>
        private static readonly string Dependencies = "Microsoft.VCLibs.x64.14.00.appx, Microsoft.NET.Native.Framework.x64.2.2.appx, Microsoft.NET.Native.Runtime.x64.2.2.appx, Microsoft.VCLibs.x86.14.00.appx, Microsoft.NET.Native.Framework.x86.2.2.appx, Microsoft.NET.Native.Runtime.x86.2.2.appx";

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and
        /// restores any package a previous test deleted.
        /// </summary>
        public ProgramTests()
        {
            File.Copy(Path.Combine(Stubs, "Setup_msi.exe"), Folder + @"\Setup_msi.exe", true);
            string appx = Path.Combine(Folder, "Appx");
            if (Directory.Exists(appx))
            {
                Directory.Delete(appx, true);
            }
            // Appx files are copied without overwrite, so the folder is deleted and recreated
            // first, which avoids "file exists" failures on a second run.
            Directory.CreateDirectory(appx);
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "packages")))
            {
                File.Copy(file, Path.Combine(appx, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// Returns all standard output. The process must exit with code 0 even when the installer
        /// is told to exit with 1. An empty workingDirectory means the test process's own current
        /// folder.
        /// </summary>
        private static string Run(string arguments, string installerExitCode = "0", string workingDirectory = "")
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Folder, "FixpackB_Setup_For_SelfUpgrade"), arguments);
            start.WorkingDirectory = workingDirectory;
            start.RedirectStandardOutput = true;
            // The ':' separator assumes a Unix PATH.
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["PSModulePath"] = Stubs;
            start.Environment["SETUP_MSI_EXIT"] = installerExitCode;
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full output buffer cannot block
                // the child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// "/proc" is on another file system, which the cmd stand-in takes as another drive.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/proc")]
        public void RegistersProvisionsThenRunsTheInstaller(string workingDirectory)
        {
            string output = Run("", "0", workingDirectory);
            int registered = output.IndexOf("Registered StoreApp.msixbundle with dependencies " + Dependencies + "\n");
            int provisioned = output.IndexOf("Provisioned StoreApp.msixbundle with dependencies " + Dependencies.Replace(",", "") + " and licence StoreApp_License.xml\n");
            int installer = output.IndexOf("Setup_msi.exe -s -win32\n");
            // IndexOf gives -1 for a missing line, so this single check requires all three lines
            // and their order. For example, provisioned = -1 fails registered < provisioned.
            Assert.True(registered >= 0 && registered < provisioned && provisioned < installer, output);
        }

        [Fact]
        public void Win32OnlyRunsTheInstaller()
        {
            string output = Run("-win32");
            Assert.DoesNotContain("Registered", output);
            Assert.DoesNotContain("Provisioned", output);
            Assert.Contains("Setup_msi.exe -s -win32", output);
        }

        [Fact]
        public void MissingDependencyIsPrintedAndTheInstallerStillRuns()
        {
            File.Delete(Path.Combine(Folder, "Appx", "Microsoft.NET.Native.Runtime.x86.2.2.appx"));
            string output = Run("");
            Assert.Contains("error: Add-AppxPackage: package not found: Microsoft.NET.Native.Runtime.x86.2.2.appx\n", output);
            Assert.Contains("Dism: package or licence not found: 'Microsoft.NET.Native.Runtime.x86.2.2.appx'", output);
            Assert.DoesNotContain("Registered", output);
            // EndsWith requires the installer line to be the last output.
            Assert.EndsWith("Setup_msi.exe -s -win32\n", output);
        }

        [Fact]
        public async Task NsAsksTheServiceToOpenTheApp()
        {
            using (NamedPipeServerStream service = new NamedPipeServerStream("ACCPipe", PipeDirection.In))
            {
                Task connection = service.WaitForConnectionAsync();
                Run("-ns");
                // WaitAsync throws TimeoutException if no client connects within 5 seconds.
                await connection.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal("LaunchUI", new StreamReader(service).ReadLine());
            }
        }

        [Theory]
        [InlineData("-ns -s", "0")]
        [InlineData("-ns", "1")]
        public void NothingReachesTheServiceWithoutNsAndSuccess(string arguments, string installerExitCode)
        {
            using (NamedPipeServerStream service = new NamedPipeServerStream("ACCPipe", PipeDirection.In))
            {
                Task connection = service.WaitForConnectionAsync();
                Assert.DoesNotContain("error: ", Run(arguments, installerExitCode));
                // The server is still waiting, so the program never connected.
                Assert.False(connection.IsCompleted);
            }
        }

        [Fact]
        public void NsWithNoServicePrintsAnError()
        {
            // No server listens on ACCPipe here, so the connection attempt fails and an error line
            // is expected.
            Assert.Contains("error: ", Run("-ns -win32"));
        }

        [Fact]
        public void ModelTypeFollowsTheProductFamily()
        {
            string family = "/sys/class/dmi/id/product_family";
            // This mirrors the non-Windows path of CheckModelType: Unknown when the file is
            // absent, otherwise a case-insensitive "gaming" match.
            ModelType expected = !File.Exists(family) ? ModelType.Unknown : File.ReadAllText(family).Contains("gaming", StringComparison.OrdinalIgnoreCase) ? ModelType.Gaming : ModelType.Consumer;
            Assert.Equal(expected, CheckEnvironment.Instance.CheckModelType());
        }
    }
}
