/*
 * Runs the MeioFioDNIT subassembly end to end: Civil3D.exe, the proxy template and the subassembly
 * DLL are copied into temporary folders, then Civil3D.exe is started under mono with routine names
 * and its exit code and output are checked. Between runs, tests edit, re-date or delete the
 * template to see when the proxy is rebuilt or reused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MeioFioDNIT.Tests
{
    // Fresh folders and a mono process a test: the static constructor runs once a process.
    public class MeioFioDNITTests : IDisposable
    {
        /// <summary>
        /// Text each routine prints after its own name and ": ", for example "Draw: " + Filled.
        /// </summary>
        private const string Filled = "MeioFioDNIT fec7735bc0dd4b33b2be4a7652f47056.xaml 13.5.131.0";
        private readonly string _programFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _subassemblyFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _templatePath;
        private readonly string _proxyPath;

        public MeioFioDNITTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Civil3D.exe"), Path.Combine(_programFolder, "Civil3D.exe"));
            _templatePath = Path.Combine(_programFolder, "ProxyDllTemplate.tpl");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ProxyDllTemplate.tpl"), _templatePath);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MeioFioDNIT.dll"), Path.Combine(_subassemblyFolder, "MeioFioDNIT.dll"));
            // Same hex token as in Filled, plus _Proxy.dll; tests only check that this file
            // appears after a run.
            _proxyPath = Path.Combine(_subassemblyFolder, "fec7735bc0dd4b33b2be4a7652f47056_Proxy.dll");
        }

        public void Dispose()
        {
            Directory.Delete(_programFolder, true);
            Directory.Delete(_subassemblyFolder, true);
        }

        [Fact]
        public void FirstUseCompilesTheProxyAndEachRoutineForwardsToIt()
        {
            (int exitCode, string output, string errors) = Run("Draw", "GetLogicalNames", "GetInputParameters", "GetOutputParameters");

            // Passing errors as the message shows the child's standard error when the run fails.
            Assert.True(exitCode == 0, errors);
            // RemoveEmptyEntries drops the empty piece after the final newline.
            Assert.Equal(
                new string[] { "Draw: " + Filled, "GetLogicalNames: " + Filled, "GetInputParameters: " + Filled, "GetOutputParameters: " + Filled },
                output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.True(File.Exists(_proxyPath));
        }

        [Fact]
        public void TemplateNewerThanTheProxyIsCompiledAgain()
        {
            Assert.Equal(0, Run("Draw").ExitCode);
            File.WriteAllText(_templatePath, File.ReadAllText(_templatePath).Replace("\"Draw: \"", "\"Drawn again: \""));
            // Dates the template a minute after the proxy so it counts as newer even if both
            // writes land on the same timestamp.
            File.SetLastWriteTime(_templatePath, File.GetLastWriteTime(_proxyPath).AddMinutes(1));

            Assert.Equal("Drawn again: " + Filled + "\n", Run("Draw").Output);
        }

        [Fact]
        public void ProxyThereWithoutTemplateIsLoaded()
        {
            Assert.Equal(0, Run("Draw").ExitCode);
            // The second run can now succeed only by loading the proxy built by the first.
            File.Delete(_templatePath);

            Assert.Equal("Draw: " + Filled + "\n", Run("Draw").Output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsTheRun()
        {
            // Not valid C#, so compiling the template must fail.
            File.WriteAllText(_templatePath, "class {");

            (int exitCode, _, string errors) = Run("Draw");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Failed to compile assembly from source!", errors);
        }

        private (int ExitCode, string Output, string Errors) Run(params string[] routines)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add(Path.Combine(_programFolder, "Civil3D.exe"));
            startInfo.ArgumentList.Add(Path.Combine(_subassemblyFolder, "MeioFioDNIT.dll"));
            startInfo.ArgumentList.Add("Subassembly.MeioFioDNIT");
            foreach (string routine in routines)
            {
                startInfo.ArgumentList.Add(routine);
            }

            using (Process process = Process.Start(startInfo))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither full pipe stalls the child.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, errors.Result);
            }
        }
    }
}
