/*
 * Produces the three merged IFC mapping files the export reads. The constructor blocks on
 * LoadFiles, which runs three steps in order: TryDownloadAll fetches each remote file on its own,
 * MergeIfcFiles joins Renga's file with the Obnobex copy and writes the result to the cache, and
 * CacheDownloadedFilesAsync stores the raw downloads for later runs. The download flags and text
 * properties carry state between the steps. Each step appends its outcome to PipelineResult, and
 * CanContinue turns false only when a merged file cannot be written.
 */
using Velveren.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace RenteVo.Export
{
    /// <summary>
    /// Builds the three IFC mapping files used by export: each is Renga's own file merged with the
    /// downloaded, cached or installed Obnobex copy, written to the cache as merged_&lt;name&gt;.
    /// </summary>
    internal class IfcFileProvider
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const int DownloadTimeoutSeconds = 15;
        /// <summary>
        /// Remote values are URLs from config; Local values are relative paths resolved against
        /// both the install folder and the cache folder; Renga values are full paths from the
        /// caller.
        /// </summary>
        private readonly string _entityTypeMappingFilePathRemote;
        private readonly string _valueMappingFilePathRemote;
        private readonly string _layerMappingFilePathRemote;
        private readonly string _entityTypeMappingFilePathLocal;
        private readonly string _valueMappingFilePathLocal;
        private readonly string _layerMappingFilePathLocal;
        private readonly string _entityTypeMappingFilePathRenga;
        private readonly string _valueMappingFilePathRenga;
        private readonly string _layerMappingFilePathRenga;
        /// <summary>
        /// Folder of the executing assembly, where installed copies of the local files are looked
        /// for.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// Writable folder that holds cached downloads and the merged output.
        /// </summary>
        private readonly string _cacheDir;

        /// <summary>
        /// Set only after a successful download; they decide whether the in-memory text is merged
        /// and whether it is written to the cache.
        /// </summary>
        private bool _entityTypeDownloaded;
        private bool _valueDownloaded;
        private bool _layerDownloaded;
        /// <summary>
        /// Merged files written in the current MergeIfcFiles call; only 3 counts as success.
        /// </summary>
        private int _mergeWriteSuccessCount;

        /// <summary>
        /// Holds the raw downloaded JSON; stays null when that download fails and is never filled
        /// from disk.
        /// </summary>
        public string? EntityTypeMappingText { get; private set; }
        public string? ValueMappingText { get; private set; }
        public string? LayerMappingText { get; private set; }
        /// <summary>
        /// True when at least one of the three files came from the remote source in this run.
        /// </summary>
        public bool isRemoteRepository => _entityTypeDownloaded || _valueDownloaded || _layerDownloaded;

        /// <summary>Путь к объединённому файлу конфигурации типа объекта (для передачи в экспорт IFC).</summary>
        public string MergedEntityTypePath => Helper.ModifyFileName(Path.Combine(_cacheDir, _entityTypeMappingFilePathLocal), n => "merged_" + n);
        /// <summary>Путь к объединённому файлу конфигурации слоёв (для передачи в экспорт IFC).</summary>
        public string MergedLayerPath => Helper.ModifyFileName(Path.Combine(_cacheDir, _layerMappingFilePathLocal), n => "merged_" + n);
        /// <summary>Путь к объединённому файлу конфигурации значений (для передачи в экспорт IFC).</summary>
        public string MergedValuePath => Helper.ModifyFileName(Path.Combine(_cacheDir, _valueMappingFilePathLocal), n => "merged_" + n);
        /// <summary>
        /// Filled while the constructor runs, so it can be read as soon as the object exists.
        /// </summary>
        public IfcPipelineResult PipelineResult { get; } = new IfcPipelineResult();


        /// <summary>
        /// Downloading, merging and caching all happen here, synchronously. The three downloads run
        /// one after another with a 15-second timeout each, so an unreachable server can hold the
        /// caller for about 45 seconds.
        /// </summary>
        public IfcFileProvider(string entityTypeMappingFilePathRenga, string valueMappingFilePathRenga, string layerMappingFilePathRenga)
        {
            _dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
            _cacheDir = Path.Combine(PluginPaths.GetWritableDataDirectory(), "ifc-export");
            var config = Configuration<Config>.Instance;
            _entityTypeMappingFilePathRemote = config.ConfigObject.ExportIfcRemote.entityTypeMappingFilePath;
            _valueMappingFilePathRemote = config.ConfigObject.ExportIfcRemote.valueMappingFilePath;
            _layerMappingFilePathRemote = config.ConfigObject.ExportIfcRemote.layerMappingFilePath;
            _entityTypeMappingFilePathLocal = config.ConfigObject.ExportIfcLocal.entityTypeMappingFilePath;
            _valueMappingFilePathLocal = config.ConfigObject.ExportIfcLocal.valueMappingFilePath;
            _layerMappingFilePathLocal = config.ConfigObject.ExportIfcLocal.layerMappingFilePath;
            _entityTypeMappingFilePathRenga = entityTypeMappingFilePathRenga;
            _valueMappingFilePathRenga = valueMappingFilePathRenga;
            _layerMappingFilePathRenga = layerMappingFilePathRenga;

            LoadFiles().GetAwaiter().GetResult();
        }

        private async Task LoadFiles()
        {
            // Clearing first keeps only this run's steps in the result.
            PipelineResult.Steps.Clear();
            await TryDownloadAll().ConfigureAwait(false);
            // Merging comes before caching. The merge uses the downloaded text held in memory,
            // while the cache on disk still has earlier downloads that GetObnobexJObject falls
            // back to for files that failed now.
            MergeIfcFiles();

            await CacheDownloadedFilesAsync().ConfigureAwait(false);
        }

        private async Task TryDownloadAll()
        {
            // Each download has its own try block, so one failure leaves its text null and its
            // flag false without stopping the others.
            var downloadSuccess = 0;

            try
            {
                var text = await DownloadTextFileAsync(_entityTypeMappingFilePathRemote).ConfigureAwait(false);
                EntityTypeMappingText = text;
                _entityTypeDownloaded = true;
                downloadSuccess++;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Не удалось загрузить EntityTypeMapping с remote, будет использован локальный файл");
            }

            try
            {
                var text = await DownloadTextFileAsync(_valueMappingFilePathRemote).ConfigureAwait(false);
                ValueMappingText = text;
                _valueDownloaded = true;
                downloadSuccess++;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Не удалось загрузить ValueMapping с remote, будет использован локальный файл");
            }

            try
            {
                var text = await DownloadTextFileAsync(_layerMappingFilePathRemote).ConfigureAwait(false);
                LayerMappingText = text;
                _layerDownloaded = true;
                downloadSuccess++;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Не удалось загрузить LayerMapping с remote, будет использован локальный файл");
            }

            var downloadedFiles = new List<string>();
            if (_entityTypeDownloaded) downloadedFiles.Add("Type");
            if (_valueDownloaded) downloadedFiles.Add("Value");
            if (_layerDownloaded) downloadedFiles.Add("Layer");

            // Three successes record Success. One or two record a Warning that names them, e.g.
            // "Type, Layer", and none records a Warning too. Download failures never set
            // CanContinue to false.
            if (downloadSuccess == 3)
            {
                PipelineResult.Steps.Add(new IfcPipelineStep
                {
                    Step = "download",
                    State = IfcPipelineStepState.Success,
                    Message = "Скачаны все файлы конфигурации IFC."
                });
            }
            else if (downloadSuccess > 0)
            {
                PipelineResult.Steps.Add(new IfcPipelineStep
                {
                    Step = "download",
                    State = IfcPipelineStepState.Warning,
                    Message = $"Частично скачаны файлы IFC ({string.Join(", ", downloadedFiles)}), для остальных использованы локальные/кэш."
                });
            }
            else
            {
                PipelineResult.Steps.Add(new IfcPipelineStep
                {
                    Step = "download",
                    State = IfcPipelineStepState.Warning,
                    Message = "Не удалось скачать конфиг IFC. Использованы локальные/кэш файлы."
                });
            }
        }

        /// <summary>Мержит Renga, Obnobex (скачанный или локальный), пишет в кэш.</summary>
        private void MergeIfcFiles()
        {
            // Reset so the count reflects only this call.
            _mergeWriteSuccessCount = 0;
            MergeAndWrite(EntityTypeMappingText, _entityTypeDownloaded, _entityTypeMappingFilePathLocal, _entityTypeMappingFilePathRenga);
            MergeAndWrite(ValueMappingText, _valueDownloaded, _valueMappingFilePathLocal, _valueMappingFilePathRenga);
            MergeAndWrite(LayerMappingText, _layerDownloaded, _layerMappingFilePathLocal, _layerMappingFilePathRenga);
            // Any unwritten file, even one of three, blocks the export and records an Error step.
            if (_mergeWriteSuccessCount == 3)
            {
                PipelineResult.Steps.Add(new IfcPipelineStep
                {
                    Step = "merge",
                    State = IfcPipelineStepState.Success,
                    Message = "Конфиг IFC объединен и подготовлен."
                });
            }
            else
            {
                PipelineResult.CanContinue = false;
                PipelineResult.Steps.Add(new IfcPipelineStep
                {
                    Step = "merge",
                    State = IfcPipelineStepState.Error,
                    Message = "Не удалось подготовить merged-файлы IFC."
                });
            }
        }

        private void MergeAndWrite(string? downloadedJsonOrNull, bool useDownloaded, string localRelPath, string rengaFilePath)
        {
            var obnobex = GetObnobexJObject(downloadedJsonOrNull, useDownloaded, localRelPath);
            // Renga comes first and Obnobex second, so on a clash Obnobex scalar values win
            // while arrays are joined.
            var merged = MergeTwo(ReadFileToJObject(rengaFilePath), obnobex);
            // Output goes to the local relative path under the cache folder with "merged_" before
            // the file name, the same path the Merged*Path properties give.
            var outPath = Helper.ModifyFileName(Path.Combine(_cacheDir, localRelPath), name => "merged_" + name);
            // A write failure is logged and only leaves the counter short; MergeIfcFiles turns
            // that into the Error step.
            try
            {
                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(outPath, merged.ToString());
                _mergeWriteSuccessCount++;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка записи merged файла: {Path}", outPath);
            }
        }

        /// <summary>
        /// Source order for the Obnobex side is: the downloaded text if it was fetched and parses,
        /// then the cached copy of an earlier download, then the installed file, then an empty
        /// object. A file that exists but cannot be read or parsed is logged at Debug, and the next
        /// source is tried.
        /// </summary>
        private JObject GetObnobexJObject(string? downloadedJsonOrNull, bool useDownloaded, string localRelPath)
        {
            if (useDownloaded && !string.IsNullOrWhiteSpace(downloadedJsonOrNull))
            {
                try
                {
                    return JObject.Parse(downloadedJsonOrNull);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка разбора скачанного JSON для {Path}, читаем с диска", localRelPath);
                }
            }
            var installed = Path.Combine(_dir, localRelPath);
            var cachePath = Path.Combine(_cacheDir, localRelPath);
            foreach (var path in new[] { cachePath, installed })
            {
                try
                {
                    if (File.Exists(path))
                        return JObject.Parse(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "Не удалось прочитать {Path}", path);
                }
            }
            return new JObject();
        }

        /// <summary>
        /// A blank path, a missing file or invalid JSON yields an empty object, so the merge goes
        /// on with the Obnobex side alone.
        /// </summary>
        private static JObject ReadFileToJObject(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    return JObject.Parse(File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Debug(ex, "Не удалось прочитать файл Renga: {Path}", filePath);
            }
            return new JObject();
        }

        /// <summary>
        /// Example: first {"a":1,"t":[1]} and second {"a":2,"t":[2],"b":null} give
        /// {"a":2,"t":[1,2]}. The null in second is ignored, so it neither adds "b" nor clears a
        /// value. Nested objects are merged key by key the same way.
        /// </summary>
        private static JObject MergeTwo(JObject first, JObject second)
        {
            var result = new JObject();
            result.Merge(first, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat, MergeNullValueHandling = MergeNullValueHandling.Ignore });
            result.Merge(second, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat, MergeNullValueHandling = MergeNullValueHandling.Ignore });
            return result;
        }

        /// <summary>
        /// Stores the raw downloaded text, not the merged result, under the plain local relative
        /// name in the cache. Nothing is written when no file was downloaded, and any IO error is
        /// only logged.
        /// </summary>
        private async Task CacheDownloadedFilesAsync()
        {
            if (!_entityTypeDownloaded && !_valueDownloaded && !_layerDownloaded)
                return;
            try
            {
                Directory.CreateDirectory(_cacheDir);
                // Creates subfolders for relative paths that contain folders, since
                // File.WriteAllText does not create them.
                foreach (var rel in new[] { _entityTypeMappingFilePathLocal, _valueMappingFilePathLocal, _layerMappingFilePathLocal })
                {
                    var dir = Path.GetDirectoryName(Path.Combine(_cacheDir, rel));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                }
                if (_entityTypeDownloaded && EntityTypeMappingText != null)
                    File.WriteAllText(Path.Combine(_cacheDir, _entityTypeMappingFilePathLocal), EntityTypeMappingText);
                if (_valueDownloaded && ValueMappingText != null)
                    File.WriteAllText(Path.Combine(_cacheDir, _valueMappingFilePathLocal), ValueMappingText);
                if (_layerDownloaded && LayerMappingText != null)
                    File.WriteAllText(Path.Combine(_cacheDir, _layerMappingFilePathLocal), LayerMappingText);
                logger.Info("Файлы настроек IFC экспорта закэшированы в {CacheDir}", _cacheDir);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Не удалось записать кэш настроек IFC в {CacheDir}", _cacheDir);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Creates a new client for each call. A non-success status throws from
        /// EnsureSuccessStatusCode and a timeout throws as a cancellation; TryDownloadAll catches
        /// both.
        /// </summary>
        private async Task<string> DownloadTextFileAsync(string url)
        {
            using var handler = PublicOriginFallback.CreateSocketsHandler();
            using var client = new HttpClient(handler, disposeHandler: false);
            client.Timeout = TimeSpan.FromSeconds(DownloadTimeoutSeconds);
            var response = await client.GetAsync(PublicOriginFallback.Rewrite(url)).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Открывает Obnobex и управляющий файл, делает из них первый словарь, пробегается второй словарь, собирается финальный словарь
        /// </summary>
        /// <param name="filePaths">В первом положении obnobex, во втором корпус (в текущей реализации один файл)</param>
        public static string MergeJsonFiles(List<string> filePaths)
        {
            var jsons = new List<JObject>();
            var logger = NLog.LogManager.GetCurrentClassLogger();

            foreach (var filePath in filePaths)
            {
                try
                {
                    var contents = File.ReadAllText(filePath);
                    jsons.Add(JObject.Parse(contents));
                }
                catch (FileNotFoundException fnf)
                {
                    // Файлы могут быть опциональными — логируем debug
                    logger.Debug(fnf, "Файл не найден: {Path}", filePath);
                    continue;
                }
                catch (JsonReaderException jre)
                {
                    // Некорректный JSON — предупреждаем
                    logger.Warn(jre, "Некорректный JSON в файле: {Path}", filePath);
                    continue;
                }
                catch (Exception ex)
                {
                    // Прочие ошибки чтения/доступа — предупреждаем и продолжаем
                    logger.Warn(ex, "Ошибка чтения/разбора: {Path}", filePath);
                    continue;
                }
            }

            var mergeSettings = new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Concat,
                MergeNullValueHandling = MergeNullValueHandling.Ignore
            };

            var rootJson = new JObject();

            foreach (var json in jsons)
            {
                rootJson.Merge(json, mergeSettings);
            }

            return rootJson.ToString();
        }
    }
}
