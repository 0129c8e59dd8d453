/*
 * Rebuilds an RST package so that its ports match counts supplied by the caller. The code treats
 * the package as a zip archive that holds parameters.json, main.lua and optional includes.
 * RebuildWithPortCounts first inspects the bytes in memory and returns them unchanged when
 * parameters.json is missing or unreadable or no dynamic port controllers are found. Otherwise it
 * unpacks into a fresh temp directory, attaches port groups from port_groups.json or
 * includes/port_manifest.lua, lets the port expander and metadata helper rewrite the parsed JSON,
 * writes it back and runs the external RstBuilder executable to produce the new package. The temp
 * directory is removed in a finally block, and the result carries the bytes, their lowercase
 * SHA-256 hex hash and whether a rebuild happened.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NLog;

namespace RenteVo.Warehouse.Rst
{
    /// <summary>
    /// The logger is the only static state; every method works on its arguments and on a temp
    /// directory created for each call.
    /// </summary>
    internal static class RstBuilderService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Uses the default serializer options, so the rewritten parameters.json is written compact
        /// rather than indented.
        /// </summary>
        private static string SerializeParametersJson(JsonNode root) =>
            root.ToJsonString();

        /// <summary>
        /// SHA-256 yields 32 bytes, so the result is always 64 lowercase hex characters. The same
        /// hash form is used for both the unchanged and the rebuilt bytes.
        /// </summary>
        public static string ComputeHash(byte[] data) =>
            Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();


        /// <summary>
        /// Apart from portCounts.Count, which is used for logging, the counts and optional
        /// overrides are only handed to RstPortExpander.ExpandJson. Null or empty input throws.
        /// Extraction, parse and builder failures propagate as exceptions rather than falling back
        /// to the base bytes.
        /// </summary>
        public static RebuildResult RebuildWithPortCounts(
            byte[] baseRstBytes,
            IReadOnlyDictionary<string, int> portCounts,
            IReadOnlyDictionary<string, string>? categoryOverrides = null,
            IReadOnlyDictionary<string, string>? textOverrides = null)
        {
            if (baseRstBytes is null || baseRstBytes.Length == 0)
            {
                throw new ArgumentException("Base RST bytes are empty.", nameof(baseRstBytes));
            }

            // The || short-circuits, so HasDynamicPortControllers runs only after a successful
            // read, which is why root! is not null there. The tree built here serves only this
            // check and is replaced below.
            if (!TryReadParametersRoot(baseRstBytes, out var root)
                || !HasDynamicPortControllers(baseRstBytes, root!))
            {
                // No rebuild: the very same input array is returned with its hash, and
                // EffectivePortCounts keeps its empty default.
                return new RebuildResult
                {
                    RstBytes = baseRstBytes,
                    Hash = ComputeHash(baseRstBytes),
                    Rebuilt = false,
                };
            }

            // A GUID in "N" format (32 hex digits, no hyphens) gives each call its own directory,
            // so concurrent rebuilds do not share files.
            var workDir = Path.Combine(Path.GetTempPath(), "rst_rebuild_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(workDir);
                ExtractRst(baseRstBytes, workDir);

                var parametersPath = Path.Combine(workDir, "parameters.json");
                // Parsed again from the extracted file instead of reusing the earlier tree, which
                // already had port groups attached from the zip bytes. Groups are then attached
                // afresh from the unpacked directory.
                root = JsonNode.Parse(File.ReadAllText(parametersPath, Encoding.UTF8))
                    ?? throw new InvalidOperationException("parameters.json could not be parsed.");
                AttachPortGroupsFromSidecar(workDir, root);

                // Case-insensitive, like the RebuildResult default. ExpandJson receives it as its
                // last argument, and it is returned unchanged in the result.
                var effectivePortCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                RstPortExpander.ExpandJson(
                    root, portCounts, categoryOverrides, textOverrides, effectivePortCounts);
                RstPortMetadata.ApplyPortSummaryToMetadata(root);
                // Drops portGroups whether it came from the sidecar, the Lua manifest or the
                // original parameters.json, so the file handed to the builder never contains that
                // key.
                root.AsObject().Remove("portGroups");

                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(parametersPath, SerializeParametersJson(root), new UTF8Encoding(false));

                var outputRst = Path.Combine(workDir, "rebuilt.rst");
                // The output lands inside workDir, so it must be read back before the finally
                // block deletes the directory.
                RunRstBuilder(workDir, outputRst);

                var resultBytes = File.ReadAllBytes(outputRst);
                var hash = ComputeHash(resultBytes);
                // hash[..12] logs only the first 12 of the 64 hex characters.
                Logger.Info("RST rebuilt with RstBuilder: {PortCount} port overrides, {Bytes} bytes, hash={Hash}", 
                    portCounts.Count, resultBytes.Length, hash[..12]);

                return new RebuildResult
                {
                    RstBytes = resultBytes,
                    Hash = hash,
                    Rebuilt = true,
                    EffectivePortCounts = effectivePortCounts,
                };
            }
            finally
            {
                // Deletion errors are swallowed so they never replace the returned result or an
                // exception that is already in flight.
                try { Directory.Delete(workDir, recursive: true); } catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Adds portGroups to root from the in-memory archive first, so the expander's check sees
        /// those groups alongside the parsed parameters. Errors while reading the groups are only
        /// logged, and root is then left as it was.
        /// </summary>
        private static bool HasDynamicPortControllers(byte[] rstBytes, JsonNode root)
        {
            AttachPortGroupsFromZipBytes(rstBytes, root);
            return RstPortExpander.HasDynamicPortControllers(root);
        }

        /// <summary>
        /// The sidecar takes precedence over the Lua manifest. Once port_groups.json exists and
        /// parses, the method returns even if the content is not an array. The manifest is
        /// consulted only when the file is missing or reading it throws.
        /// </summary>
        private static void AttachPortGroupsFromSidecar(string workDir, JsonNode root)
        {
            var sidecarPath = Path.Combine(workDir, "port_groups.json");
            if (File.Exists(sidecarPath))
            {
                try
                {
                    var groups = JsonNode.Parse(File.ReadAllText(sidecarPath, Encoding.UTF8)) as JsonArray;
                    if (groups is not null)
                    {
                        root["portGroups"] = groups.DeepClone();
                    }

                    return;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to read port_groups.json from {Path}", sidecarPath);
                }
            }

            AttachPortGroupsFromPortManifestLua(workDir, root);
        }

        /// <summary>
        /// A missing manifest or a null parse result leaves root untouched. Read or parse
        /// exceptions are logged, not thrown.
        /// </summary>
        private static void AttachPortGroupsFromPortManifestLua(string workDir, JsonNode root)
        {
            var manifestPath = Path.Combine(workDir, "includes", "port_manifest.lua");
            if (!File.Exists(manifestPath))
            {
                return;
            }

            try
            {
                var groups = RstPortManifestLua.TryParseToJsonArray(
                    File.ReadAllText(manifestPath, Encoding.UTF8));
                if (groups is not null)
                {
                    root["portGroups"] = groups.DeepClone();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to read port_manifest.lua from {Path}", manifestPath);
            }
        }

        /// <summary>
        /// Same precedence as the directory version, but applied to the zip bytes. A
        /// port_groups.json entry ends the search even when it is not an array. Any failure, such
        /// as a corrupt archive or bad JSON, is only logged, leaves root as it was and does not
        /// fall back to the manifest.
        /// </summary>
        private static void AttachPortGroupsFromZipBytes(byte[] rstBytes, JsonNode root)
        {
            try
            {
                using var ms = new MemoryStream(rstBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);

                var entry = zip.GetEntry("port_groups.json");
                if (entry is not null)
                {
                    using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                    if (JsonNode.Parse(sr.ReadToEnd()) is JsonArray groups)
                    {
                        root["portGroups"] = groups.DeepClone();
                    }

                    return;
                }

                // GetEntry matches names exactly, so both the forward-slash and backslash forms
                // are tried.
                var manifestEntry = zip.GetEntry("includes/port_manifest.lua")
                    ?? zip.GetEntry(@"includes\port_manifest.lua");
                if (manifestEntry is null)
                {
                    return;
                }

                using var manifestReader = new StreamReader(manifestEntry.Open(), Encoding.UTF8);
                var groupsFromLua = RstPortManifestLua.TryParseToJsonArray(manifestReader.ReadToEnd());
                if (groupsFromLua is not null)
                {
                    root["portGroups"] = groupsFromLua.DeepClone();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to read port groups from RST bytes");
            }
        }

        /// <summary>
        /// Returns true only with a non-null root. A missing entry, a corrupt archive, invalid JSON
        /// or a JSON literal null all give false, with root left null.
        /// </summary>
        private static bool TryReadParametersRoot(byte[] rstBytes, out JsonNode? root)
        {
            root = null;
            try
            {
                using var ms = new MemoryStream(rstBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
                var entry = zip.GetEntry("parameters.json");
                if (entry is null)
                {
                    return false;
                }

                // The reader defaults to UTF-8 and switches encoding if the entry starts with a
                // byte-order mark.
                using var sr = new StreamReader(entry.Open(), detectEncodingFromByteOrderMarks: true);
                var raw = sr.ReadToEnd();
                root = JsonNode.Parse(raw);
                    return root is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only InvalidDataException and IOException trigger the manual fallback; other exceptions
        /// propagate. Files already written by a partial first attempt are overwritten by the
        /// fallback, because File.WriteAllBytes replaces existing files.
        /// </summary>
        private static void ExtractRst(byte[] rstBytes, string workDir)
        {
            try
            {
                using var ms = new MemoryStream(rstBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
                zip.ExtractToDirectory(workDir);
                return;
            }
            catch (InvalidDataException ex)
            {
                Logger.Warn(ex, "ZipArchive.ExtractToDirectory failed; falling back to local-header extract");
            }
            catch (IOException ex)
            {
                Logger.Warn(ex, "ZipArchive.ExtractToDirectory IO error; falling back to local-header extract");
            }

            ExtractRstFromLocalHeaders(rstBytes, workDir);
        }

        /// <summary>
        /// Walks ZIP local file headers from the start of the data, without using the central
        /// directory. Each header has a 30-byte fixed part. The fields read are the compression
        /// method at +8, the compressed and uncompressed sizes at +18 and +22, and the name and
        /// extra-field lengths at +26 and +28.
        /// </summary>
        private static void ExtractRstFromLocalHeaders(byte[] data, string workDir)
        {
            // The trailing separator makes the prefix check exact. With the base C:\tmp\w\, an
            // entry that resolves to C:\tmp\w2\x fails the check, which a bare C:\tmp\w prefix
            // would let pass.
            var baseFull = Path.GetFullPath(workDir);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
            {
                baseFull += Path.DirectorySeparatorChar;
            }

            var offset = 0;
            // Stops when fewer than 30 bytes remain, or at the first four bytes that are not the
            // local-header signature, such as the central directory after the last entry.
            while (offset + 30 <= data.Length)
            {
                var sig = BitConverter.ToUInt32(data, offset);
                if (sig != 0x04034b50)
                {
                    break;
                }

                var method = BitConverter.ToUInt16(data, offset + 8);
                var compressedSize = BitConverter.ToUInt32(data, offset + 18);
                var uncompressedSize = BitConverter.ToUInt32(data, offset + 22);
                var nameLen = BitConverter.ToUInt16(data, offset + 26);
                var extraLen = BitConverter.ToUInt16(data, offset + 28);
                // Backslashes in stored names become '/' here and are mapped to the platform
                // separator when the destination path is built.
                var name = Encoding.UTF8.GetString(data, offset + 30, nameLen).Replace('\\', '/');

                // Example: a header at offset 0 with a 9-byte name, no extra field and 100
                // compressed bytes gives dataStart 39. The next header is then expected at offset
                // 139.
                var dataStart = offset + 30 + nameLen + extraLen;
                if (dataStart + compressedSize > data.Length)
                {
                    throw new InvalidDataException($"Truncated zip entry: {name}");
                }

                byte[] entryBytes;
                // Method 8 is raw deflate and is decoded with DeflateStream. Method 0 is stored
                // data and is copied byte for byte. Any other method throws.
                if (method == 8)
                {
                    using var compressed = new MemoryStream(data, dataStart, (int)compressedSize, writable: false);
                    using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
                    using var dest = new MemoryStream((int)uncompressedSize);
                    deflate.CopyTo(dest);
                    entryBytes = dest.ToArray();
                }
                else if (method == 0)
                {
                    entryBytes = new byte[(int)uncompressedSize];
                    Buffer.BlockCopy(data, dataStart, entryBytes, 0, (int)uncompressedSize);
                }
                else
                {
                    throw new NotSupportedException($"Unsupported zip compression method {method} for {name}");
                }

                var destPath = Path.GetFullPath(Path.Combine(baseFull, name.Replace('/', Path.DirectorySeparatorChar)));
                // Rejects any entry whose resolved path lies outside workDir, for example a name
                // with ../ segments. The comparison ignores case.
                if (!destPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Zip entry is outside the destination directory: {name}");
                }
                // Creates intermediate folders for nested names such as includes/x.lua.
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                File.WriteAllBytes(destPath, entryBytes);

                offset = dataStart + (int)compressedSize;
            }
        }

        private static void RunRstBuilder(string workDir, string outputPath)
        {
            var exePath = ResolveRstBuilderPath();
            var mainLua = Path.Combine(workDir, "main.lua");
            var parameters = Path.Combine(workDir, "parameters.json");
            var includesDir = Path.Combine(workDir, "includes");

            if (!File.Exists(mainLua))
            {
                throw new FileNotFoundException("main.lua missing in unpacked RST.", mainLua);
            }

            if (!File.Exists(parameters))
            {
                throw new FileNotFoundException("parameters.json missing in unpacked RST.", parameters);
            }

            var args = new List<string>
            {
                Quote(parameters),
                Quote(mainLua),
                "-o",
                Quote(outputPath)
            };

            if (Directory.Exists(includesDir))
            {
                foreach (var luaFile in Directory.GetFiles(includesDir, "*.lua").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    args.Add("-i");
                    args.Add(Quote(luaFile));
                }
            }

            args.Add("--stdlversion");
            args.Add("1.1");

            var argString = string.Join(" ", args);
            Logger.Debug("RstBuilder: {Exe} {Args}", exePath, argString);

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = argString,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = workDir,
                }
            };

            process.Start();
            // Both streams are drained before waiting; stderr is read concurrently so a full
            // stderr pipe cannot stall the stdout read.
            var stderrTask = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = stderrTask.GetAwaiter().GetResult();
            // Waits at most 120,000 ms (two minutes), and only after both output streams have
            // ended.
            process.WaitForExit(120_000);

            // A zero exit code alone is not enough; the output file must also exist.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"RstBuilder exited with code {process.ExitCode}. stdout: {stdout} stderr: {stderr}");
            }

            if (!File.Exists(outputPath))
            {
                throw new FileNotFoundException("RstBuilder did not produce output RST.", outputPath);
            }

            // On success stdout is only logged at debug level. On failure it is carried in the
            // exception message instead.
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                Logger.Debug("RstBuilder stdout: {Out}", stdout.Trim());
            }
        }

        /// <summary>
        /// Probes four locations relative to the running assembly's directory, or relative to
        /// AppContext.BaseDirectory when that directory is null. Returns the first file that exists
        /// in the listed order, and throws when none does.
        /// </summary>
        private static string ResolveRstBuilderPath()
        {
            var baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                ?? AppContext.BaseDirectory;

            var candidates = new[]
            {
                Path.Combine(baseDir, "tools", "RstBuilder", "RstBuilder.exe"),
                Path.Combine(baseDir, "RstBuilder", "RstBuilder.exe"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "universal-rst-creator", "_rstBuilder", "RstBuilder.exe")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "universal-rst-creator", "_rstBuilder", "RstBuilder.exe")),
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new FileNotFoundException(
                "RstBuilder.exe not found. Expected tools/RstBuilder/RstBuilder.exe next to Warehouse plugin.");
        }

        /// <summary>
        /// Wraps the path in double quotes so a path with spaces stays a single argument.
        /// </summary>
        private static string Quote(string path) => $"\"{path}\"";

        /// <summary>
        /// Defaults describe an empty result: Rebuilt false, no bytes, an empty hash and an empty
        /// case-insensitive count map. The no-rebuild path sets only the first three.
        /// </summary>
        public sealed class RebuildResult
        {
            public bool Rebuilt { get; init; }
            public byte[] RstBytes { get; init; } = Array.Empty<byte>();
            public string Hash { get; init; } = string.Empty;
            public IReadOnlyDictionary<string, int> EffectivePortCounts { get; init; }
                = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
