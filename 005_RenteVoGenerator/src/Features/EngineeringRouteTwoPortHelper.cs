/*
 * Creates an engineering route in a Renga model between two object ports through late-bound
 * (dynamic) calls on the project's EngineeringObjectConnector. TryCreate checks its inputs and
 * opens an undoable operation. It then builds connection parameters for the category's group
 * (pipe, duct or electrical), makes the connection, and applies or rolls back. After that it reads
 * the application's LastError and looks for the new route at either port, then assigns a system
 * style in a second, separate operation. The application's LastError is shared state: it is
 * cleared before each connect call and read after it. Other helpers read a port's allowed
 * categories, guess them from its name, and label flow directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Generator.Infrastructure;
using NLog;
using Renga;

namespace RenteVo.Generator.Features;

/// <summary>
/// Двухпортовое создание инженерной трассы через IEngineeringObjectConnector.
/// Аналог C# ConnectorCreateSystemFromTwoPorts (SDK не экспортирован в Interop).
/// </summary>
internal static class EngineeringRouteTwoPortHelper
{
    /// <summary>
    /// Key of the route parameter that AssignSystemStyle writes the style id into; it is looked up
    /// first as a Guid and then by its string form.
    /// </summary>
    internal static readonly Guid GuidRouteSystemStyleId =
        new("ef1c119d-5ec0-417e-9376-7475f155f018");

    /// <summary>
    /// Millimetre value, the same unit as TryCreate's heightMm and offsetMm.
    /// </summary>
    internal const double DefaultHeightMm = 2400.0;
    internal const double DefaultOffsetMm = -20.0;

    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Chooses which connector factory and which connect method are used; ResolveGroup maps a
    /// SystemCategory onto one of these.
    /// </summary>
    internal enum ConnectionGroup
    {
        Electrical,
        Pipe,
        Duct
    }

    /// <summary>
    /// Returns true only when the operation was applied, LastError is empty afterwards, and a route
    /// was found at one of the two ports or the runtime is legacy. Warnings may be null; when
    /// given, it gets user-facing text for most failures. The category actually used after any
    /// electrical fallback appears only in logs and messages, not in the result.
    /// </summary>
    internal static bool TryCreate(
        Renga.IApplication? app,
        Renga.IProject? project,
        Renga.IModel? model,
        int fromId,
        int fromPort,
        int toId,
        int toPort,
        int systemStyleId,
        Renga.SystemCategory category,
        double heightMm,
        double offsetMm,
        ICollection<string>? warnings,
        bool considerEnclosing = false,
        int lineStyleId = 0)
    {
        if (app == null || project == null || model == null)
        {
            return false;
        }

        // Rejects non-positive object ids, connecting an object to itself, and negative port
        // indices, without adding a warning. Port 0 is allowed.
        if (fromId <= 0 || toId <= 0 || fromId == toId || fromPort < 0 || toPort < 0)
        {
            return false;
        }

        // Второй вызов подряд: операция ещё не закрыта.
        if (project.HasActiveOperation())
        {
            warnings?.Add("Нельзя создать трассу: в проекте уже есть активная операция.");
            return false;
        }

        // Kept separate from the parameter so that the category InvokeConnection may switch to can
        // be logged as the one really used.
        var connectCategory = category;
        // Clears any stale error so that a message left by an earlier call is not read later as
        // this connection's rejection.
        SetLastError(app, string.Empty);
        var operation = project.CreateOperationWithUndo(model.Id);
        if (operation == null)
        {
            warnings?.Add("Не удалось создать операцию для трассы.");
            return false;
        }

        operation.Start();
        // Set only after Apply returns, so the finally block also rolls back when Apply itself
        // throws.
        var operationCompleted = false;
        try
        {
            // Connector lookup failures are thrown as InvalidOperationException and end up in the
            // catch below as a warning.
            var connector = GetEngineeringObjectConnector(project);
            var parameters = CreateConnectionParameters(
                connector,
                connectCategory,
                heightMm,
                offsetMm,
                considerEnclosing,
                lineStyleId);
            connectCategory = InvokeConnection(
                app,
                connector,
                parameters,
                connectCategory,
                fromId,
                fromPort,
                toId,
                toPort,
                warnings);
            operation.Apply();
            operationCompleted = true;
        }
        catch (Exception exception)
        {
            Logger.Warn(
                exception,
                "Two-port route create failed {0}:{1} → {2}:{3}",
                fromId,
                fromPort,
                toId,
                toPort);
            warnings?.Add("Не удалось создать трассу: " + exception.Message);
        }
        finally
        {
            if (!operationCompleted)
            {
                try
                {
                    // Rollback errors are swallowed so that the warning already recorded stays the
                    // reported outcome.
                    operation.Rollback();
                }
                catch
                {
                }
            }
        }

        if (!operationCompleted)
        {
            return false;
        }

        // The connector can reject a connection through LastError without throwing. At this point
        // the operation is already applied, so a rejection returns false with nothing rolled back.
        var createError = GetLastError(app);
        if (!string.IsNullOrWhiteSpace(createError))
        {
            Logger.Warn(
                "Two-port route rejected {0}:{1} → {2}:{3} category={4} lastError='{5}'",
                fromId,
                fromPort,
                toId,
                toPort,
                connectCategory,
                createError);
            warnings?.Add(createError);
            return false;
        }

        var objects = model.GetObjects();
        var routeId = 0;
        // The source port is tried first; if it gives no positive id, the target port is tried.
        // For example, if port 0 of object 12 has no route but port 1 of object 40 does, routeId
        // comes from the second lookup.
        if (!RengaPortRouteHelper.TryGetRouteIdAtPort(objects, fromId, fromPort, out routeId) || routeId <= 0)
        {
            RengaPortRouteHelper.TryGetRouteIdAtPort(objects, toId, toPort, out routeId);
        }

        // On the legacy runtime a missing route is tolerated: TryCreate goes on to return true,
        // and the style step below is skipped because routeId is not positive.
        if (routeId <= 0 && !RengaPortRouteHelper.IsLegacyPortRouteRuntime)
        {
            Logger.Warn(
                "Two-port route was not created {0}:{1} → {2}:{3} category={4} lastError='{5}'",
                fromId,
                fromPort,
                toId,
                toPort,
                connectCategory,
                createError);
            // createError is always empty here because the check above already returned on a
            // non-empty error, so the fixed message is the one added.
            warnings?.Add(
                string.IsNullOrWhiteSpace(createError)
                    ? "Renga не создала трассу: после соединения порт не получил трассу."
                    : createError);
            return false;
        }

        // Runs after the first operation is applied, because AssignSystemStyle does nothing while
        // an operation is still active.
        if (systemStyleId > 0 && routeId > 0)
        {
            AssignSystemStyle(project, model, routeId, systemStyleId);
        }

        return true;
    }

    /// <summary>
    /// Tries SystemStyleManager first, then scans the SystemStyles collection by each item's
    /// dynamic Id. When false is returned, category holds ElectricalOutlets only as a placeholder.
    /// </summary>
    internal static bool TryGetSystemStyleCategory(
        Renga.IProject? project,
        int systemStyleId,
        out Renga.SystemCategory category)
    {
        category = Renga.SystemCategory.ElectricalOutlets;
        if (project == null || systemStyleId <= 0)
        {
            return false;
        }

        try
        {
            var manager = project.SystemStyleManager;
            if (manager != null && manager.Contains(systemStyleId))
            {
                var style = manager.GetSystemStyle(systemStyleId);
                if (style != null)
                {
                    category = style.SystemCategory;
                    return true;
                }
            }
        }
        catch
        {
        }

        // Fallback path, taken when the manager is missing, does not contain the id, or throws.
        try
        {
            var collection = project.SystemStyles;
            if (collection == null)
            {
                return false;
            }

            for (var index = 0; index < collection.Count; index++)
            {
                // A failure on one item skips just that item, so the scan goes on to the rest.
                try
                {
                    dynamic item = collection.GetByIndex(index);
                    if ((int)item.Id != systemStyleId)
                    {
                        continue;
                    }

                    category = (Renga.SystemCategory)item.SystemCategory;
                    return true;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Converts each element of the COM array to int and skips those that fail to convert. When
    /// nothing usable comes back (null, empty, every element failing, or the property throwing), it
    /// falls back to guessing from the port name.
    /// </summary>
    internal static int[] ReadPortAvailableSystemCategories(Renga.IPort? port)
    {
        if (port == null)
        {
            return Array.Empty<int>();
        }

        try
        {
            var raw = port.AvailableSystemCategories;
            if (raw != null && raw.Length > 0)
            {
                var list = new List<int>(raw.Length);
                for (var index = 0; index < raw.Length; index++)
                {
                    try
                    {
                        list.Add(Convert.ToInt32(raw.GetValue(index)));
                    }
                    catch
                    {
                    }
                }

                if (list.Count > 0)
                {
                    return list.ToArray();
                }
            }
        }
        catch
        {
        }

        return InferSystemCategoriesFromPortName(port.Name);
    }

    /// <summary>
    /// An empty category list means "unknown" and is treated as acceptance. For example, with
    /// categories [Sewerage], asking for ColdWater returns false, while a port with no list and no
    /// recognised name returns true.
    /// </summary>
    internal static bool PortAcceptsCategory(Renga.IPort? port, Renga.SystemCategory category)
    {
        var categories = ReadPortAvailableSystemCategories(port);
        if (categories.Length == 0)
        {
            // Куб/гильза Renga часто без AvailableSystemCategories — не блокируем создание.
            return true;
        }

        var value = (int)category;
        for (var index = 0; index < categories.Length; index++)
        {
            if (categories[index] == value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works on the enum member's name by case-insensitive substring search. A name with both "In"
    /// and "Out", or with "Bidirectional" or "Both", is labelled two-way before the
    /// single-direction checks run. Anything unmatched gets the unknown label.
    /// </summary>
    internal static string ToPortDirectionLabel(Renga.FlowDirectionType direction)
    {
        var name = direction.ToString();
        if (name.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "вх/исх";
        }

        if (name.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "вх/исх";
        }

        if (name.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "вход";
        }

        if (name.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "выход";
        }

        return "неизв.";
    }

    /// <summary>
    /// Matches Russian and English keyword stems case-insensitively, and one name can match several
    /// categories. For example, "Hot water heating" matches "hot" and "heating" and yields
    /// [HotWater, Heating]. A name with no matches returns an empty array, which
    /// PortAcceptsCategory treats as accepting everything.
    /// </summary>
    private static int[] InferSystemCategoriesFromPortName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Array.Empty<int>();
        }

        bool Has(string hay, string needle) =>
            hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        var categories = new List<int>(2);
        if (Has(name, "канализац") || Has(name, "sewer") || Has(name, "drainage") || Has(name, "сток"))
        {
            categories.Add((int)Renga.SystemCategory.Sewerage);
        }

        if (Has(name, "ливнев") || Has(name, "storm"))
        {
            categories.Add((int)Renga.SystemCategory.Storm);
        }

        if (Has(name, "холодн") || Has(name, "cold") || Has(name, "хвс"))
        {
            categories.Add((int)Renga.SystemCategory.ColdWater);
        }

        if (Has(name, "горяч") || Has(name, "hot") || Has(name, "гвс"))
        {
            categories.Add((int)Renga.SystemCategory.HotWater);
        }

        if (Has(name, "газ") || Has(name, "gas"))
        {
            categories.Add((int)Renga.SystemCategory.Gas);
        }

        if (Has(name, "отопл") || Has(name, "heating"))
        {
            categories.Add((int)Renga.SystemCategory.Heating);
        }

        if (Has(name, "пожар") || Has(name, "fire"))
        {
            categories.Add((int)Renga.SystemCategory.Fire);
        }

        return categories.Count == 0
            ? Array.Empty<int>()
            : categories.Distinct().ToArray();
    }

    /// <summary>
    /// Decides only by the numeric value of the enum: 14 to 19 inclusive is Duct, 2 to 13 is Pipe,
    /// and everything else (including 0, 1 and anything above 19) is Electrical. For example, a
    /// value of 5 gives Pipe and a value of 20 gives Electrical.
    /// </summary>
    internal static ConnectionGroup ResolveGroup(Renga.SystemCategory category)
    {
        var value = (int)category;
        if (value >= 14 && value <= 19)
        {
            return ConnectionGroup.Duct;
        }

        if (value >= 2 && value <= 13)
        {
            return ConnectionGroup.Pipe;
        }

        return ConnectionGroup.Electrical;
    }

    /// <summary>
    /// Reads the property late-bound. A missing member (binder error), a COM failure or a null
    /// result all become InvalidOperationException, so callers handle only one exception type.
    /// </summary>
    internal static dynamic GetEngineeringObjectConnector(Renga.IProject project)
    {
        try
        {
            dynamic dynProject = project;
            var connector = dynProject.EngineeringObjectConnector;
            if (connector == null)
            {
                throw new InvalidOperationException("EngineeringObjectConnector недоступен.");
            }

            return connector;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException exception)
        {
            throw new InvalidOperationException("EngineeringObjectConnector недоступен или отсутствует член.", exception);
        }
        catch (global::System.Runtime.InteropServices.COMException exception)
        {
            throw new InvalidOperationException("EngineeringObjectConnector недоступен или отсутствует член.", exception);
        }
    }

    /// <summary>
    /// The object returned must be passed to InvokeConnection along with the same category, because
    /// the connect method there is picked by the same ResolveGroup call. For pipe and duct, trunk
    /// and branch get identical height, offset and enclosing flags; electrical has a single set. A
    /// line style is added only when lineStyleId is positive.
    /// </summary>
    internal static dynamic CreateConnectionParameters(
        dynamic connector,
        SystemCategory category,
        double heightMm,
        double offsetMm,
        bool considerEnclosing,
        int lineStyleId)
    {
        switch (ResolveGroup(category))
        {
            case ConnectionGroup.Pipe:
            {
                dynamic parameters = connector.CreatePipeSystemConnectionParameters();
                parameters.HeightMagistral = heightMm;
                parameters.HeightBranch = heightMm;
                parameters.OffsetMagistral = offsetMm;
                parameters.OffsetBranch = offsetMm;
                parameters.ConsiderEnclosingStructuresMagistral = considerEnclosing;
                parameters.ConsiderEnclosingStructuresBranch = considerEnclosing;
                if (lineStyleId > 0)
                {
                    parameters.AddPipeStyleMagistral(lineStyleId, 0);
                    parameters.AddPipeStyleBranch(lineStyleId, 0);
                }

                return parameters;
            }

            case ConnectionGroup.Duct:
            {
                dynamic parameters = connector.CreateDuctSystemConnectionParameters();
                parameters.HeightMagistral = heightMm;
                parameters.HeightBranch = heightMm;
                parameters.OffsetMagistral = offsetMm;
                parameters.OffsetBranch = offsetMm;
                parameters.ConsiderEnclosingStructuresMagistral = considerEnclosing;
                parameters.ConsiderEnclosingStructuresBranch = considerEnclosing;
                if (lineStyleId > 0)
                {
                    parameters.AddDuctStyleMagistral(lineStyleId, 0);
                    parameters.AddDuctStyleBranch(lineStyleId, 0);
                }

                return parameters;
            }

            default:
            {
                dynamic parameters = connector.CreateElectricalSystemConnectionParameters();
                parameters.Height = heightMm;
                parameters.offset = offsetMm;
                parameters.ConsiderEnclosingStructures = considerEnclosing;
                if (lineStyleId > 0)
                {
                    parameters.AddElectricalCircuitLineStyle(lineStyleId);
                }

                return parameters;
            }
        }
    }

    /// <summary>
    /// Returns the category actually connected with. Pipe and duct are tried once. Electrical is
    /// retried once with OtherElectricalSystem when an ElectricalOutlets attempt left an error
    /// containing the quoted rejection text. LastError is cleared before each attempt, so
    /// TryCreate's later read reflects only the last attempt.
    /// </summary>
    internal static SystemCategory InvokeConnection(
        Renga.IApplication app,
        dynamic connector,
        dynamic parameters,
        SystemCategory category,
        int fromId,
        int fromPort,
        int toId,
        int toPort,
        ICollection<string>? warnings)
    {
        SetLastError(app, string.Empty);
        switch (ResolveGroup(category))
        {
            case ConnectionGroup.Pipe:
                connector.CreatePipeSystemConnection(
                    parameters,
                    fromId,
                    fromPort,
                    toId,
                    toPort,
                    category);
                break;

            case ConnectionGroup.Duct:
                connector.CreateDuctSystemConnection(
                    parameters,
                    fromId,
                    fromPort,
                    toId,
                    toPort,
                    category);
                break;

            default:
                connector.CreateElectricalSystemConnection(
                    parameters,
                    fromId,
                    fromPort,
                    toId,
                    toPort,
                    category);
                // Read straight after the first electrical attempt to decide whether the fallback
                // applies; an exception thrown by the connector skips this and goes up to
                // TryCreate.
                var electricalError = GetLastError(app);
                if (!string.IsNullOrWhiteSpace(electricalError) &&
                    category == SystemCategory.ElectricalOutlets &&
                    electricalError.IndexOf(
                        "can't be connected in desired system category",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    category = SystemCategory.OtherElectricalSystem;
                    warnings?.Add("Категория сменена на «Прочая электрическая система»: Renga отвергла порт в осветительной цепи.");
                    SetLastError(app, string.Empty);
                    connector.CreateElectricalSystemConnection(
                        parameters,
                        fromId,
                        fromPort,
                        toId,
                        toPort,
                        category);
                }

                break;
        }

        return category;
    }

    /// <summary>
    /// Does nothing, silently, when another operation is active or none can be created. Failures
    /// are only logged and rolled back, and TryCreate's result does not depend on them.
    /// </summary>
    internal static void AssignSystemStyle(
        Renga.IProject project,
        Renga.IModel model,
        int routeId,
        int systemStyleId)
    {
        if (project.HasActiveOperation())
        {
            return;
        }

        var operation = project.CreateOperationWithUndo(model.Id);
        if (operation == null)
        {
            return;
        }

        operation.Start();
        var completed = false;
        try
        {
            // When the route or a writable parameter is not found, nothing is written, yet the
            // operation is still applied and counted as completed.
            var route = model.GetObjects()?.GetById(routeId);
            if (route != null)
            {
                var container = route.GetParameters();
                IParameter? parameter = null;
                try
                {
                    parameter = container?.Get(GuidRouteSystemStyleId);
                }
                catch
                {
                }

                if (parameter == null)
                {
                    try
                    {
                        // Second lookup by the Guid's string form, used when the Guid overload
                        // throws or returns null.
                        parameter = container?.GetS(GuidRouteSystemStyleId.ToString());
                    }
                    catch
                    {
                    }
                }

                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.SetIntValue(systemStyleId);
                }
            }

            operation.Apply();
            completed = true;
        }
        catch (Exception exception)
        {
            Logger.Warn(exception, "SystemStyle assign failed route={0} style={1}", routeId, systemStyleId);
        }
        finally
        {
            if (!completed)
            {
                try
                {
                    operation.Rollback();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Late-bound write with every failure swallowed, including a null app, so clearing the error
    /// can never stop a connection attempt.
    /// </summary>
    private static void SetLastError(Renga.IApplication? app, string value)
    {
        try
        {
            dynamic dynApp = app;
            dynApp.LastError = value ?? string.Empty;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns an empty string when the read fails or the value is null, so callers cannot tell a
    /// failed read from "no error".
    /// </summary>
    private static string GetLastError(Renga.IApplication? app)
    {
        try
        {
            dynamic dynApp = app;
            return (string)dynApp.LastError ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
