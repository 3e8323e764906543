/*
 * Installs an app package with its dependencies and then runs a bundled MSI setup program. Main
 * reads its flags and, unless -win32 is given, picks a 64-bit or x86 set of package paths from the
 * app config. It installs the package for the current user through PowerShell Add-AppxPackage,
 * then provisions it with DISM through CommandOutput, which pipes commands into a hidden cmd.exe.
 * Setup_msi.exe then runs with its exit code gating an optional UI launch through
 * NamePipeManagement. GetUWPVersion looks up an installed package version, choosing the package
 * name by the machine's model type.
 */
using System;
using System.Management.Automation.Runspaces;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Management.Automation;
using Alririo.CareCenter.ACCUtilities;
using Alririo.CareCenter.Plugin.ACCPlugin;
using System.Configuration;


namespace FixpackB_Setup_For_SelfUpgrade
{
    class Program
    {
        /// <summary>
        /// Full path of the running executable's main module, read once when the class is
        /// initialized.
        /// </summary>
        private static string path = Process.GetCurrentProcess().MainModule.FileName;
        /// <summary>
        /// Folder holding the running executable; every package path and Setup_msi.exe is resolved
        /// relative to it.
        /// </summary>
        private static string gAppxFolderPath = new FileInfo(path).Directory.ToString();
        static void Main(string[] args)
        {
            // Both flags default to false, so with no arguments the package install runs and no UI
            // is launched.
            bool bWin32 = false;
            bool b_launchApp = false;
            // 根據要 AME Setup.exe 參數修改 s/ns

            foreach (string argument in args)
            {
                // Matches are exact and case-sensitive, and unknown arguments are ignored. When
                // both -s and -ns are given, the later one wins, so "-ns -s" leaves b_launchApp
                // false.
                if (argument.Equals("-s"))
                {
                    b_launchApp = false;
                }
                else if (argument.Equals("-ns"))
                {
                    b_launchApp = true;
                }
                else if (argument.Equals("-win32"))
                {
                    bWin32 = true;
                }
            }
            // With -win32 the whole package install is skipped and control goes straight to the
            // MSI step.
            if (!bWin32)
            {
                string uwp_version = string.Empty;
                // If the model type is neither Gaming nor Consumer, uwp_version stays empty.
                if (CheckEnvironment.Instance.CheckModelType() == ModelType.Gaming)
                {
                    uwp_version = ConfigurationManager.AppSettings["actc_version"];
                }
                else if (CheckEnvironment.Instance.CheckModelType() == ModelType.Consumer)
                {
                    uwp_version = ConfigurationManager.AppSettings["acc_version"];
                }
                
                // Any exception thrown during the install is caught and discarded, so the MSI step
                // below still runs.
                try
                {
                    if (Directory.Exists(gAppxFolderPath))
                    {
                        
                        // A 64-bit OS reads the unsuffixed config keys with six dependency
                        // packages; otherwise the _x86 keys with three are used.
                        if (Environment.Is64BitOperatingSystem)
                        {
                            string packageName, packageDir, packagePath, packagePath1, packagePath2, packagePath3, packagePath4, packagePath5, packagePath6, licensePath;
                            packageName = System.Configuration.ConfigurationManager.AppSettings["packageName"];
                            packageDir = System.Configuration.ConfigurationManager.AppSettings["packagedirectory"];
                            packagePath = System.Configuration.ConfigurationManager.AppSettings["packagepath"];
                            packagePath1 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath"];
                            packagePath2 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath2"];
                            packagePath3 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath3"];
                            packagePath4 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath4"];
                            packagePath5 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath5"];
                            packagePath6 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath6"];
                            licensePath = System.Configuration.ConfigurationManager.AppSettings["licensepath"];
                            // The cd, location echo and install scripts are added to one
                            // PowerShell instance and run by a single Invoke. The cd makes the
                            // relative package paths from config resolve under packageDir.
                            using (PowerShell PowerShellInstance = PowerShell.Create())
                            {
                                PowerShellInstance.AddScript("cd  \"" + gAppxFolderPath + @"\" + packageDir + "\"");
                                PowerShellInstance.AddScript(@"(Get-Item -Path "".\"" -Verbose).FullName");
                                // Dependency paths are joined into a comma-separated list for
                                // -DependencyPath, inserted without quoting.
                                PowerShellInstance.AddScript(@"Add-AppxPackage -Path " + packagePath + " -DependencyPath " + packagePath1 + ", " + packagePath2 + ", " + packagePath3 + ", " + packagePath4 + ", " + packagePath5 + ", " + packagePath6);
                                // Each output object is printed through its BaseObject, for
                                // example the folder string produced by the Get-Item line.
                                foreach (var item in PowerShellInstance.Invoke())
                                {
                                    Console.WriteLine(item.BaseObject.ToString() + "\n");
                                }
                                // Non-terminating cmdlet errors do not throw; they collect in the
                                // Error stream and are printed here after Invoke returns.
                                var error = PowerShellInstance.Streams.Error;
                                if (error != null && error.Count > 0)
                                {
                                    foreach (var item in error)
                                    {
                                        Console.WriteLine("error: {0}", item.ToString());
                                    }
                                }
                            }
                            // cd /d also switches drive, so the relative paths work even when the
                            // folder is on another drive. DISM then provisions the same package
                            // for the online image, with one /dependencypackagepath switch per
                            // dependency and a license file.
                            CommandOutput("cd /d \"" + gAppxFolderPath + @"\" + packageDir + "\"", "Dism /Online /Add-Provisionedappxpackage /packagepath:" + packagePath + " /dependencypackagepath:" + packagePath1 + " /dependencypackagepath:" + packagePath2 + " /dependencypackagepath:" + packagePath3 + " /dependencypackagepath:" + packagePath4 + " /dependencypackagepath:" + packagePath5 + " /dependencypackagepath:" + packagePath6 + " /licensepath:" + licensePath);
                        }
                        else
                        {
                            string packageName, packageDir, packagePath, packagePath1, packagePath2, packagePath3, licensePath;
                            packageName = System.Configuration.ConfigurationManager.AppSettings["packageName"];
                            packageDir = System.Configuration.ConfigurationManager.AppSettings["packagedirectory_x86"];
                            packagePath = System.Configuration.ConfigurationManager.AppSettings["packagepath_x86"];
                            packagePath1 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath_x86"];
                            packagePath2 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath2_x86"];
                            packagePath3 = System.Configuration.ConfigurationManager.AppSettings["dependencypackagepath3_x86"];
                            licensePath = System.Configuration.ConfigurationManager.AppSettings["licensepath_x86"];
                            using (PowerShell PowerShellInstance = PowerShell.Create())
                            {
                                PowerShellInstance.AddScript("cd  \"" + gAppxFolderPath + @"\" + packageDir + "\"");
                                PowerShellInstance.AddScript(@"(Get-Item -Path "".\"" -Verbose).FullName");
                                // Same install as the 64-bit branch, with only three dependency
                                // packages.
                                PowerShellInstance.AddScript(@"Add-AppxPackage -Path " + packagePath + " -DependencyPath " + packagePath1 + ", " + packagePath2 + ", " + packagePath3);
                                foreach (var item in PowerShellInstance.Invoke())
                                {
                                    Console.WriteLine(item.BaseObject.ToString() + "\n");
                                }
                                var error = PowerShellInstance.Streams.Error;
                                if (error != null && error.Count > 0)
                                {
                                    foreach (var item in error)
                                    {
                                        Console.WriteLine("error: {0}", item.ToString());
                                    }
                                }
                            }
                            // The x86 provisioning passes /SkipLicense instead of a /licensepath
                            // switch.
                            CommandOutput("cd /d \"" + gAppxFolderPath + @"\" + packageDir + "\"", "Dism /Online /Add-Provisionedappxpackage /packagepath:" + packagePath + " /dependencypackagepath:" + packagePath1 + " /dependencypackagepath:" + packagePath2 + " /dependencypackagepath:" + packagePath3 + " /SkipLicense");
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // This step runs whether the package install was skipped, succeeded or threw.
            Process process = new Process();
            process.StartInfo.FileName = gAppxFolderPath + @"\Setup_msi.exe";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The child installer is always run silently in its -win32 mode.
            process.StartInfo.Arguments = "-s -win32";
            process.Start();
            // Blocks until the installer finishes so its exit code can be read.
            process.WaitForExit();

            // 0 is success and 3010 is the Windows Installer code for success with a reboot
            // required; any other code skips the UI launch.
            if (process.ExitCode == 0 || process.ExitCode == 3010)
            {
                if (b_launchApp)
                {
                    // Only reached when -ns was given.
                    NamePipeManagement.Instance.LaunchUI();
                }
            }
        }



        /// <summary>
        /// Starts cmd.exe with redirected streams, writes each string as one input line, then reads
        /// all standard output, echoes it to the console and returns it. Standard error is
        /// redirected but never read.
        /// </summary>
        private static string CommandOutput(params string[] list)
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            string output = null;
            try
            {
                p.Start();
                for (int i = 0; i < list.Length; i++)
                {
                    p.StandardInput.WriteLine(list[i]);
                }
                // Without this exit, cmd would keep waiting for input and ReadToEnd would never
                // return.
                p.StandardInput.WriteLine("exit");
                // Output is drained before WaitForExit, so the wait happens only after cmd has
                // closed its output.
                output = p.StandardOutput.ReadToEnd();
                System.Console.WriteLine(output);
                p.WaitForExit();
                p.Close();
            }
            catch (Exception exp)
            {
                // On any exception the caller gets the exception message in place of command
                // output.
                output = exp.Message;
            }
            return output;
        }


        /// <summary>
        /// Returns the version of the first main package of the current user whose full name equals
        /// the expected name for the model type, or an empty string when none matches.
        /// </summary>
        private static string GetUWPVersion()
        {
            string UWP_ACC_070_PackageName = "Alririo Care Center S";
            string UWP_ACTC_070_PackageName = "Alririo Control Center S";
            var packageManager = new PackageManager();
            // The current user's SID scopes the package query to packages installed for that user.
            string currentUserSID = WindowsIdentity.GetCurrent().User.Value;
            foreach (Package package in packageManager.FindPackagesForUserWithPackageTypes(currentUserSID, PackageTypes.Main))
            {
                // Frameworks and resource packages are skipped.
                if (package.IsFramework || package.IsResourcePackage)
                {
                    continue;
                }
                string packageName = package.Id.FullName;
                if (packageName != null)
                {
                    // Gaming machines compare against the Control Center name and Consumer
                    // machines against the Care Center name. Any other model type matches nothing,
                    // so the loop runs to the end.
                    if (CheckEnvironment.Instance.CheckModelType() == ModelType.Gaming)
                    {
                        if (!packageName.Equals(UWP_ACTC_070_PackageName))
                        {
                            continue;
                        }
                        return package.Id.Version.ToString();
                    }
                    else if (CheckEnvironment.Instance.CheckModelType() == ModelType.Consumer)
                    {
                        if (packageName.Equals(UWP_ACC_070_PackageName))
                        {
                            return package.Id.Version.ToString();
                        }
                    }

                }
            }
            // Reached when no package matched, including on model types other than Gaming and
            // Consumer.
            return String.Empty;
        }
    }
}
