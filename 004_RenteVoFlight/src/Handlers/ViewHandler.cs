/*
 * Routes view messages from the web UI either to local views kept in State or to shared cloud view
 * packs. Local operations run on the calling thread: they check an index against State.Views,
 * change State, save and refresh through SaveAndUpdateUI, and send job-done from a finally block.
 * Cloud operations first check login and read scope, pack id and index from the payload. They then
 * pass an async closure to RunCloud, which runs it in the background, retries once if the first
 * failure looks like a lost connection, and posts job-done or the error back through PostToUi.
 * Each cloud edit is a read-modify-write: load the pack, parse its views with FlightViewPackCodec,
 * change the list, rebuild and upload the pack, then refresh the cloud list.
 */
using RenteVo.Flight.Models;
using Newtonsoft.Json.Linq;

namespace RenteVo.Flight.Handlers;

internal class ViewHandler : BaseHandler, IFlightMessageHandler
{
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds no state except the static logger; FlightWeb, State, Storage and the error and save
    /// helpers come from BaseHandler.
    /// </summary>
    public ViewHandler(FlightWeb flightWeb, FlightState state, Handling handling, FlightStorage storage) : base(flightWeb, state, handling, storage)
    {
    }

    /// <summary>
    /// Uses exact, case-sensitive matches against the fourteen names handled in the switch in
    /// Handle. The two lists must stay in step, because a name accepted here but absent from the
    /// switch is taken and then ignored.
    /// </summary>
    public bool CanHandle(string messageName)
    {
        return messageName == FlightConstants.MSG_ADD_VIEW ||
               messageName == FlightConstants.MSG_UPDATE_VIEW ||
               messageName == FlightConstants.MSG_DELETE_VIEW ||
               messageName == FlightConstants.MSG_RENAME_VIEW ||
               messageName == FlightConstants.MSG_UPDATE_VIEW_DESCRIPTION ||
               messageName == FlightConstants.MSG_APPLY_VIEW ||
               messageName == FlightConstants.MSG_LIST_CLOUD_VIEW_PACKS ||
               messageName == FlightConstants.MSG_ADD_CLOUD_VIEW ||
               messageName == FlightConstants.MSG_UPDATE_CLOUD_VIEW ||
               messageName == FlightConstants.MSG_DELETE_CLOUD_VIEW ||
               messageName == FlightConstants.MSG_RENAME_CLOUD_VIEW ||
               messageName == FlightConstants.MSG_UPDATE_CLOUD_VIEW_DESCRIPTION ||
               messageName == FlightConstants.MSG_APPLY_CLOUD_VIEW ||
               messageName == FlightConstants.MSG_SET_START_VIEW;
    }

    /// <summary>
    /// Local handlers get the whole message and read Data themselves, while cloud handlers get only
    /// the Data token. A null or unknown Name matches no case, so nothing happens and no job-done
    /// is sent.
    /// </summary>
    public void Handle(JObject data)
    {
        var name = data["Name"]?.ToString();
        var payload = data["Data"];

        switch (name)
        {
            case FlightConstants.MSG_ADD_VIEW:
                HandleAddView();
                break;
            case FlightConstants.MSG_UPDATE_VIEW:
                HandleUpdateView(data);
                break;
            case FlightConstants.MSG_DELETE_VIEW:
                HandleDeleteView(data);
                break;
            case FlightConstants.MSG_RENAME_VIEW:
                HandleRenameView(data);
                break;
            case FlightConstants.MSG_UPDATE_VIEW_DESCRIPTION:
                HandleUpdateViewDescription(data);
                break;
            case FlightConstants.MSG_APPLY_VIEW:
                HandleApplyView(data);
                break;
            case FlightConstants.MSG_LIST_CLOUD_VIEW_PACKS:
                HandleListCloudViews(payload);
                break;
            case FlightConstants.MSG_ADD_CLOUD_VIEW:
                HandleAddCloudView(payload);
                break;
            case FlightConstants.MSG_UPDATE_CLOUD_VIEW:
                HandleUpdateCloudView(payload);
                break;
            case FlightConstants.MSG_DELETE_CLOUD_VIEW:
                HandleDeleteCloudView(payload);
                break;
            case FlightConstants.MSG_RENAME_CLOUD_VIEW:
                HandleRenameCloudView(payload);
                break;
            case FlightConstants.MSG_UPDATE_CLOUD_VIEW_DESCRIPTION:
                HandleUpdateCloudViewDescription(payload);
                break;
            case FlightConstants.MSG_APPLY_CLOUD_VIEW:
                HandleApplyCloudView(payload);
                break;
            case FlightConstants.MSG_SET_START_VIEW:
                HandleSetStartView(payload);
                break;
        }
    }

