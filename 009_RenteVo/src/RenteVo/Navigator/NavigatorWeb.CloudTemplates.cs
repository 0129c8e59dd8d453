/*
 * Handles grouping-template requests from the embedded web view: applying, deleting and
 * duplicating cloud templates, and importing one template from a local JSON file into the local
 * store. Each request reads its id, scope and drawing-mode flag from the message. When the scope
 * or mode is missing, the handler falls back to the current template source or to whether a
 * drawing view is active. Failures go back to the page as a GroupingTemplateError message, and
 * successes as a dedicated message, sometimes followed by a template list refresh.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Velveren.Common;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Geometry;
using RenteVo.Modules;
using Velveren.Interface;
using NLog;

namespace RenteVo.Navigator;

public partial class NavigatorWeb : WebForm
{
    /// <summary>
    /// Only an id that parses as a GUID is applied; a blank or non-GUID id is rejected before
    /// anything is persisted.
    /// </summary>
    private async Task ApplyCloudGroupingTemplate(JObject messageData)
    {
        try
        {
            string id = messageData?["id"]?.Value<string>()?.Trim();
            string scope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["scope"]?.Value<string>() ?? _groupingTemplateSource);
            bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out _))
            {
               SendMessageToWebView("GroupingTemplateError", new { message = "Некорректный id шаблона" });
                return;
            }
            // The chosen scope is stored before the template is applied, so it stays the current
            // source even if applying later throws.
            PersistGroupingTemplateSource(scope);
            // ConfigureAwait(true) resumes on the captured synchronization context, so the
            // messaging calls that follow run there too.
            await ApplyCloudTemplateCoreAsync(id, scope, isDrawingMode, true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception is logged and its message goes to the page, so the task never faults
            // back to the caller.
            _logger.Error(ex, "ApplyCloudGroupingTemplate");
            SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
        }
    }

    private async Task DeleteCloudGroupingTemplate(JObject messageData)
    {
        try
        {
            string scope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["scope"]?.Value<string>() ?? _groupingTemplateSource);
            bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            string id = messageData?["id"]?.Value<string>()?.Trim();
            // Unlike apply, any non-blank id is accepted here; no GUID check is made.
            if (string.IsNullOrWhiteSpace(id))
            {
               SendMessageToWebView("GroupingTemplateError", new { message = "Некорректный id шаблона" });
                return;
            }
            await _cloudSync.DeleteCloudAsync(id, scope, CancellationToken.None).ConfigureAwait(true);
            // The comparison ignores case. If the deleted template was the active one for this
            // mode, the active id and the cached body and ETag are all cleared, so nothing still
            // refers to the removed template.
            if (string.Equals(GetActiveCloudTemplateId(isDrawingMode), id, StringComparison.OrdinalIgnoreCase))
            {
                PersistActiveCloudTemplateId(isDrawingMode, null);
                _activeCloudTemplateBody = null;
                _activeCloudTemplateEtag = null;
            }
           // The deletion notice is sent before the list refresh, so the page hears about the
           // removal even if the refresh then fails.
           SendMessageToWebView("CloudGroupingTemplateDeleted", new { id, scope, isDrawingMode });
            await RefreshCloudTemplateListAsync(isDrawingMode).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "DeleteCloudGroupingTemplate");
            SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
        }
    }

    private async Task DuplicateCloudGroupingTemplate(JObject messageData)
    {
        try
        {
            string sourceId = messageData?["id"]?.Value<string>()?.Trim();
            string scope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["scope"]?.Value<string>() ?? _groupingTemplateSource);
            bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            string name = messageData?["displayName"]?.Value<string>();
            // Duplication is refused unless the normalized scope counts as a cloud source.
            if (string.IsNullOrWhiteSpace(sourceId) || !NavigatorCloudSettingsHelper.IsCloudSource(scope))
            {
               SendMessageToWebView("GroupingTemplateError", new { message = "Некорректный шаблон или источник" });
                return;
            }
            JObject item = await _cloudSync.DuplicateCloudAsync(sourceId, scope, isDrawingMode, name, CancellationToken.None).ConfigureAwait(true);
            // The page needs the scope, mode and origin id to place the copy, so these are added
            // to the returned item.
            item["scope"] = scope;
            item["isDrawingMode"] = isDrawingMode;
            item["sourceTemplateId"] = sourceId;
           SendMessageToWebView("CloudGroupingTemplateDuplicated", item);
            await RefreshCloudTemplateListAsync(isDrawingMode).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "DuplicateCloudGroupingTemplate");
            SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
        }
    }

    private void ImportGroupingTemplateFromFile(JObject messageData)
    {
        // The mode is read before the picker opens and is used only when the file does not state
        // its own mode.
        bool requestedDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
        filePicker ??= new FilePicker(synchronizationContext);
        filePicker.ShowOpenFilePicker((string path) =>
        {
            // An empty path means no file was chosen, and nothing is done.
            if (string.IsNullOrWhiteSpace(path)) return;
            RunTemplateCommand("ImportGroupingTemplate.file", () =>
            {
                JObject root = ReadImportFile(path, TemplateExportType, out string readError);
                if (root == null)
                {
                   SendMessageToWebView("GroupingTemplateError", new { message = readError });
                    return;
                }
                string importedId = root["id"]?.Value<string>()?.Trim();
                JObject template = root["template"] as JObject;
                // The file must carry both a valid id and a template object; either one missing
                // stops the import.
                if (!IsValidTemplateId(importedId) || template == null)
                {
                   SendMessageToWebView("GroupingTemplateError", new { message = "Файл не содержит корректного шаблона (id или тело)" });
                    return;
                }
                // An isDrawingMode value in the file overrides the requested mode, so the template
                // lands in the store for that mode.
                bool isDrawingMode = root["isDrawingMode"]?.Value<bool>() ?? requestedDrawingMode;
                if (!ValidateGroupingTemplateBody(template, isDrawingMode, out string validationError))
                {
                   SendMessageToWebView("GroupingTemplateError", new { message = validationError });
                    return;
                }
                JObject store = GetTemplatesJObject(isDrawingMode);
                // If the id already exists in the store, a different id is returned. In that case,
                // a display name "Main" becomes "Main (импорт)", and a template with no name gets
                // the new id plus that suffix.
                string resultId = MakeUniqueTemplateId(store, importedId);
                // The body is deep-cloned so that the stored template does not share tokens with
                // the parsed file tree.
                JObject templateBody = (JObject)template.DeepClone();
                if (resultId != importedId)
                {
                    string baseName = templateBody["displayName"]?.Value<string>();
                    templateBody["displayName"] = string.IsNullOrWhiteSpace(baseName) ? resultId + " (импорт)" : baseName + " (импорт)";
                }
                store[resultId] = templateBody;
                // The whole store for the mode is written back under its config path.
                _config?.SetValue(GetTemplatesConfigPath(isDrawingMode), store);
                _logger.Info($"Imported navigator grouping template '{resultId}' (drawing={isDrawingMode}) from {path}");
               SendTemplateListUpdateOnly(isDrawingMode);
               // Each call imports exactly one template, so imported is always 1 and renamed is 1
               // only when the id changed.
               SendMessageToWebView("GroupingTemplatesImported", new
                {
                    imported = 1,
                    skipped = 0,
                    renamed = resultId == importedId ? 0 : 1,
                    failed = 0,
                    isDrawingMode,
                    lastImportedId = resultId
                });
            });
        }, ".json", JsonFileDialogFilter);
    }
}
