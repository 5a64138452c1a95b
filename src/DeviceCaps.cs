/*
 * Probes the host's hardware virtualization support and prints a one-line JSON summary to standard
 * output. Main restarts a driver service and runs a native console tool from the install
 * directory. If the tool's output names a VT-x or AMD-V implementation, the engine is "plus";
 * otherwise the first known error text it contains sets "legacy", the CPU/BIOS flags and a reason.
 * Unless the first run exits with -225, the tool runs again with "raw", and the processor family
 * is read from that output. The driver is then stopped before OS details are gathered.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using BrilaLix.Common;
using Microsoft.Win32;

namespace BrilaLix.DeviceCaps
{
    public class DeviceCaps
    {
        /// <summary>
        /// Set only by a -v or -verbose argument; when true, RunCmd and Main echo commands, output
        /// lines, exit codes and the final tool output to standard error.
        /// </summary>
        private static bool debug = false;
        /// <summary>
        /// Compared with the first run's exit code in Main; on a match the "raw" second run is
        /// skipped and the processor family is parsed from the first output.
        /// </summary>
        private const int VMX_INTERNAL_ERROR = -225;
        /// <summary>
        /// Order matters: Main scans these in order and stops at the first one contained in the
        /// output, so earlier entries win and the generic prefix, placed last, is used only when no
        /// specific message is found.
        /// </summary>
        private static string[] VMX_ERRORS = {
            "Unknown CPU, VT-x or AMD-v features cannot be ascertained",
            "VT-x is being used by another hypervisor",
            "VT-x is not available",
            "VT-x is disabled in the BIOS",
            "VT-x is disabled in the BIOS for Safer-Mode/Trusted Extensions",
            "Failed to enable and lock VT-x features",
            "AMD-V is being used by another hypervisor",
            "AMD-V is not available",
            "AMD-V is disabled in the BIOS",
            VMX_DEFAULT_ERROR
        };
        /// <summary>
        /// Main compares matched entries against these with Equals, so the texts must stay
        /// identical to entries in VMX_ERRORS or the flags are never cleared.
        /// </summary>
        private static string[] VMX_UNAVAILABLE = {
            "VT-x is not available",
            "AMD-V is not available"
        };
        private static string[] VMX_DISABLED = {
            "VT-x is disabled in the BIOS",
            "VT-x is disabled in the BIOS for Safer-Mode/Trusted Extensions",
            "AMD-V is disabled in the BIOS"
        };

        /// <summary>
        /// When matched, the reason is the whole output line from this prefix to its newline, e.g.
        /// "HM ring-0 init failed: X\n" gives "HM ring-0 init failed: X".
        /// </summary>
        private const string VMX_DEFAULT_ERROR = "HM ring-0 init failed: ";
        [DllImport("kernel32.dll", EntryPoint = "IsWow64Process", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr proc, ref bool isWow);
        /// <summary>
        /// StdOut holds only trimmed, non-empty lines, each ending in "\n"; StdErr holds every
        /// error line, the stream's final null included.
        /// </summary>
        private class CmdRes
        {
            public string StdOut = "";
            public string StdErr = "";
            public int ExitCode;
        }
        /// <summary>
        /// Filled field by field in Main, then printed by ToJSON.
        /// </summary>
        public class SystemStats
        {
            public bool isOS64Bit;
            public bool cpuHVM;
            public bool biosHVM;
            public int numVCPU;
            public string processorFamily;
            public string hardwareType;
            public string engineSupported;
            public string engineEnabled;
            public string legacyReason;
            public string osName;
            public string osVersion;
            /// <summary>
            /// Writes to standard output rather than returning a string; every value, booleans and
            /// the count included, is quoted, so booleans appear as "True" or "False", and null
            /// strings appear as empty text.
            /// </summary>
            public void ToJSON()
            {
                var output = "{ \"is_os64\": \"" + isOS64Bit.ToString() + "\"" +
                        ", \"processor_family\": \"" + processorFamily + "\"" +
                        ", \"hardware_type\": \"" + hardwareType + "\"" +
                        ", \"engine_supported\": \"" + engineSupported + "\"" +
                        ", \"engine_enabled\": \"" + engineEnabled + "\"" +
                        ", \"legacy_reason\": \"" + legacyReason + "\"" +
                        ", \"os_name\": \"" + osName + "\"" +
                        ", \"os_version\": \"" + osVersion + "\"" +
                        ", \"cpu_hvm\": \"" + cpuHVM.ToString() + "\"" +
                        ", \"bios_hvm\": \"" + biosHVM.ToString() + "\"" +
                        ", \"num_vcpu\": \"" + numVCPU.ToString() + "\"" +
                        "} ";
                Console.Out.WriteLine(output);
            }
        }
        /// <summary>
        /// Starts the program without a shell and with redirected streams, collects both outputs
        /// through event handlers, and blocks until the process exits.
        /// </summary>
        private static CmdRes RunCmd(string cmd, string args)
        {
            if (debug)
            {
                Console.Error.WriteLine("Command Runner");
                Console.Error.WriteLine("  cmd:  " + cmd);
                Console.Error.WriteLine("  args: " + args);
            }
            CmdRes res = new CmdRes();
            using(Process proc = new Process())
            {
                proc.StartInfo.FileName = cmd;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;

                proc.OutputDataReceived += (sender, line) =>
                {
                    var data = line.Data;
                    // Trimming and dropping blank lines means each "\n" in StdOut ends a real
                    // line, which GetSubString relies on when cutting a line out.
                    if (data != null && (data = data.Trim()) != string.Empty)
                    {
                        if (debug)
                            Console.Error.WriteLine(proc.Id.ToString() + " OUT: " + data);
                        res.StdOut += data + "\n";
                    }
                };
                proc.ErrorDataReceived += (sender, line) =>
                {
                    if (debug)
                        Console.Error.WriteLine(proc.Id.ToString() + " ERR: " + line.Data);
                    res.StdErr += line.Data + "\n";
                };
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so StdOut is complete when the result is returned.
                proc.WaitForExit();
                if (debug)
                    Console.Error.WriteLine(proc.Id.ToString() + " EXIT: " + proc.ExitCode.ToString());
                res.ExitCode = proc.ExitCode;
            }
            return res;
        }
        private static bool IsOSWin10()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            string productName = (string)key.GetValue("ProductName");
            return productName.Contains("Windows 10");
        }

        /// <summary>
        /// True when the tool reports which hardware virtualization implementation it is using.
        /// </summary>
        private static bool IsUsingVirtualization(string machine)
        {
            return (machine.Contains("HM: Using VT-x implementation") ||
                    machine.Contains("HM: Using AMD-V implementation"));
        }
        /// <summary>
        /// A 64-bit process, or a 32-bit process running under WOW64, means the OS is 64-bit; a
        /// 32-bit process on a 32-bit OS gives false.
        /// </summary>
        private static bool IsOS64Bit()
        {
            if (IntPtr.Size == 8 || IsWowProcess())
                return true;
            return false;
        }

        private static bool IsWowProcess()
        {
            bool iswow = false;
            // A failed call is treated as "not WOW64".
            if(!IsWow64Process(Process.GetCurrentProcess().Handle, ref iswow))
                return false;
            return iswow;
        }
        private static bool IsPlusMachine(string machine)
        {
            return IsUsingVirtualization(machine);
        }

        /// <summary>
        /// Returns text from the start of startMatch, inclusive, up to the next endMatch,
        /// exclusive; e.g. "a\nCPUM: X\n" with "CPUM:" and "\n" gives start 2 and "CPUM: X".
        /// Returns "" when startMatch is absent.
        /// </summary>
        private static string GetSubString(string machine, string startMatch, string endMatch)
        {
            int start = machine.IndexOf(startMatch);
            if (start == -1)
                return "";
            int end = machine.IndexOf(endMatch, start + startMatch.Length);
            return machine.Substring(start, end - start);
        }

        /// <summary>
        /// Restarts the service: stops it if running, waits for Stopped, starts it, and waits up to
        /// five seconds for Running. Any exception, such as a missing service or denied access,
        /// gives false, as does any state other than Running at the end.
        /// </summary>
        private static bool StartVboxDriver()
        {
            try
            {
                using (var svcCtl = new ServiceController(Strings.BrilaLixDriverName))
                {
                    if (svcCtl.Status == ServiceControllerStatus.Running)
                    {
                        svcCtl.Stop();
                        // Status is cached by ServiceController and has to be refreshed after Stop.
                        svcCtl.Refresh();
                    }
                    if (svcCtl.Status == ServiceControllerStatus.StopPending)
                    {
                        // This wait has no timeout.
                        svcCtl.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    svcCtl.Start();
                    svcCtl.Refresh();
                    if (svcCtl.Status == ServiceControllerStatus.StartPending)
                    {
                        svcCtl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                    }
                    if(svcCtl.Status != ServiceControllerStatus.Running)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Best effort: errors are swallowed and the stop is not waited on.
        /// </summary>
        private static void StopVboxDriver()
        {
            try
            {
                using (var svcCtl = new ServiceController(Strings.BrilaLixDriverName))
                {
                    if (svcCtl.Status == ServiceControllerStatus.Running)
                    {
                        svcCtl.Stop();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length != 0)
            {
                foreach (string arg in args)
                {
                    // One leading character is dropped, so "-v", "/v" and "-verbose" all enable
                    // verbose output. Other arguments, an empty one included, are ignored.
                    string opt = arg.Length > 0 ? arg.Substring(1, arg.Length - 1) : arg;
                    if (opt.Equals("v") || opt.Equals("verbose"))
                    {
                        debug = true;
                    }
                }
            }

            SystemStats stats = new SystemStats();
            // Probing continues after a failure; this reason is replaced by "" on the plus path or
            // by a matched error text on the legacy path.
            if(!StartVboxDriver())
                stats.legacyReason = "Vbox driver not started";

            var nativeConsoleApp = RegistryStrings.InstallDir + "\\HD-Plus-Tool-Native.exe";
            // A null argument string starts the tool with no arguments.
            CmdRes res = RunCmd(nativeConsoleApp, null);

            if(IsPlusMachine(res.StdOut))
            {
                stats.engineSupported = "plus";
                stats.biosHVM = true;
                stats.cpuHVM = true;
                stats.legacyReason = "";
            }
            else
            {
                stats.engineSupported = "legacy";
                // Both flags start true and are cleared only by a matching error. If nothing
                // matches, they stay true and the reason keeps the driver message or stays null.
                stats.cpuHVM = true;
                stats.biosHVM = true;
                foreach (string err in VMX_ERRORS)
                {
                    if (res.StdOut.Contains(err))
                    {
                        // "Not available" clears both flags, while "disabled in the BIOS" clears
                        // only the BIOS flag.
                        if (err.Equals(VMX_UNAVAILABLE[0]) || err.Equals(VMX_UNAVAILABLE[1]))
                        {
                            stats.cpuHVM = false;
                            stats.biosHVM = false;
                        }
                        if (err.Equals(VMX_DISABLED[0]) ||
                            err.Equals(VMX_DISABLED[1]) ||
                            err.Equals(VMX_DISABLED[2]))
                        {
                            stats.biosHVM = false;
                        }
                        // Reachable only when no earlier entry was found, because every match
                        // breaks out of the loop.
                        if (err.Equals(VMX_DEFAULT_ERROR))
                        {
                            stats.legacyReason = GetSubString(res.StdOut, VMX_DEFAULT_ERROR ,"\n");
                            break;
                        }
                        else
                        {
                            stats.legacyReason = err;
                            break;
                        }
                    }
                }
            }

            // The exit code checked here is from the first run; after the rerun, res holds the raw
            // output used for parsing below.
            if (res.ExitCode != VMX_INTERNAL_ERROR)
            {
                res = RunCmd(nativeConsoleApp, "raw");
            }

            // Stopped after both tool runs, so the driver is not needed for the OS queries that
            // follow.
            StopVboxDriver();
            stats.isOS64Bit = IsOS64Bit();

            // Prefers the matched-CPU line and falls back to the unmatched-database line; the
            // result is empty when neither appears.
            if ((stats.processorFamily = GetSubString(res.StdOut, "CPUM: Matched host CPU", "\n")) == "")
                stats.processorFamily = GetSubString(res.StdOut, "CPUM: No matching processor database entry", "\n");
            // Anything not containing "Intel", an empty family included, is reported as "amd".
            if (stats.processorFamily.Contains("Intel"))
            {
                stats.hardwareType = "intel";
            }
            else
            {
                stats.hardwareType = "amd";
            }
            // The enabled engine always mirrors the supported one here.
            stats.engineEnabled = stats.engineSupported;
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            stats.osName = (string)key.GetValue("ProductName");
            stats.osVersion = Environment.OSVersion.ToString();
            stats.numVCPU = Environment.ProcessorCount;
            // The JSON is printed before the debug dump, and that dump goes to standard error, so
            // standard output carries only the JSON line.
            stats.ToJSON();
            if (debug)
                Console.Error.WriteLine(res.StdOut);
        }
    }
}