    private void HandleAddView()
    {
        try
        {
            // The name comes from the counter, so a ViewCounter of 4 gives "Вид 4"; a null capture
            // becomes a warning toast and nothing is added.
            var viewName = $"{FlightConstants.DEFAULT_VIEW_NAME_PREFIX}{State.ViewCounter}";
            var viewState = FlightWeb.CaptureCurrentView(viewName);
            if (viewState != null)
            {
                State.AddView(viewState);
                SaveAndUpdateUI();
            }
            else
            {
                FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                    new List<string> { FlightConstants.ERROR_CREATING_VIEW }, true);
            }
        }
        catch (Exception e)
        {
            HandleError("AddView", e, FlightConstants.ERROR_ADDING_VIEW);
        }
        finally
        {
            // Sent from this method on every path, including after an error, so each request gets
            // a completion message.
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleUpdateView(JObject data)
    {
        try
        {
            // If Data is not an object, the index is missing, or its text does not parse as int,
            // execution falls through to finally with no toast. An index sent as 2 or as "2" both
            // parse, because the token is turned into text first.
            if (data["Data"] is JObject viewData &&
                viewData["index"] != null &&
                int.TryParse(viewData["index"].ToString(), out int index))
            {
                if (index >= 0 && index < State.Views.Count)
                {
                    // Name and description are read before capturing because CaptureCurrentView
                    // builds a new ViewState; copying them over keeps the user's labels while the
                    // captured state replaces the rest.
                    var viewName = State.Views[index].Name;
                    var description = State.Views[index].Description ?? "";

                    var updatedView = FlightWeb.CaptureCurrentView(viewName);
                    if (updatedView != null)
                    {
                        updatedView.Description = description;
                        State.UpdateView(index, updatedView);
                        SaveAndUpdateUI();
                    }
                    else
                    {
                        FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                            new List<string> { FlightConstants.ERROR_UPDATING_VIEW }, true);
                    }
                }
                else
                {
                    FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                        new List<string> { FlightConstants.ERROR_INVALID_VIEW_INDEX }, true);
                }
            }
        }
        catch (Exception e)
        {
            HandleError("UpdateView", e, FlightConstants.ERROR_UPDATING_VIEW);
        }
        finally
        {
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleDeleteView(JObject data)
    {
        try
        {
            if (data["Data"] is JObject viewData &&
                viewData["index"] != null &&
                int.TryParse(viewData["index"].ToString(), out int index))
            {
                // Bounds are checked here, so State.DeleteView only receives an index inside
                // State.Views.
                if (index >= 0 && index < State.Views.Count)
                {
                    State.DeleteView(index);
                    SaveAndUpdateUI();
                }
                else
                {
                    FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                        new List<string> { FlightConstants.ERROR_INVALID_VIEW_INDEX }, true);
                }
            }
        }
        catch (Exception e)
        {
            HandleError("DeleteView", e, FlightConstants.ERROR_DELETING_VIEW);
        }
        finally
        {
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleRenameView(JObject data)
    {
        try
        {
            // Both index and name must be present; the name is stored as its token text with no
            // further checks.
            if (data["Data"] is JObject viewData &&
                viewData["index"] != null &&
                viewData["name"] != null &&
                int.TryParse(viewData["index"].ToString(), out int index))
            {
                if (index >= 0 && index < State.Views.Count)
                {
                    State.RenameView(index, viewData["name"].ToString());
                    SaveAndUpdateUI();
                }
                else
                {
                    FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                        new List<string> { FlightConstants.ERROR_INVALID_VIEW_INDEX }, true);
                }
            }
        }
        catch (Exception e)
        {
            HandleError("RenameView", e, FlightConstants.ERROR_RENAMING_VIEW);
        }
        finally
        {
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleUpdateViewDescription(JObject data)
    {
        try
        {
            if (data["Data"] is JObject viewData &&
                viewData["index"] != null &&
                viewData["description"] != null &&
                int.TryParse(viewData["index"].ToString(), out int index))
            {
                if (index >= 0 && index < State.Views.Count)
                {
                    State.UpdateViewDescription(index, viewData["description"].ToString());
                    SaveAndUpdateUI();
                }
                else
                {
                    FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                        new List<string> { FlightConstants.ERROR_INVALID_VIEW_INDEX }, true);
                }
            }
        }
        catch (Exception e)
        {
            HandleError("UpdateViewDescription", e, FlightConstants.ERROR_UPDATING_VIEW_DESCRIPTION);
        }
        finally
        {
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleApplyView(JObject data)
    {
        try
        {
            if (data["Data"] is JObject viewData &&
                viewData["index"] != null &&
                int.TryParse(viewData["index"].ToString(), out int index))
            {
                // Applying a view only moves the viewer to the stored state; nothing is saved and
                // the view list is not refreshed.
                if (index >= 0 && index < State.Views.Count)
                {
                    var viewState = State.GetView(index);
                    FlightWeb.ApplyViewState(viewState);
                }
                else
                {
                    FlightWeb.SendMessageToast(FlightConstants.PLUGIN_NAME, FlightConstants.TOAST_STATUS_WARNING,
                        new List<string> { FlightConstants.ERROR_INVALID_VIEW_INDEX }, true);
                }
            }
        }
        catch (Exception e)
        {
            HandleError("ApplyView", e, FlightConstants.ERROR_APPLYING_VIEW);
        }
        finally
        {
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleListCloudViews(JToken? data)
    {
        // Scope falls back to "personal" when the payload has none, and it is stored through
        // PersistCloudScope before the listing runs. No login check runs here, and job-done comes
        // from RunCloudAsync.
        var scope = ReadScope(data);
        FlightWeb.PersistCloudScope(scope);
        RunCloud("ListCloudViews", () => FlightWeb.RefreshCloudViewsAsync(scope));
    }

    private void HandleAddCloudView(JToken? data)
    {
        try
        {
            EnsureCloudCanEdit();
            var scope = ReadScope(data);
            _logger.Info("AddCloudView scope={0}", scope);
            // The capture runs before the background work, so it records the model as it is when
            // the request arrives. The temporary name "Вид 1" is replaced inside the closure once
            // the pack's view count is known, and png holds the image that EncodeThumbAsync turns
            // into the thumbnail.
            var captured = FlightWeb.CaptureCurrentViewForCloud(NextCloudViewName(null), out var png);
            if (captured == null)
            {
                throw new InvalidOperationException(FlightConstants.ERROR_CREATING_VIEW);
            }
            var projectId = FlightWeb.RequireProjectUniqueId();
            // Kept across attempts, so a retry works from the same pack and does not add the view
            // a second time.
            CloudProfileDetail? packData = null;
            var uploaded = false;
            RunCloud("AddCloudView", async () =>
            {
                // The uploaded flag makes a second attempt only refresh. If the upload succeeded
                // and the refresh then failed offline, the retry does not encode, append or upload
                // again.
                if (!uploaded)
                {
                    await EncodeThumbAsync(captured, png).ConfigureAwait(false);
                    packData ??= await FlightWeb.CloudSync.EnsureOwnPackAsync(
                        scope, projectId, FlightWeb.DefaultCloudPackName()).ConfigureAwait(false);
                    // Views are reparsed from the cached pack body on each attempt, so a retry
                    // starts from the same list. With 3 views in the pack, the new view is named
                    // "Вид 4" and added last.
                    var views = FlightViewPackCodec.ParseViews(packData.Body);
                    captured.Name = NextCloudViewName(views);
                    views.Add(captured);
                    await FlightWeb.CloudSync.UpdateAsync(scope, packData,
                        FlightViewPackCodec.BuildPack(projectId, views)).ConfigureAwait(false);
                    uploaded = true;
                }
                await FlightWeb.RefreshCloudViewsAsync(scope).ConfigureAwait(false);
            });
        }
        catch (Exception ex)
        {
            // Only failures before RunCloud starts land here: no login, a null capture, or an
            // exception from RequireProjectUniqueId. Failures inside the closure are reported by
            // RunCloudAsync.
            HandleError("AddCloudView", ex, CloudError(ex));
        }
    }

    private void HandleUpdateCloudView(JToken? data)
    {
        try
        {
            EnsureCloudCanEdit();
            var scope = ReadScope(data);
            var packId = ReadPackId(data);
            var index = ReadIndex(data);
            // "tmp" is never uploaded: the name and description are copied from the stored view at
            // the same index before the pack is rebuilt.
            var captured = FlightWeb.CaptureCurrentViewForCloud("tmp", out var png);
            if (captured == null)
            {
                throw new InvalidOperationException(FlightConstants.ERROR_UPDATING_VIEW);
            }
            var projectId = FlightWeb.RequireProjectUniqueId();
            // This closure has no progress flags, so a retry reloads the pack and replaces the
            // same slot again rather than adding a view.
            RunCloud("UpdateCloudView", async () =>
            {
                await EncodeThumbAsync(captured, png).ConfigureAwait(false);
                var packData = await LoadOwnedPackAsync(scope, packId).ConfigureAwait(false);
                var views = FlightViewPackCodec.ParseViews(packData.Body);
                // The index is checked against the cloud pack, not State.Views. ReadIndex returns
                // -1 for a missing or unparseable index, which fails here with
                // ERROR_INVALID_VIEW_INDEX.
                if (index < 0 || index >= views.Count)
                {
                    throw new InvalidOperationException(FlightConstants.ERROR_INVALID_VIEW_INDEX);
                }
                captured.Name = views[index].Name;
                captured.Description = views[index].Description ?? "";
                views[index] = captured;
                await FlightWeb.CloudSync.UpdateAsync(scope, packData,
                    FlightViewPackCodec.BuildPack(projectId, views)).ConfigureAwait(false);
                await FlightWeb.RefreshCloudViewsAsync(scope).ConfigureAwait(false);
            });
        }
        catch (Exception ex)
        {
            HandleError("UpdateCloudView", ex, CloudError(ex));
        }
    }

    private void HandleDeleteCloudView(JToken? data)
    {
        try
        {
            EnsureCloudCanEdit();
            var scope = ReadScope(data);
            var packId = ReadPackId(data);
            var index = ReadIndex(data);
            var projectId = FlightWeb.RequireProjectUniqueId();
            // Kept across attempts, so a retry works from the same pack and does not repeat
            // finished steps.
            CloudProfileDetail? packData = null;
            var adjusted = false;
            var uploaded = false;
            RunCloud("DeleteCloudView", async () =>
            {
                if (!uploaded)
                {
                    // Because packData is cached, a retry reparses the body from before the
                    // delete. With views [A, B, C] and index 1, each attempt removes B and uploads
                    // [A, C], rather than removing C from an already shortened list.
                    packData ??= await LoadOwnedPackAsync(scope, packId).ConfigureAwait(false);
                    var views = FlightViewPackCodec.ParseViews(packData.Body);
                    if (index < 0 || index >= views.Count)
                    {
                        throw new InvalidOperationException(FlightConstants.ERROR_INVALID_VIEW_INDEX);
                    }
                    views.RemoveAt(index);
                    // Storage is told about the deletion before the upload, and the adjusted flag
                    // keeps a retry from telling it twice.
                    if (!adjusted)
                    {
                        Storage?.OnCloudViewDeleted(packId, index);
                        adjusted = true;
                    }
                    await FlightWeb.CloudSync.UpdateAsync(scope, packData,
                        FlightViewPackCodec.BuildPack(projectId, views)).ConfigureAwait(false);
                    uploaded = true;
                }
                await FlightWeb.RefreshCloudViewsAsync(scope).ConfigureAwait(false);
            });
        }
        catch (Exception ex)
        {
            HandleError("DeleteCloudView", ex, CloudError(ex));
        }
    }

    private void HandleRenameCloudView(JToken? data)
    {
        try
        {
            EnsureCloudCanEdit();
            var scope = ReadScope(data);
            var packId = ReadPackId(data);
            var index = ReadIndex(data);
            var name = data?["name"]?.ToString();
            var projectId = FlightWeb.RequireProjectUniqueId();
            RunCloud("RenameCloudView", async () =>
            {
                var packData = await LoadOwnedPackAsync(scope, packId).ConfigureAwait(false);
                var views = FlightViewPackCodec.ParseViews(packData.Body);
                if (index < 0 || index >= views.Count)
                {
                    throw new InvalidOperationException(FlightConstants.ERROR_INVALID_VIEW_INDEX);
                }
                views[index].Name = name;
                await FlightWeb.CloudSync.UpdateAsync(scope, packData,
                    FlightViewPackCodec.BuildPack(projectId, views)).ConfigureAwait(false);
                await FlightWeb.RefreshCloudViewsAsync(scope).ConfigureAwait(false);
            });
        }
        catch (Exception ex)
        {
            HandleError("RenameCloudView", ex, CloudError(ex));
        }
    }

    private void HandleUpdateCloudViewDescription(JToken? data)
    {
        try
        {
            EnsureCloudCanEdit();
            var scope = ReadScope(data);
            var packId = ReadPackId(data);
            var index = ReadIndex(data);
            // A missing description is stored as an empty string.
            var description = data?["description"]?.ToString() ?? "";
            var projectId = FlightWeb.RequireProjectUniqueId();
            RunCloud("UpdateCloudViewDescription", async () =>
            {
                var packData = await LoadOwnedPackAsync(scope, packId).ConfigureAwait(false);
                var views = FlightViewPackCodec.ParseViews(packData.Body);
                if (index < 0 || index >= views.Count)
                {
                    throw new InvalidOperationException(FlightConstants.ERROR_INVALID_VIEW_INDEX);
                }
                views[index].Description = description;
                await FlightWeb.CloudSync.UpdateAsync(scope, packData,
                    FlightViewPackCodec.BuildPack(projectId, views)).ConfigureAwait(false);
                await FlightWeb.RefreshCloudViewsAsync(scope).ConfigureAwait(false);
            });
        }
        catch (Exception ex)
        {
            HandleError("UpdateCloudViewDescription", ex, CloudError(ex));
        }
    }

    private void HandleSetStartView(JToken? data)
    {
        try
        {
            // Without Storage the method returns at once; the finally block still sends job-done.
            if (Storage == null)
            {
                return;
            }
            var source = data?["source"]?.ToString();
            var id = data?["id"]?.ToString();
            // A cloud start view sent without an id gets one built by FlightStartView.CloudId from
            // the pack id and index; other sources keep the id as sent.
            if (string.Equals(source, "cloud", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(id))
            {
                id = FlightStartView.CloudId(ReadPackId(data), ReadIndex(data));
            }
            // Choosing the view that is already the start view clears it, so sending source
            // "cloud" with the same id twice first sets it, then removes it. Source and id are
            // compared ignoring case, and only cloud entries store a scope.
            var current = Storage.GetStartView();
            if (current != null
                && string.Equals(current.Source, source, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                Storage.SetStartView(null, null, null);
            }
            else
            {
                var scope = string.Equals(source, "cloud", StringComparison.OrdinalIgnoreCase) ? ReadScope(data) : null;
                Storage.SetStartView(source, id, scope);
            }
            FlightWeb.SendViewsUpdated();
            // The refresh task is not awaited, so job-done is sent without waiting for it. A
            // failure after its first await is not caught by the catch below.
            FlightWeb.RefreshCloudViewsAsync(FlightWeb.CloudScope);
        }
        catch (Exception ex)
        {
            HandleError("SetStartView", ex, FlightConstants.ERROR_UPDATING_VIEW);
        }
        finally
        {
            FlightWeb.SendMessageJobDone();
        }
    }

    private void HandleApplyCloudView(JToken? data)
    {
        try
        {
            // Applying needs only a login, not ownership, so the pack is loaded with GetAsync
            // instead of LoadOwnedPackAsync.
            if (!FlightWeb.CloudSync.IsLoggedIn)
            {
                throw new InvalidOperationException(FlightConstants.ERROR_CLOUD_LOGIN);
            }
            var scope = ReadScope(data);
            var packId = ReadPackId(data);
            var index = ReadIndex(data);
            RunCloud("ApplyCloudView", async () =>
            {
                var packData = await FlightWeb.CloudSync.GetAsync(scope, packId).ConfigureAwait(false);
                var views = FlightViewPackCodec.ParseViews(packData.Body);
                if (index < 0 || index >= views.Count)
                {
                    throw new InvalidOperationException(FlightConstants.ERROR_INVALID_VIEW_INDEX);
                }
                var view = views[index];
                // After ConfigureAwait(false) the closure can resume off the UI thread, so
                // applying the view is posted back through PostToUi.
                FlightWeb.PostToUi(() =>
                {
                    FlightWeb.ApplyViewState(view);
                });
            });
        }
        catch (Exception ex)
        {
            HandleError("ApplyCloudView", ex, CloudError(ex));
        }
    }

    private void RunCloud(string operation, Func<Task> work)
    {
        // The returned task is discarded, so the handler returns before the cloud work finishes;
        // RunCloudAsync catches every exception thrown by work and reports it itself.
        _ = RunCloudAsync(operation, work);
    }

    /// <summary>
    /// Makes at most two attempts, with no delay between them. An offline-looking failure on
    /// attempt 0 is logged and retried; any other failure, or any failure on attempt 1, ends the
    /// loop. For example, a SocketException followed by success posts job-done, while two
    /// SocketExceptions post ERROR_CLOUD_OFFLINE through HandleError.
    /// </summary>
    private async Task RunCloudAsync(string operation, Func<Task> work)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                await work().ConfigureAwait(false);
                FlightWeb.PostToUi(() =>
                {
                    FlightWeb.SendMessageJobDone();
                });
                return;
            }
            catch (Exception ex) when (attempt == 0 && IsOffline(ex))
            {
                last = ex;
                _logger.Warn(ex, "{0} retry after offline", operation);
            }
            catch (Exception ex)
            {
                last = ex;
                break;
            }
        }
        // Reached only after a break, so last is always set; the error goes through PostToUi, as
        // job-done does on success.
        FlightWeb.PostToUi(() =>
        {
            HandleError(operation, last, CloudError(last));
        });
    }

    private static async Task EncodeThumbAsync(ViewState view, byte[]? png)
    {
        // A capture without image bytes fails the attempt with ERROR_CREATING_VIEW. Otherwise the
        // data URI, encoded on a thread-pool thread, is stored in ScreenshotPath.
        if (png == null || png.Length == 0)
        {
            throw new InvalidOperationException(FlightConstants.ERROR_CREATING_VIEW);
        }
        view.ScreenshotPath = await Task.Run(() =>
            FlightWebPThumb.EncodeDataUri(png, FlightWebPThumb.DefaultMaxEdge, FlightWebPThumb.DefaultQuality)).ConfigureAwait(false);
    }

    private async Task<CloudProfileDetail> LoadOwnedPackAsync(string scope, string? packId)
    {
        // Ownership is checked after loading by comparing the pack's OwnerLogin with the login
        // parsed from the scope; a mismatch stops the edit before anything is uploaded.
        var data = await FlightWeb.CloudSync.GetAsync(scope, packId).ConfigureAwait(false);
        var loginScope = FlightViewCloudSync.ParseSettingsScope(scope);
        if (!FlightViewCloudSync.IsOwner(data.OwnerLogin, loginScope))
        {
            throw new InvalidOperationException(FlightConstants.ERROR_CLOUD_NOT_OWNER);
        }
        return data;
    }

    private void EnsureCloudCanEdit()
    {
        if (!FlightWeb.CloudSync.IsLoggedIn)
        {
            throw new InvalidOperationException(FlightConstants.ERROR_CLOUD_LOGIN);
        }
    }

    private static string ReadScope(JToken? data) => data?["scope"]?.ToString() ?? "personal";

    private static string? ReadPackId(JToken? data) => data?["packId"]?.ToString();

    /// <summary>
    /// Returns -1 for a missing or non-integer index, which the cloud bounds checks reject.
    /// </summary>
    private static int ReadIndex(JToken? data)
    {
        if (data?["index"] != null && int.TryParse(data["index"].ToString(), out var index))
        {
            return index;
        }
        return -1;
    }

    private static string NextCloudViewName(IList<ViewState>? views)
    {
        // Numbers the name from the current count plus one: a null list gives "Вид 1", and three
        // views give "Вид 4".
        var n = (views?.Count ?? 0) + 1;
        return FlightConstants.DEFAULT_VIEW_NAME_PREFIX + n;
    }

    private static bool IsOffline(Exception? ex)
    {
        // Walks the whole InnerException chain, so a SocketException wrapped in another exception
        // still counts. Besides the two exception types, it matches message text ignoring case.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            var msg = cur.Message ?? "";
            if (cur is System.Net.Http.HttpRequestException
                || cur is System.Net.Sockets.SocketException
                || msg.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("No connection", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private static string CloudError(Exception? ex)
    {
        // Checks run in order and the first match wins: offline failures, then "422" or "unknown
        // plugin", then If-Match, ImageSharp or "failed:" texts mapped to the generic error, and
        // cancellation with a timeout suffix. Any other message is shown as-is, so
        // ERROR_CLOUD_NOT_OWNER or ERROR_INVALID_VIEW_INDEX thrown above reach the user unchanged.
        // A null exception or blank message gives ERROR_CLOUD_GENERIC.
        var msg = ex?.Message ?? "";
        if (IsOffline(ex))
        {
            return FlightConstants.ERROR_CLOUD_OFFLINE;
        }
        if (msg.IndexOf("422", StringComparison.Ordinal) >= 0
            || msg.IndexOf("unknown plugin", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return FlightConstants.ERROR_CLOUD_PLUGIN_NOT_READY;
        }
        if (msg.IndexOf("If-Match", StringComparison.OrdinalIgnoreCase) >= 0
            || msg.IndexOf("ifMatch", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return FlightConstants.ERROR_CLOUD_GENERIC;
        }
        if (msg.IndexOf("ImageSharp", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return FlightConstants.ERROR_CLOUD_GENERIC;
        }
        if (ex is OperationCanceledException)
        {
            return FlightConstants.ERROR_CLOUD_GENERIC + " (таймаут)";
        }
        if (msg.IndexOf("failed:", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return FlightConstants.ERROR_CLOUD_GENERIC;
        }
        return string.IsNullOrWhiteSpace(msg) ? FlightConstants.ERROR_CLOUD_GENERIC : msg;
    }
}
