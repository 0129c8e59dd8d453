/*
 * Connects the object manager's web UI to the stored session settings. Message handlers read
 * view-mode and column-template requests, write the chosen values through _config.SetValues, and
 * send results back with SendMessage. Column templates live either in the local _columnTemplates
 * store or, for non-local scopes, behind the lazily created ColumnCloud object. Those cloud calls
 * run as discarded async tasks that report through SendOmNotify and end with SendMessageJobDone in
 * a finally block. Applying or saving a template stores a cloned column array, the template id and
 * the scope, tells the UI, then rebuilds the table for the project or the current selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using Velveren.Geometry;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace RenteVo.ObjectManager
{
	public partial class ObjectManagerWeb : WebForm
	{
		private string _fullReloadReason;
		private ObjectManagerColumnCloudSync _columnCloud;

		/// <summary>
		/// Created on first access and reused afterwards; it is built over the same
		/// _columnTemplates store that the local-scope handlers read and write.
		/// </summary>
		private ObjectManagerColumnCloudSync ColumnCloud => _columnCloud ??= new ObjectManagerColumnCloudSync(_columnTemplates);

		private const int MaxSelectionPropertyScan = 100;

		private const string PluginToolId = "ObjectManager";
		private const string PluginUiPath = "UI/html/objectmanager.html";
		private const string ObjectManagerTitle = "Менеджер объектов";
		private Handling _handling;
		private bool _tableScopeProject;
		private static ObjectManagerWeb _instance;
		private bool _selSendPending;
		private string _selSendReason;
		private int _selRev;

		private void SendSessionSettings()
		{
			// The task is discarded. SendSessionSettingsAsync catches and logs every exception
			// itself, so none escapes unobserved.
			_ = SendSessionSettingsAsync();
		}

		private async Task SendSessionSettingsAsync()
		{
			try
			{
				// Migration and the logged-out scope reset both run before cfg is read below.
				EnsureColumnTemplatesMigrated();
				ResetCloudColumnScopeIfLoggedOut();
				var cfg = _config.ConfigObject;
				var rawMode = cfg?.viewMode;
				// Legacy single-value modes still steer the defaults. A stored viewMode of
				// "analysis" hides the table when tableVisible was never saved, and "schema" shows
				// the schema panel when schemaVisible was never saved. Any other mode leaves the
				// table shown and the schema hidden.
				var legacyAnalysis = string.Equals(rawMode, "analysis", StringComparison.OrdinalIgnoreCase);
				var legacySchema = string.Equals(rawMode, "schema", StringComparison.OrdinalIgnoreCase);
				var viewMode = NormalizeViewMode(rawMode);
				var templateScope = NormalizeTemplateScope(cfg?.columnTemplateScope);
				var selectedTemplateId = cfg?.selectedColumnTemplateId;
				// In local scope a blank selection falls back to the default template id. In cloud
				// scopes it stays blank and is sent as an empty string.
				if (string.IsNullOrWhiteSpace(selectedTemplateId) && templateScope == "local")
					selectedTemplateId = "om-columns-default";
				SendMessage("SessionSettings", new
				{
					viewMode,
					numeratorVisible = cfg?.numeratorVisible ?? true,
					numeratorOverlayEnabled = cfg?.numeratorOverlayEnabled ?? false,
					tableVisible = cfg?.tableVisible ?? !legacyAnalysis,
					analysisVisible = cfg?.analysisVisible ?? true,
					schemaVisible = cfg?.schemaVisible ?? legacySchema,
					graphKind = NormalizeGraphKind(cfg?.graphKind),
					graphFullCondensed = cfg?.graphFullCondensed ?? false,
					selectedColumnTemplateId = selectedTemplateId ?? "",
					columnTemplateScope = templateScope,
					ziggurat = ColumnCloud.GetSessionStatus()
				});
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "SendSessionSettings failed");
			}
		}

		private void ResetCloudColumnScopeIfLoggedOut()
		{
			// Cloud scopes are kept only while logged in. When logged out, a stored scope that is
			// not already local is rewritten to "local"; a local scope causes no write.
			if (ColumnCloud.IsLoggedIn)
				return;
			var cfg = _config.ConfigObject;
			if (NormalizeTemplateScope(cfg?.columnTemplateScope) == "local")
				return;
			_config.SetValues(new Dictionary<string, object>
			{
				["columnTemplateScope"] = "local"
			});
		}

		private async Task RefreshZigguratOrganizationsForUiAsync()
		{
			try
			{
				// Organizations are refreshed only for a logged-in session. A failure is logged at
				// debug level and the caller goes on with whatever session status ColumnCloud
				// already holds.
				if (ColumnCloud.IsLoggedIn)
					await ZigguratDesktopSession.Instance.RefreshOrganizationsFromApiAsync();
			}
			catch (Exception ex)
			{
				_logger.Debug(ex, "ObjectManager: organizations refresh before session push");
			}
		}

		private void HandleSetViewMode(object data)
		{
			string mode = null;
			bool? numeratorVisible = null;
			bool? tableVisible = null;
			bool? analysisVisible = null;
			bool? schemaVisible = null;
			string graphKind = null;
			bool? graphFullCondensed = null;
			// Accepts three shapes: a parsed JObject, a string holding JSON (possibly wrapped in
			// quotes), or a bare mode string.
			if (data is JObject jobj)
			{
				mode = (jobj["viewMode"] ?? jobj["ViewMode"])?.ToString();
				numeratorVisible = ReadBool(jobj, "numeratorVisible", "NumeratorVisible");
				tableVisible = ReadBool(jobj, "tableVisible", "TableVisible");
				analysisVisible = ReadBool(jobj, "analysisVisible", "AnalysisVisible");
				schemaVisible = ReadBool(jobj, "schemaVisible", "SchemaVisible");
				graphKind = (jobj["graphKind"] ?? jobj["GraphKind"])?.ToString();
				graphFullCondensed = ReadBool(jobj, "graphFullCondensed", "GraphFullCondensed");
			}
			else if (data != null)
			{
				// Surrounding quotes are trimmed, so a JSON-encoded string such as "\"schema\"" is
				// handled like its unquoted content.
				var raw = data.ToString()?.Trim().Trim('"');
				if (raw != null && raw.StartsWith("{"))
				{
					try
					{
						var jo = JObject.Parse(raw);
						mode = jo["viewMode"]?.ToString();
						numeratorVisible = ReadBool(jo, "numeratorVisible", "NumeratorVisible");
						tableVisible = ReadBool(jo, "tableVisible", "TableVisible");
						analysisVisible = ReadBool(jo, "analysisVisible", "AnalysisVisible");
						schemaVisible = ReadBool(jo, "schemaVisible", "SchemaVisible");
						graphKind = (jo["graphKind"] ?? jo["GraphKind"])?.ToString();
						graphFullCondensed = ReadBool(jo, "graphFullCondensed", "GraphFullCondensed");
					}
					catch
					{
						// Text that starts with a brace but is not valid JSON is kept whole as the
						// mode string and normalized below.
						mode = raw;
					}
				}
				else
					mode = raw;
			}

			// Only fields present in the message are written, so a message carrying just
			// tableVisible leaves the other settings untouched. A message with none of them causes
			// no write at all.
			var values = new Dictionary<string, object>();
			if (!string.IsNullOrWhiteSpace(mode))
				values["viewMode"] = NormalizeViewMode(mode);
			if (numeratorVisible.HasValue)
				values["numeratorVisible"] = numeratorVisible.Value;
			if (tableVisible.HasValue)
				values["tableVisible"] = tableVisible.Value;
			if (analysisVisible.HasValue)
				values["analysisVisible"] = analysisVisible.Value;
			if (schemaVisible.HasValue)
				values["schemaVisible"] = schemaVisible.Value;
			if (!string.IsNullOrWhiteSpace(graphKind))
				values["graphKind"] = NormalizeGraphKind(graphKind);
			if (graphFullCondensed.HasValue)
				values["graphFullCondensed"] = graphFullCondensed.Value;
			if (values.Count > 0)
				_config.SetValues(values);
		}

		private static bool? ReadBool(JObject jo, string camel, string pascal)
		{
			// The camelCase key wins when both spellings are present. A key holding JSON null also
			// yields null: the token exists but converts to no value.
			if (jo[camel] != null)
				return jo.Value<bool?>(camel);
			if (jo[pascal] != null)
				return jo.Value<bool?>(pascal);
			return null;
		}

		private void EnsureColumnTemplatesMigrated()
		{
			// Session columns stored as JSON text are handed to EnsureMigratedFromSessionColumns.
			// Text that does not parse is ignored, and null is passed instead.
			var elem = _config.GetElementJson("Forms.ObjectManagerWeb.Columns");
			JArray sessionCols = null;
			if (!string.IsNullOrWhiteSpace(elem))
			{
				try { sessionCols = JArray.Parse(elem); }
				catch { }
			}
			_columnTemplates.EnsureMigratedFromSessionColumns(sessionCols);
			var cfg = _config.ConfigObject;
			// A non-local scope that is actually set is left alone. A blank scope falls through,
			// and it becomes "local" if a template is picked below.
			if (NormalizeTemplateScope(cfg?.columnTemplateScope) != "local"
				&& !string.IsNullOrWhiteSpace(cfg?.columnTemplateScope))
				return;
			var templates = _columnTemplates.GetAll();
			var selected = cfg?.selectedColumnTemplateId;
			// An existing selection is kept when it still matches a template id, compared
			// case-insensitively.
			if (!string.IsNullOrWhiteSpace(selected) && templates.Any(t =>
				    t != null && string.Equals(t.Id, selected, StringComparison.OrdinalIgnoreCase)))
				return;

			// Otherwise the default template is preferred, then the first non-null template. With
			// an empty store nothing is written.
			var pick = templates.FirstOrDefault(t =>
				           t != null && string.Equals(t.Id, "om-columns-default", StringComparison.OrdinalIgnoreCase))
			           ?? templates.FirstOrDefault(t => t != null);
			if (pick == null)
				return;
			_config.SetValues(new Dictionary<string, object>
			{
				["selectedColumnTemplateId"] = pick.Id,
				["columnTemplateScope"] = "local"
			});
		}

		private void HandleListColumnTemplates(JToken data)
		{
			_ = ListColumnTemplatesAsync(data);
		}

		private async Task ListColumnTemplatesAsync(JToken data)
		{
			EnsureColumnTemplatesMigrated();
			// Organizations are refreshed before the session status is read, so the status sent
			// with the list is taken after that refresh.
			await RefreshZigguratOrganizationsForUiAsync();
			var ziggurat = ColumnCloud.GetSessionStatus();
			// A scope in the request overrides the stored scope; the stored value is only the
			// fallback.
			var scope = NormalizeTemplateScope(data?["scope"]?.ToString()
				?? _config.ConfigObject?.columnTemplateScope);
			if (scope == "local")
			{
				// Templates that carry a CloudProfileId are skipped, so the local list shows only
				// entries without one. They are ordered by name, ignoring case in the current
				// culture, and each columns array is cloned before sending.
				var arr = new JArray(_columnTemplates.GetAll()
					.Where(t => string.IsNullOrWhiteSpace(t.CloudProfileId))
					.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
					.Select(t => new JObject
					{
						["id"] = t.Id,
						["name"] = t.Name,
						["source"] = "local",
						["columns"] = LocalColumnTemplateProvider.CloneColumns(t.Columns)
					}));
				SendMessage("ColumnTemplatesList", new
				{
					scope,
					templates = arr,
					selectedColumnTemplateId = _config.ConfigObject?.selectedColumnTemplateId ?? "",
					ziggurat
				});
				return;
			}

			// ConfigureAwait(true) keeps the continuation on the captured context, so SendMessage
			// and the config writes after each await run back on the thread that started the call.
			await ListCloudColumnTemplatesAsync(scope, ziggurat).ConfigureAwait(true);
		}

		private async Task ListCloudColumnTemplatesAsync(string scope, JObject ziggurat = null)
		{
			try
			{
				var list = await ColumnCloud.ListCloudAsync(scope).ConfigureAwait(true);
				var selected = _config.ConfigObject?.selectedColumnTemplateId ?? "";
				// A stored selection that is not in this cloud list is sent as blank, for example
				// a local id left over after switching to a cloud scope.
				if (!list.Any(t => string.Equals((string)t["id"], selected, StringComparison.OrdinalIgnoreCase)))
					selected = "";
				SendMessage("ColumnTemplatesList", new
				{
					scope,
					templates = list,
					selectedColumnTemplateId = selected,
					ziggurat = ziggurat ?? ColumnCloud.GetSessionStatus()
				});
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "ListCloudColumnTemplates");
				SendOmNotify("Шаблоны колонок", "warning", new List<string> { ex.Message });
			}
			finally
			{
				// Runs on success and on failure alike, so each cloud list request ends with one
				// job-done message.
				SendMessageJobDone();
			}
		}

		private void HandleApplyColumnTemplate(JToken data, ref bool successResult, List<string> resultMessage)
		{
			var scope = NormalizeTemplateScope(data?["scope"]?.ToString());
			var id = data?["id"]?.ToString();
			if (string.IsNullOrWhiteSpace(id))
			{
				successResult = false;
				resultMessage.Add("Не выбран шаблон");
				return;
			}

			// Columns sent inline take precedence over a stored lookup, whatever the scope, and
			// need no cloud call. A columns token that is not an array is converted with
			// JArray.FromObject.
			var inlineCols = data?["columns"] as JArray
				?? (data?["columns"] != null ? JArray.FromObject(data["columns"]) : null);
			if (inlineCols != null)
			{
				var label = data?["name"]?.ToString();
				ApplyColumnsToSession(inlineCols, id, scope);
				resultMessage.Add(string.IsNullOrWhiteSpace(label)
					? "Шаблон применён"
					: $"Применён шаблон «{label}»");
				return;
			}

			if (scope == "local")
			{
				var tpl = _columnTemplates.GetById(id);
				if (tpl == null)
				{
					successResult = false;
					resultMessage.Add("Шаблон не найден");
					return;
				}
				ApplyColumnsToSession(tpl.Columns, id, scope);
				resultMessage.Add($"Применён шаблон «{tpl.Name}»");
				return;
			}

			// Cloud apply returns at once without adding to resultMessage. The outcome arrives
			// later through SendOmNotify and SendMessageJobDone.
			_ = ApplyCloudColumnTemplateAsync(id, scope);
		}

		private void HandleLoadColumnTemplateBody(JToken data, ref bool successResult, List<string> resultMessage, out bool asyncOwnsJobDone)
		{
			// Set to true only on the cloud path, whose async loader sends SendMessageJobDone
			// itself in its finally block; every synchronous path leaves it false.
			asyncOwnsJobDone = false;
			var scope = NormalizeTemplateScope(data?["scope"]?.ToString());
			var id = data?["id"]?.ToString();
			if (string.IsNullOrWhiteSpace(id))
			{
				successResult = false;
				resultMessage.Add("Не выбран шаблон");
				return;
			}

			if (scope == "local")
			{
				var tpl = _columnTemplates.GetById(id);
				if (tpl == null)
				{
					successResult = false;
					resultMessage.Add("Шаблон не найден");
					return;
				}
				SendMessage("ColumnTemplateBody", new
				{
					id = tpl.Id,
					name = tpl.Name,
					scope,
					columns = LocalColumnTemplateProvider.CloneColumns(tpl.Columns)
				});
				return;
			}

			asyncOwnsJobDone = true;
			_ = LoadCloudColumnTemplateBodyAsync(id, scope);
		}

		private async Task LoadCloudColumnTemplateBodyAsync(string id, string scope)
		{
			try
			{
				var (columns, displayName) = await ColumnCloud.LoadCloudColumnsAsync(id, scope).ConfigureAwait(true);
				SendMessage("ColumnTemplateBody", new
				{
					id,
					name = displayName,
					scope,
					columns = LocalColumnTemplateProvider.CloneColumns(columns)
				});
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "LoadCloudColumnTemplateBody");
				SendOmNotify("Шаблоны колонок", "warning", new List<string> { ex.Message });
			}
			finally
			{
				SendMessageJobDone();
			}
		}

		private async Task ApplyCloudColumnTemplateAsync(string id, string scope)
		{
			try
			{
				var (columns, displayName) = await ColumnCloud.LoadCloudColumnsAsync(id, scope).ConfigureAwait(true);
				ApplyColumnsToSession(columns, id, scope);
				SendOmNotify("Шаблоны колонок", "body", new List<string> { $"Применён шаблон «{displayName}»" });
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "ApplyCloudColumnTemplate");
				SendOmNotify("Шаблоны колонок", "warning", new List<string> { ex.Message });
			}
			finally
			{
				SendMessageJobDone();
			}
		}

		private void ApplyColumnsToSession(JArray columns, string templateId, string scope)
		{
			// The cloned array is both stored and sent, so session and UI receive the same column
			// list. A null templateId is written as an empty string.
			var copy = LocalColumnTemplateProvider.CloneColumns(columns);
			_config.SetValues(new Dictionary<string, object>
			{
				["Forms.ObjectManagerWeb.Columns"] = copy,
				["selectedColumnTemplateId"] = templateId ?? "",
				["columnTemplateScope"] = NormalizeTemplateScope(scope)
			});
			SendMessage("ColumnsUpdated", new
			{
				columns = copy,
				selectedColumnTemplateId = templateId ?? "",
				columnTemplateScope = NormalizeTemplateScope(scope)
			});
			// The table is rebuilt last, after the new columns and selection have been stored.
			RebuildTableAfterColumnChange();
		}

		private void RebuildTableAfterColumnChange()
		{
			// Project scope reloads every project mesh. Otherwise only the current selection is
			// pushed, and with no _handling an empty list is pushed.
			if (_tableScopeProject)
			{
				LoadProjectMeshesToTable();
				return;
			}

			var sel = _handling?.selectedMeshes.ToList() ?? new List<Mesh>();
			PushMeshesToUi(sel, "selection");
		}

		private void HandleSaveColumnTemplate(JToken data, ref bool successResult, List<string> resultMessage)
		{
			var scope = NormalizeTemplateScope(data?["scope"]?.ToString());
			var id = data?["id"]?.ToString();
			var name = data?["name"]?.ToString();
			var cols = data?["columns"] as JArray
				?? (data?["columns"] != null ? JArray.FromObject(data["columns"]) : null);
			if (cols == null)
			{
				successResult = false;
				resultMessage.Add("Нет колонок для сохранения");
				return;
			}

			if (scope == "local")
			{
				ColumnTemplate tpl;
				// A blank id creates a new local template, and any other id updates that template.
				// An unknown id reports not found without touching the session.
				if (string.IsNullOrWhiteSpace(id))
				{
					tpl = _columnTemplates.Add(name, cols);
					resultMessage.Add($"Создан шаблон «{tpl.Name}»");
				}
				else
				{
					tpl = _columnTemplates.Update(id, name, cols);
					if (tpl == null)
					{
						successResult = false;
						resultMessage.Add("Шаблон не найден");
						return;
					}
					resultMessage.Add($"Обновлён шаблон «{tpl.Name}»");
				}

				// The saved template becomes the active one before ColumnTemplateSaved is sent.
				ApplyColumnsToSession(tpl.Columns, tpl.Id, "local");
				SendMessage("ColumnTemplateSaved", new
				{
					id = tpl.Id,
					name = tpl.Name,
					scope = "local",
					columns = LocalColumnTemplateProvider.CloneColumns(tpl.Columns)
				});
				return;
			}

			_ = SaveCloudColumnTemplateAsync(scope, id, name, cols);
		}

		private async Task SaveCloudColumnTemplateAsync(string scope, string id, string name, JArray columns)
		{
			try
			{
				JObject saved;
				if (string.IsNullOrWhiteSpace(id))
				{
					saved = await ColumnCloud.CreateCloudAsync(scope, name, columns).ConfigureAwait(true);
					SendOmNotify("Шаблоны колонок", "body", new List<string> { $"Создан облачный шаблон «{saved["name"]}»" });
				}
				else
				{
					await ColumnCloud.SaveCloudAsync(id, scope, name, columns).ConfigureAwait(true);
					// An update gets no body from SaveCloudAsync here, so the reply is built from
					// the request's id, name and scope.
					saved = new JObject { ["id"] = id, ["name"] = name, ["scope"] = scope };
					SendOmNotify("Шаблоны колонок", "body", new List<string> { $"Обновлён облачный шаблон «{name}»" });
				}

				// Falls back to the request id, then to an empty string, when the returned object
				// has no id.
				var savedId = saved["id"]?.ToString() ?? id ?? "";
				ApplyColumnsToSession(columns, savedId, scope);
				SendMessage("ColumnTemplateSaved", saved);
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "SaveCloudColumnTemplate");
				SendOmNotify("Шаблоны колонок", "warning", new List<string> { ex.Message });
			}
			finally
			{
				SendMessageJobDone();
			}
		}

		private void HandleDeleteColumnTemplate(JToken data, ref bool successResult, List<string> resultMessage)
		{
			var scope = NormalizeTemplateScope(data?["scope"]?.ToString());
			var id = data?["id"]?.ToString();
			if (string.IsNullOrWhiteSpace(id))
			{
				successResult = false;
				resultMessage.Add("Не выбран шаблон");
				return;
			}

			if (scope == "local")
			{
				// Local deletion only removes the template; the stored selection and session
				// columns are not changed here.
				if (!_columnTemplates.Delete(id))
				{
					successResult = false;
					resultMessage.Add("Шаблон не найден");
					return;
				}
				resultMessage.Add("Шаблон удалён");
				return;
			}

			_ = DeleteCloudColumnTemplateAsync(id, scope);
		}

		private async Task DeleteCloudColumnTemplateAsync(string id, string scope)
		{
			try
			{
				await ColumnCloud.DeleteCloudAsync(id, scope).ConfigureAwait(true);
				SendOmNotify("Шаблоны колонок", "body", new List<string> { "Облачный шаблон удалён" });
				// ColumnTemplateDeleted is sent only after the cloud call succeeds. On failure the
				// exception message is shown instead.
				SendMessage("ColumnTemplateDeleted", new { id, scope });
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "DeleteCloudColumnTemplate");
				SendOmNotify("Шаблоны колонок", "warning", new List<string> { ex.Message });
			}
			finally
			{
				SendMessageJobDone();
			}
		}

		private void HandleMoveColumnTemplateToCloud(JToken data, ref bool successResult, List<string> resultMessage)
		{
			var id = data?["id"]?.ToString();
			// targetScope takes priority over scope. Moving needs a cloud target, so a target that
			// normalizes to local is refused.
			var targetScope = NormalizeTemplateScope(
				data?["targetScope"]?.ToString() ?? data?["scope"]?.ToString());
			if (string.IsNullOrWhiteSpace(id))
			{
				successResult = false;
				resultMessage.Add("Не выбран шаблон");
				return;
			}

			if (targetScope == "local")
			{
				successResult = false;
				resultMessage.Add("Целевой источник — Личное или Орг");
				return;
			}

			_ = MoveColumnTemplateToCloudAsync(id, targetScope);
		}

		private async Task MoveColumnTemplateToCloudAsync(string id, string targetScope)
		{
			try
			{
				var saved = await ColumnCloud.PushLocalAsync(id, targetScope).ConfigureAwait(true);
				// The selection switches to the cloudProfileId returned by PushLocalAsync and to
				// the scope the response reports, falling back to the requested scope.
				_config.SetValues(new Dictionary<string, object>
				{
					["selectedColumnTemplateId"] = saved["cloudProfileId"]?.ToString() ?? "",
					["columnTemplateScope"] = saved["targetScope"]?.ToString() ?? targetScope
				});
				SendOmNotify("Шаблоны колонок", "body",
					new List<string> { $"Перемещён в {saved["targetScope"]}: «{saved["displayName"]}»" });
				SendMessage("ColumnTemplateMoved", saved);
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "MoveColumnTemplateToCloud");
				SendOmNotify("Шаблоны колонок", "warning", new List<string> { ex.Message });
			}
			finally
			{
				SendMessageJobDone();
			}
		}

		private bool _keepMembersCacheOnce;
		private int _membersMisses;

		private int _portCalls;
		private int _portMisses;

		private const string RouteGrpTitle = "Трасса";

		private bool _ownOpReloaded;
		private bool _reconnectAckPending;
		private System.Windows.Forms.Timer _reconnectFallbackTimer;

		private bool _keepPortCacheOnce;

		private bool _fullReloadPending;
		private const int JournalReloadDebounceMs = 300;
		private const int JournalReloadDebounceCapMs = 1500;
		private const int ReloadDeferMinMs = 300;
		private const int ReloadDeferMaxMs = 500;
		/// <summary>
		/// If every deferral waited between ReloadDeferMinMs and ReloadDeferMaxMs, sixty attempts
		/// would add up to 18 to 30 seconds.
		/// </summary>
		private const int ReloadDeferMaxAttempts = 60;
		private System.Windows.Forms.Timer _fullReloadTimer;
		private int _fullReloadDeferCount;
		private bool _fullReloadStaleWhileHidden;

		private IContainer components;
	}
}
