/*
 * Handles two web view messages about grouping templates, saving a template to the cloud and
 * switching the template source, and defines plain models for objects and their properties. A save
 * validates the body, stores the source, then creates or updates by id, caches the saved body and
 * etag, records the active id for the mode, notifies the view and refreshes the list and the
 * navigator. A source switch first clears cached template state and tree caches. Failures in
 * either handler are logged and sent to the view as GroupingTemplateError with the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velveren.Common;
using Velveren.Interface;
using Velveren.Geometry;
using Newtonsoft.Json.Linq;

namespace RenteVo.Navigator
{
public partial class NavigatorWeb : WebForm
{
    private async Task SaveCloudGroupingTemplate(JObject messageData)
    {
        try
        {
            // A missing scope falls back to the currently stored source.
            string scope = messageData?["scope"]?.Value<string>() ?? _groupingTemplateSource;
            string source = NavigatorCloudSettingsHelper.NormalizeSource(scope);
            // A missing flag falls back to whether the active view is a drawing view.
            bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            string id = messageData?["id"]?.Value<string>()?.Trim();
            // The name is read from "displayName" first, then from "name".
            string displayName = messageData?["displayName"]?.Value<string>() ?? messageData?["name"]?.Value<string>();
            JObject template = messageData?["template"] as JObject;
            // Without an etag in the message, the one from the last save is reused; only the
            // update call receives it.
            string etag = messageData?["etag"]?.Value<string>() ?? _activeCloudTemplateEtag;

            // A missing "template" key or a non-object value is rejected here, before validation
            // runs.
            if (template == null)
            {
                SendMessageToWebView("GroupingTemplateError", new { message = "Некорректное тело шаблона" });
                return;
            }

            if (!ValidateGroupingTemplateBody(template, isDrawingMode, out string error))
            {
                SendMessageToWebView("GroupingTemplateError", new { message = error });
                return;
            }

            // The source is stored before the cloud call, so it stays changed even if that call
            // throws.
            PersistGroupingTemplateSource(source);

            JObject result;
            // A null, empty or whitespace-only id creates a new template; any other id updates it.
            if (string.IsNullOrWhiteSpace(id))
            {
                result = await _cloudSync.CreateCloudAsync(source, isDrawingMode, displayName, template, CancellationToken.None).ConfigureAwait(true);
            }
            else
            {
                result = await _cloudSync.UpdateCloudAsync(id, source, isDrawingMode, displayName, template, etag, CancellationToken.None).ConfigureAwait(true);
            }

            // The server's id wins; on create with no id in the response, savedId is null.
            string savedId = result["id"]?.ToString() ?? id;
            // A deep clone keeps the cache independent of the incoming message object.
            _activeCloudTemplateBody = (JObject)template.DeepClone();
            // The etag is replaced with the response value, or null if the response has none.
            _activeCloudTemplateEtag = result["etag"]?.ToString();
            PersistActiveCloudTemplateId(isDrawingMode, savedId);
            SendMessageToWebView("CloudGroupingTemplateSaved", result);
            // The list refresh finishes before the navigator is refreshed.
            await RefreshCloudTemplateListAsync(isDrawingMode).ConfigureAwait(true);
            RefreshNavigatorAfterTemplateMutation(isDrawingMode, savedId);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SaveCloudGroupingTemplate");
            SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
        }
    }

    private async Task SetGroupingTemplateSource(JObject messageData)
    {
        try
        {
            // Unlike the save handler, a missing scope is passed to NormalizeSource as null.
            string source = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["scope"]?.Value<string>());
            bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            PersistGroupingTemplateSource(source);
            // Cached template state and both tree caches are cleared so nothing built for the
            // previous source is reused.
            _activeCloudTemplateBody = null;
            _activeCloudTemplateEtag = null;
            _activeCloudTemplateOwnerLogin = null;
            _treeCache.Clear();
            _resolvedNavigatorByCacheKey.Clear();

            if (!IsCloudGroupingSource())
            {
                var (groupings, activeCloudId) = BuildGroupingSettingsPayload(null, isDrawingMode);
                SendMessageToWebView("GroupingTemplateSourceChanged", new { source = _groupingTemplateSource, isDrawingMode = isDrawingMode, groupings = groupings, activeCloudId = activeCloudId, sessionStatus = NavigatorCloudSettingsHelper.GetSessionStatus() });
                RefreshNavigatorAfterTemplateMutation(isDrawingMode, activeCloudId);
                return;
            }

            // For a cloud source an empty grouping list is sent first and filled by the list
            // refresh that follows; the navigator is not refreshed here.
            SendMessageToWebView("GroupingTemplateSourceChanged", new { source = _groupingTemplateSource, isDrawingMode = isDrawingMode, groupings = Array.Empty<object>(), activeCloudId = GetActiveCloudTemplateId(isDrawingMode), sessionStatus = NavigatorCloudSettingsHelper.GetSessionStatus() });
            await RefreshCloudTemplateListAsync(isDrawingMode).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SetGroupingTemplateSource");
            SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
        }
    }

    /// <summary>
    /// A mutable struct, so copies are independent and updates must target the stored instance.
    /// </summary>
    private struct SelectionMetricFold
    {
        public bool Started;
        public bool Mixed;
        public double? Value;
    }
}
public class ObjectInfo
{
    public int Id { get; set; }
    public Guid UniqueId { get; set; }

    public string Name { get; set; }

    public string ObjectType { get; set; }
    /// <summary>
    /// Kept as a string, while UniqueId is a Guid.
    /// </summary>
    public string ObjectTypeGuid { get; set; } // GUID типа объекта
    /// <summary>
    /// Initialized so a new instance never has a null property list.
    /// </summary>
    public List<PropertyItem> Properties { get; set; } = new List<PropertyItem>();
}
public class NavigatorProjectPropertyInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
}
public class PropertyItem
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string TypeName { get; set; }
    public object Value { get; set; }
    public string DisplayValue { get; set; }
    public bool HasValue { get; set; }
    public bool IsEditable { get; set; }
    /// <summary>
    /// Not initialized, so it is null unless set.
    /// </summary>
    public List<string> PossibleValues { get; set; }
}

}
