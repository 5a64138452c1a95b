/*
 * Tests that run the built DeviceCaps.exe under mono and check the single JSON report it prints.
 * Each run gets its own temporary Mono registry store, which holds the install folder and the OS
 * product name. It also gets a shell-script probe that prints the test's "plain" text, or its
 * "raw" text when called with "raw". Run sets this up, starts the process, collects stdout and
 * stderr, deletes the folder and parses the one output line. The facts and theories then check the
 * engine verdict, the legacy reasons, how the CPU family is chosen and the verbose trace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

namespace BrilaLix.DeviceCaps.Tests
{
    /// <summary>
    /// Runs the built DeviceCaps.exe under mono, as it is started, with its own registry store and a
    /// fake probe that prints the test's lines for the plain run and for "raw".
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public class DeviceCapsTests
    {
        private const string ProductName = "Test OS 7";
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "../../../../../src/bin/Debug/net48/DeviceCaps.exe"));

        /// <summary>
        /// Calls are independent: each builds and deletes its own temporary root, so no state
        /// carries between test cases.
        /// </summary>
        private static (JsonElement report, string stdErr) Run(string plain, string raw, string arg = "")
        {
            string root = Directory.CreateTempSubdirectory("devicecaps").FullName;
            string install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            // Mirrors the key and value that RegistryStrings.InstallDir reads, so the exe finds
            // the fake probe in this folder.
            WriteValue(Path.Combine(root, "registry/LocalMachine/software/brilalix"), "InstallDir", install);
            WriteValue(Path.Combine(root, "registry/LocalMachine/software/microsoft/windows nt/currentversion"),
                    "ProductName", ProductName);
            File.WriteAllText(Path.Combine(install, "plain"), plain + "\n");
            File.WriteAllText(Path.Combine(install, "raw"), raw + "\n");
            string probe = Path.Combine(install, "HD-Plus-Tool-Native.exe");
            // The script cats install/ plus its first argument, or "plain" when no argument is
            // given, so a bare call prints the plain text and a "raw" call prints the raw text.
            File.WriteAllText(probe, "#!/bin/sh\ncat '" + install + "/'\"${1:-plain}\"\n");
            // Without execute permission the probe can't be started, and a shebang script also
            // needs read permission.
            File.SetUnixFileMode(probe, UnixFileMode.UserRead | UnixFileMode.UserExecute);

            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arg)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using var proc = Process.Start(start)!;
            // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up
            // and block the child.
            var stdErr = proc.StandardError.ReadToEndAsync();
            string stdOut = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // The folder is deleted before the asserts, so a bad exit code or bad output still
            // leaves no temporary files behind.
            Directory.Delete(root, true);
            Assert.Equal(0, proc.ExitCode);
            // Stdout must hold exactly one non-empty line, which is the JSON report.
            string line = Assert.Single(stdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            // Clone gives an element that doesn't depend on the parsed document after Run returns.
            return (JsonDocument.Parse(line).RootElement.Clone(), stdErr.Result);
        }

        private static void WriteValue(string key, string name, string value)
        {
            Directory.CreateDirectory(key);
            // Each key folder gets a values.xml with a single string value in it.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values>\n<value name=\"" + name + "\" type=\"string\">" + value + "</value>\n</values>\n");
        }

        private static string Field(JsonElement report, string name) => report.GetProperty(name).GetString()!;

        [Fact]
        public void PlusMachineReport()
        {
            var (report, _) = Run("HM: Using VT-x implementation",
                    "CPUM: Host CPU has 8 cores\nCPUM: Matched host CPU Intel Core i7-8700\nCPUM: Done");

            // Both the property names and their order are fixed.
            Assert.Equal(new[] { "is_os64", "processor_family", "hardware_type", "engine_supported",
                    "engine_enabled", "legacy_reason", "os_name", "os_version", "cpu_hvm", "bios_hvm",
                    "num_vcpu" }, report.EnumerateObject().Select(p => p.Name));
            Assert.Equal("plus", Field(report, "engine_supported"));
            Assert.Equal("plus", Field(report, "engine_enabled"));
            Assert.Equal("True", Field(report, "cpu_hvm"));
            Assert.Equal("True", Field(report, "bios_hvm"));
            Assert.Equal("", Field(report, "legacy_reason"));
            // The family is the whole matched line from the raw run, not just the CPU name.
            Assert.Equal("CPUM: Matched host CPU Intel Core i7-8700", Field(report, "processor_family"));
            Assert.Equal("intel", Field(report, "hardware_type"));
            Assert.Equal(ProductName, Field(report, "os_name"));
            // num_vcpu reports the logical processor count of the machine running the test.
            Assert.Equal(Environment.ProcessorCount.ToString(), Field(report, "num_vcpu"));
        }

        /// <summary>
        /// The cases show the expected mapping. "not available" clears both flags, while "disabled
        /// in the BIOS" clears only bios_hvm and drops any trailing text from the reason. A ring-0
        /// failure keeps only its own line, and text that matches nothing falls back to "Vbox
        /// driver not started".
        /// </summary>
        [Theory]
        [InlineData("VT-x is not available", "False", "False", "VT-x is not available")]
        [InlineData("AMD-V is disabled in the BIOS", "True", "False", "AMD-V is disabled in the BIOS")]
        [InlineData("VT-x is disabled in the BIOS for Safer-Mode/Trusted Extensions", "True", "False",
                "VT-x is disabled in the BIOS")]
        [InlineData("HM ring-0 init failed: VERR_X\nHM: next line", "True", "True", "HM ring-0 init failed: VERR_X")]
        [InlineData("AMD-V is not available\nVT-x is being used by another hypervisor", "True", "True",
                "VT-x is being used by another hypervisor")]
        [InlineData("HM: nothing known", "True", "True", "Vbox driver not started")]
        public void LegacyReasons(string plain, string cpuHVM, string biosHVM, string reason)
        {
            var (report, _) = Run(plain, "");

            Assert.Equal("legacy", Field(report, "engine_supported"));
            Assert.Equal("legacy", Field(report, "engine_enabled"));
            Assert.Equal(cpuHVM, Field(report, "cpu_hvm"));
            Assert.Equal(biosHVM, Field(report, "bios_hvm"));
            Assert.Equal(reason, Field(report, "legacy_reason"));
        }

        /// <summary>
        /// The raw run's CPU line wins over the plain one. When the raw run has no CPU line, family
        /// is "" and hardware is "amd", even though the plain text names Intel.
        /// </summary>
        [Theory]
        [InlineData("CPUM: Matched host CPU Intel Plain", "CPUM: Matched host CPU AMD Raw",
                "CPUM: Matched host CPU AMD Raw", "amd")]
        [InlineData("", "CPUM: No matching processor database entry for Intel X\nCPUM: Done",
                "CPUM: No matching processor database entry for Intel X", "intel")]
        [InlineData("CPUM: Matched host CPU Intel Plain", "CPUM: Done", "", "amd")]
        public void CpuFamilyFromRawRun(string plain, string raw, string family, string hardware)
        {
            // The prefix makes every case a legacy run, so only the CPU fields vary.
            var (report, _) = Run("VT-x is not available\n" + plain, raw);

            Assert.Equal(family, Field(report, "processor_family"));
            Assert.Equal(hardware, Field(report, "hardware_type"));
        }

        /// <summary>
        /// "-v" and "/verbose" should put a "Command Runner" trace and "OUT: " echoes of both probe
        /// runs on stderr. "-x" should not.
        /// </summary>
        [Theory]
        [InlineData("-v", true)]
        [InlineData("/verbose", true)]
        [InlineData("-x", false)]
        public void VerboseTrace(string arg, bool traced)
        {
            var (report, stdErr) = Run("HM: Using AMD-V implementation", "CPUM: Matched host CPU AMD Ryzen", arg);

            Assert.Equal("plus", Field(report, "engine_supported"));
            Assert.Equal(traced, stdErr.Contains("Command Runner"));
            Assert.Equal(traced, stdErr.Contains("OUT: HM: Using AMD-V implementation"));
            Assert.Equal(traced, stdErr.Contains("OUT: CPUM: Matched host CPU AMD Ryzen"));
        }
    }
}
