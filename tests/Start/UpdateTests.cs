using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using StartTests;
using Velveren.Common;
using Xunit;

namespace UpdateTests
{
    /// <summary>
    /// A staged update at the next start of the host example (a test process of its own: the host
    /// runs as a program of its own on a copy of the plug-in folder, with the broker's port)
    /// </summary>
    public class UpdateTests
    {
        [Fact]
        public void StagedUpdate_IsAppliedAtTheNextStartAndTheHostRestarts()
        {
            var dir = Path.Combine(VelverenTests.TestProject.Dir, "update"); // also the user data folder the host inherits
            var plugin = Path.Combine(dir, "plugin");
            var tmp = Path.Combine(dir, "tmp");
            Directory.CreateDirectory(tmp);
            foreach (var file in Directory.GetFiles(StartHost.PluginDir, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(plugin, file.Substring(StartHost.PluginDir.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var versionFile = Path.Combine(plugin, PayloadVersionStore.VersionFileName);
            File.WriteAllText(versionFile, "1.0.0");
            var zip = Path.Combine(dir, "plugin-1.1.0.zip");
            WritePayloadZip(zip, "1.1.0");
            PendingUpdateStore.StagePackage(zip, "1.1.0", Path.GetFileName(zip), Sha256(zip));

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(StartHost.FindRoot(), "build", "host", "RengaHost.exe")}\" " +
                $"\"{Path.Combine(StartHost.FindRoot(), "stubs", "RengaHost", "sample-project.json")}\" \"{plugin}\"") { UseShellExecute = false };
            start.EnvironmentVariables["TMPDIR"] = tmp;
            var host = Process.Start(start);
            try
            {
                // The start leaves a waiter for the host's exit, and the host runs on
                StartHost.WaitFor(() => StartHost.ProcessesWith(Path.Combine(tmp, "Ziqqurat", "update-waiter.sh")).Any(), 60000);
                Assert.Equal("1.0.0", File.ReadAllText(versionFile));
                host.Kill();
                StartHost.WaitFor(() => File.ReadAllText(versionFile) == "1.1.0", 30000);
                // The host started again reads the success mark and forgets the staged update
                StartHost.WaitFor(() => !File.Exists(Path.Combine(tmp, "Ziqqurat", "update-ok.flag")) && !PendingUpdateStore.Exists(), 60000);
                Assert.Single(StartHost.ProcessesWith("RengaHost.exe", plugin));
            }
            finally
            {
                StartHost.Kill(StartHost.ProcessesWith(plugin));
            }
        }

        /// <summary>
        /// An update archive of the plug-in folder: its version file
        /// </summary>
        internal static void WritePayloadZip(string path, string version)
        {
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(archive.CreateEntry(PayloadVersionStore.VersionFileName).Open());
            writer.Write(version);
        }

        internal static string Sha256(string path)
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }
}
