/*
 * Renders a PropertyTemplate against one ObjectInfo into two strings: display text and a formula
 * built from item ids. Execute runs the enabled rows in Order. For each row, ExecuteRow has
 * ParsePath split the SourcePath into typed Property, Parameter and Entity parts, and
 * GetValueByPath resolves them against the object's own properties and parameters or walks its
 * referenced entities, appending the id of each matched item to a shared list. A found value is
 * wrapped in the row's prefix and postfix for the text, and the collected ids, joined and braced,
 * are wrapped the same way for the formula. CheckForWarnings re-resolves paths to flag levels and
 * unnamed parameters, and GetSourceOptions lists selectable paths in the prefixed syntax ParsePath
 * reads.
 */
using NLog;

namespace RenteVo.Modules.PropertyConstructor;

/// <summary>
/// Выполняет шаблон на основе данных объекта
/// </summary>
internal class TemplateExecutor
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Выполняет шаблон для объекта и возвращает результат
    /// </summary>
    public TemplateExecutionResult Execute(PropertyTemplate template, ObjectInfo objectInfo)
    {
        // The id and name are filled before the null checks, falling back to 0 and an empty
        // string, so even a failed result carries them. Success starts true and is cleared only on
        // failure.
        var result = new TemplateExecutionResult
        {
            ObjectId = objectInfo?.Id ?? 0,
            ObjectName = objectInfo?.Name ?? string.Empty,
            Success = true,
            RowResults = new List<TemplateRowResult>()
        };

        // On a missing template or object the method returns early with no row results, and
        // ResultValue and FormulaValue are left unset.
        if (template == null)
        {
            result.Success = false;
            result.ErrorMessage = "Шаблон не указан";
            return result;
        }

        if (objectInfo == null)
        {
            result.Success = false;
            result.ErrorMessage = "Объект не указан";
            return result;
        }

        // ExecuteRow catches its own failures, so this catch covers the rest, such as a null Rows
        // list or an error in CheckForWarnings. It marks the whole result failed but keeps the row
        // results gathered so far.
        try
        {
            var resultParts = new List<string>();
            var formulaParts = new List<string>();

            // Disabled rows are skipped and get no row result. OrderBy is stable, so rows with
            // equal Order keep their list order: A(Order 1), B(Order 0, disabled), C(Order 0) run
            // as C then A.
            foreach (var row in template.Rows.Where(r => r.Enabled).OrderBy(r => r.Order).ToList())
            {
                var rowResult = ExecuteRow(row, objectInfo);
                result.RowResults.Add(rowResult);

                // Parts are concatenated with nothing between them, so any spacing must come from
                // prefixes or postfixes. For example, a first row with prefix "No " and value "12"
                // and a second row with prefix " / " and value "3" give "No 12 / 3".
                if (rowResult.Found && !string.IsNullOrEmpty(rowResult.FormattedValue))
                {
                    resultParts.Add(rowResult.FormattedValue);
                }

                // Построение формулы с Prefix и Postfix только для части с найденным значением
                if (rowResult.Found && !string.IsNullOrEmpty(rowResult.GuidPath))
                {
                    var formulaPart = new System.Text.StringBuilder();
                    
                    // Сначала Prefix
                    if (!string.IsNullOrEmpty(row.Prefix))
                    {
                        formulaPart.Append(row.Prefix);
                    }
                    
                    // Затем найденное значение
                    formulaPart.Append("{");
                    formulaPart.Append(rowResult.GuidPath);
                    formulaPart.Append("}");
                    
                    // И в конце Postfix
                    if (!string.IsNullOrEmpty(row.Postfix))
                    {
                        formulaPart.Append(row.Postfix);
                    }
                    
                    formulaParts.Add(formulaPart.ToString());
                }
                
                // Проверка на необработанные источники для отображения предупреждения
                rowResult.Warning = CheckForWarnings(row, objectInfo);
            }

            // When no row produced text, ResultValue is an empty string. The formula falls back to
            // "{}", so FormulaValue is never empty on success.
            result.ResultValue = string.Concat(resultParts);
            result.FormulaValue = formulaParts.Count > 0 ? string.Concat(formulaParts) : "{}";
            _logger.Debug($"Template executed for object {objectInfo.Id}: '{result.ResultValue}'");
            _logger.Debug($"Formula: '{result.FormulaValue}'");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to execute template for object {objectInfo.Id}");
            result.Success = false;
            result.ErrorMessage = "Ошибка выполнения: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Проверяет источник на неподдерживаемые типы и возвращает предупреждение
    /// </summary>
    private string CheckForWarnings(TemplateRow row, ObjectInfo objectInfo)
    {
        if (string.IsNullOrEmpty(row.SourcePath))
            return null;

        // Проверка на Level
        if (row.SourcePath.IndexOf("Level", StringComparison.OrdinalIgnoreCase) >= 0 ||
            row.SourcePath.IndexOf("Уровень", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Формула не будет работать с уровнем";
        }

        // Проверка на пользовательские параметры
        var parts = ParsePath(row.SourcePath);
        if (parts != null && parts.Count > 0)
        {
            var lastPart = parts.Last();
            if (lastPart.Type == PathPartType.Parameter)
            {
                // Проверяем, является ли параметр пользовательским (невалидным)
                var param = FindParameterByPath(parts, objectInfo);
                if (param != null)
                {
                    // Пользовательский параметр определяется по имени
                    if (param.Name == "Unknown" || string.IsNullOrEmpty(param.Name))
                    {
                        return "Формула не будет работать с пользовательским параметром";
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Находит параметр по пути
    /// </summary>
    private ParameterItem FindParameterByPath(List<PathPart> parts, ObjectInfo objectInfo)
    {
        if (parts == null || parts.Count == 0)
            return null;

        // Определяем корневую сущность: первая часть может быть именем связанной сущности
        if (parts[0].Type == PathPartType.Entity)
        {
            // Because the first part is an Entity, the search starts at index 0 among the object's
            // referenced entities. A null list gives null in the callee.
            return FindParameterInEntities(parts, objectInfo.ReferencedEntities, 0);
        }
        else if (parts.Count == 1)
        {
            // Свойство или параметр самого объекта
            if (parts[0].Type == PathPartType.Parameter)
            {
                return FindParameterByName(parts[0].Name, objectInfo.Parameters);
            }
            return null;
        }
        else
        {
            // Первая часть может быть именем параметра-ссылки на связанную сущность
            if (parts.Count > 1 && parts[1].Type == PathPartType.Entity)
            {
                var firstPart = parts[0];
                var entity = objectInfo.ReferencedEntities?.FirstOrDefault(e =>
                    string.Equals(e.ReferenceParameterName, firstPart.Name, StringComparison.OrdinalIgnoreCase));

                if (entity == null && objectInfo.Parameters != null)
                {
                    var referenceParameter = objectInfo.Parameters.FirstOrDefault(p =>
                        (string.Equals(p.Name, firstPart.Name, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(p.DisplayText, firstPart.Name, StringComparison.OrdinalIgnoreCase)) &&
                        p.IsReference);

                    if (referenceParameter != null && !string.IsNullOrEmpty(referenceParameter.ReferencedEntityType))
                    {
                        entity = objectInfo.ReferencedEntities?.FirstOrDefault(e =>
                            string.Equals(e.EntityType, referenceParameter.ReferencedEntityType, StringComparison.OrdinalIgnoreCase) &&
                            e.Id == referenceParameter.ReferencedEntityId);
                    }
                }

                if (entity != null)
                {
                    // The search resumes at index 1, so the Entity part there must match this
                    // entity's EntityType or Name, or the result is null.
                    return FindParameterInEntities(parts, new List<ReferencedEntity> { entity }, 1);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Рекурсивно ищет параметр с учетом вложенных ссылок
    /// </summary>
    private ParameterItem FindParameterInEntities(List<PathPart> parts, List<ReferencedEntity> entities, int partIndex)
    {
        if (entities == null || partIndex >= parts.Count)
            return null;

        var currentPart = parts[partIndex];

        if (currentPart.Type == PathPartType.Entity)
        {
            foreach (var entity in entities)
            {
                if (string.Equals(entity.EntityType, currentPart.Name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entity.Name, currentPart.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (partIndex == parts.Count - 1)
                        return null;

                    return FindParameterInEntities(parts, new List<ReferencedEntity> { entity }, partIndex + 1);
                }
            }
            return null;
        }
        else if (currentPart.Type == PathPartType.Parameter)
        {
            foreach (var entity in entities)
            {
                var param = FindParameterByName(currentPart.Name, entity.Parameters);
                if (param != null)
                    return param;
            }
        }

        return null;
    }

    /// <summary>
    /// Находит параметр по имени
    /// </summary>
    private ParameterItem FindParameterByName(string name, List<ParameterItem> parameters)
    {
        if (parameters == null)
            return null;

        return parameters.FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.DisplayText, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Выполняет одну строку шаблона
    /// </summary>
    private TemplateRowResult ExecuteRow(TemplateRow row, ObjectInfo objectInfo)
    {
        var result = new TemplateRowResult
        {
            RowId = row.Id,
            Label = row.Label,
            SourcePath = row.SourcePath,
            Found = false
        };

        if (string.IsNullOrEmpty(row.SourcePath))
        {
            result.ErrorMessage = "Путь к источнику не указан";
            return result;
        }

        try
        {
            _logger.Debug($"Executing row '{row.Label}' with path: '{row.SourcePath}'");

            var guidParts = new List<string>();
            // guidParts is filled as a side effect while the path is resolved, in root-to-leaf
            // order.
            var rawValue = GetValueByPath(row.SourcePath, row.SourceType, objectInfo, guidParts);
            _logger.Debug($"GetValueByPath returned: '{rawValue}'");

            // Only null means not found. An empty string still sets Found, and if the row has a
            // prefix or postfix it still contributes that text.
            if (rawValue != null)
            {
                // Обработка числовых значений: удаление .0
                rawValue = FormatNumericValue(rawValue);
                
                result.RawValue = rawValue;
                result.Found = true;

                // Применение Prefix и Postfix только к основному значению
                var formattedPart = new System.Text.StringBuilder();
                
                if (!string.IsNullOrEmpty(row.Prefix))
                {
                    formattedPart.Append(row.Prefix);
                }
                
                formattedPart.Append(rawValue);
                
                if (!string.IsNullOrEmpty(row.Postfix))
                {
                    formattedPart.Append(row.Postfix);
                }
                
                result.FormattedValue = formattedPart.ToString();
                
                // Сохраняем путь GUID для формулы (без Prefix/Postfix)
                if (guidParts.Count > 0)
                {
                    // The ids are joined with dots and wrapped in double quotes, so ids X and Y
                    // give "X.Y" in quotes. Without any ids, GuidPath stays null.
                    result.GuidPath = "\"" + string.Join(".", guidParts) + "\"";
                }
            }
            else
            {
                result.ErrorMessage = "Значение не найдено";
            }
        }
        catch (Exception ex)
        {
            // A thrown error becomes this row's message and does not stop the other rows.
            result.ErrorMessage = "Ошибка: " + ex.Message;
            _logger.Warn(ex, $"Failed to execute row {row.Id} with path '{row.SourcePath}'");
        }

        return result;
    }

    /// <summary>
    /// Получает значение по пути с поддержкой многоуровневых ссылок
    /// </summary>
    private string GetValueByPath(string path, string sourceType, ObjectInfo objectInfo, List<string> guidParts = null)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        if (guidParts == null)
            guidParts = new List<string>();

        var parts = ParsePath(path);
        if (parts == null || parts.Count == 0)
            return null;

        var firstPart = parts[0];

        if (firstPart.Type == PathPartType.Entity)
        {
            // The walk starts at index 0 among the object's referenced entities. A null or empty
            // list gives null.
            return GetValueFromReferencedEntities(parts, objectInfo.ReferencedEntities, 0, guidParts);
        }
        else if (parts.Count == 1)
        {
            // A single Entity part would already have been handled above, so only Property and
            // Parameter can resolve here.
            switch (firstPart.Type)
            {
                case PathPartType.Property:
                    return GetPropertyValue(firstPart.Name, objectInfo.Properties, guidParts);
                case PathPartType.Parameter:
                    return GetParameterValue(firstPart.Name, objectInfo.Parameters, guidParts);
                default:
                    return null;
            }
        }
        else
        {
            // This handles a path such as Parameter:Owner.Entity:Person.Property:Name. Here
            // "Owner" is first matched against the entities' ReferenceParameterName, then against
            // an IsReference parameter whose ReferencedEntityType and ReferencedEntityId select
            // the entity.
            if (parts.Count > 1 && parts[1].Type == PathPartType.Entity)
            {
                var entity = objectInfo.ReferencedEntities?.FirstOrDefault(e =>
                    string.Equals(e.ReferenceParameterName, firstPart.Name, StringComparison.OrdinalIgnoreCase));

                ParameterItem referenceParameter = null;
                if (entity == null && objectInfo.Parameters != null)
                {
                    referenceParameter = objectInfo.Parameters.FirstOrDefault(p =>
                        (string.Equals(p.Name, firstPart.Name, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(p.DisplayText, firstPart.Name, StringComparison.OrdinalIgnoreCase)) &&
                        p.IsReference);

                    if (referenceParameter != null && !string.IsNullOrEmpty(referenceParameter.ReferencedEntityType))
                    {
                        entity = objectInfo.ReferencedEntities?.FirstOrDefault(e =>
                            string.Equals(e.EntityType, referenceParameter.ReferencedEntityType, StringComparison.OrdinalIgnoreCase) &&
                            e.Id == referenceParameter.ReferencedEntityId);

                        _logger.Debug($"Found referenced entity by parameter type: {referenceParameter.ReferencedEntityType}, ID: {referenceParameter.ReferencedEntityId}");
                    }
                }
                else if (entity != null && objectInfo.Parameters != null)
                {
                    referenceParameter = objectInfo.Parameters.FirstOrDefault(p =>
                        (string.Equals(p.Name, firstPart.Name, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(p.DisplayText, firstPart.Name, StringComparison.OrdinalIgnoreCase)) &&
                        p.IsReference);
                }

                if (entity == null)
                {
                    _logger.Debug($"Referenced entity not found for parameter '{firstPart.Name}'");
                    return null;
                }

                // Добавляем GUID параметра-ссылки в путь
                if (referenceParameter != null && referenceParameter.Id != Guid.Empty)
                {
                    guidParts.Add(referenceParameter.Id.ToString());
                }

                _logger.Debug($"Found referenced entity: Type={entity.EntityType}, Name={entity.Name}, for parameter '{firstPart.Name}'");
                // The walk resumes at index 1, so that Entity part must match this entity by
                // EntityType or ReferenceParameterName, or match one of its nested references.
                return GetValueFromReferencedEntities(parts, new List<ReferencedEntity> { entity }, 1, guidParts);
            }
            else
            {
                // When the second part is not an Entity, only the first part is resolved and the
                // rest is ignored, so Property:A.Parameter:B returns A's value.
                switch (firstPart.Type)
                {
                    case PathPartType.Property:
                        return GetPropertyValue(firstPart.Name, objectInfo.Properties, guidParts);
                    case PathPartType.Parameter:
                        return GetParameterValue(firstPart.Name, objectInfo.Parameters, guidParts);
                    default:
                        return null;
                }
            }
        }
    }

    /// <summary>
    /// Рекурсивно обходит путь и получает значение с учетом вложенных ссылок
    /// </summary>
    private string GetValueFromReferencedEntities(List<PathPart> parts, List<ReferencedEntity> entities, int partIndex, List<string> guidParts = null)
    {
        if (guidParts == null)
            guidParts = new List<string>();

        _logger.Debug($"GetValueFromReferencedEntities: partIndex={partIndex}, parts.Count={parts.Count}, entities.Count={entities?.Count ?? 0}");

        if (entities == null || entities.Count == 0 || partIndex >= parts.Count)
            return null;

        var currentPart = parts[partIndex];
        _logger.Debug($"Current part: Type={currentPart.Type}, Name='{currentPart.Name}'");

        if (currentPart.Type == PathPartType.Entity)
        {
            // An entity matches at the current level by EntityType or ReferenceParameterName. The
            // fallback below looks one level down into each entity's NestedReferences by
            // EntityType only, and the first hit wins.
            var entity = entities.FirstOrDefault(e =>
                string.Equals(e.EntityType, currentPart.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.ReferenceParameterName, currentPart.Name, StringComparison.OrdinalIgnoreCase));

            // Если сущность не найдена на текущем уровне, ищем во вложенных ссылках
            if (entity == null)
            {
                _logger.Debug($"Entity '{currentPart.Name}' not found at current level, searching in nested...");
                
                foreach (var e in entities)
                {
                    if (e.NestedReferences != null && e.NestedReferences.Count > 0)
                    {
                        entity = e.NestedReferences.FirstOrDefault(ne =>
                            string.Equals(ne.EntityType, currentPart.Name, StringComparison.OrdinalIgnoreCase));
                        if (entity != null)
                        {
                            _logger.Debug($"Found entity '{currentPart.Name}' in nested references of '{e.EntityType}'");
                            break;
                        }
                    }
                }
            }

            if (entity == null)
            {
                _logger.Debug($"Entity '{currentPart.Name}' not found anywhere");
                return null;
            }

            _logger.Debug($"Found entity: Type={entity.EntityType}, Name={entity.Name}");

            // An Entity part at the end yields null, so a valid path must end in a Property or
            // Parameter.
            if (partIndex + 1 >= parts.Count)
            {
                _logger.Debug($"No more parts after entity");
                return null;
            }

            var nextPart = parts[partIndex + 1];
            _logger.Debug($"Next part: Type={nextPart.Type}, Name='{nextPart.Name}'");

            switch (nextPart.Type)
            {
                case PathPartType.Property:
                    return GetPropertyValue(nextPart.Name, entity.Properties, guidParts);
                
                case PathPartType.Parameter:
                    // A Parameter followed by an Entity part is a reference hop. For
                    // Entity:A.Parameter:R.Entity:B.Property:C, step one picks A and adds R's id.
                    // Step two starts at index 2 among A's nested references, picks B and returns
                    // C.
                    if (partIndex + 2 < parts.Count && parts[partIndex + 2].Type == PathPartType.Entity)
                    {
                        _logger.Debug($"Parameter '{nextPart.Name}' is a reference, continuing through Entity...");
                        // Добавляем GUID параметра-ссылки в путь
                        var paramItem = entity.Parameters?.FirstOrDefault(p =>
                            string.Equals(p.Name, nextPart.Name, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.DisplayText, nextPart.Name, StringComparison.OrdinalIgnoreCase));
                        if (paramItem != null && paramItem.Id != Guid.Empty)
                        {
                            guidParts.Add(paramItem.Id.ToString());
                        }
                        return GetValueFromReferencedEntities(parts, entity.NestedReferences, partIndex + 2, guidParts);
                    }
                    // A Parameter with no Entity after it returns its own value, and any later
                    // parts are ignored.
                    return GetParameterValue(nextPart.Name, entity.Parameters, guidParts);
                
                case PathPartType.Entity:
                    // Two Entity parts in a row descend into the nested references without adding
                    // an id, which is how the Entity:X.Entity:Y paths from GetSourceOptions
                    // resolve.
                    return GetValueFromReferencedEntities(parts, entity.NestedReferences, partIndex + 1, guidParts);

                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Получает значение свойства по имени
    /// </summary>
    private string GetPropertyValue(string propertyName, List<PropertyItem> properties, List<string> guidParts = null)
    {
        if (properties == null || string.IsNullOrEmpty(propertyName))
            return null;

        var prop = properties.FirstOrDefault(p =>
            string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));

        if (prop != null && prop.HasValue)
        {
            // Добавляем GUID в путь
            if (guidParts != null && prop.Id != Guid.Empty)
            {
                guidParts.Add(prop.Id.ToString());
            }
            return prop.DisplayValue ?? prop.Value?.ToString();
        }

        return null;
    }

    /// <summary>
    /// Получает значение параметра по имени
    /// </summary>
    private string GetParameterValue(string parameterName, List<ParameterItem> parameters, List<string> guidParts = null)
    {
        if (parameters == null || string.IsNullOrEmpty(parameterName))
            return null;

        var param = parameters.FirstOrDefault(p =>
            string.Equals(p.Name, parameterName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.DisplayText, parameterName, StringComparison.OrdinalIgnoreCase));

        if (param != null)
        {
            // Добавляем GUID в путь
            if (guidParts != null && param.Id != Guid.Empty)
            {
                guidParts.Add(param.Id.ToString());
            }
            return param.DisplayValue ?? param.Value?.ToString();
        }

        return null;
    }

    /// <summary>
    /// Разбирает путь на части
    /// </summary>
    private List<PathPart> ParsePath(string path)
    {
        var result = new List<PathPart>();

        if (string.IsNullOrEmpty(path))
            return result;

        // Разбираем путь на части по разделителю '.'
        
        _logger.Debug($"ParsePath input: '{path}'");
        
        // Необходимо разбить строго только по тем точкам, которые не являются частью охватывающего имени
        // Эвристика: если после точки идет известный префикс, то это новая инструкция.
        // Иначе точка является частью имени объекта, и мы её не разбиваем.
        var breakPoints = new List<int> { 0 };
        
        // The match is case-insensitive. These prefixes must stay in step with the switch below,
        // where "P:" means Property and "Pr:" means Parameter.
        var knownPrefixes = new[] { "Entity:", "Property:", "Parameter:", "Prop:", "Param:", "Ref:", "E:", "P:", "Pr:" };
        
        for (int i = 1; i < path.Length; i++)
        {
            if (path[i - 1] == '.')
            {
                string potentialPrefix = path.Substring(i);
                bool isValidPrefix = false;
                foreach (var kp in knownPrefixes)
                {
                    if (potentialPrefix.StartsWith(kp, StringComparison.OrdinalIgnoreCase))
                    {
                        isValidPrefix = true;
                        break;
                    }
                }
                
                if (isValidPrefix)
                {
                    breakPoints.Add(i);
                }
            }
        }
        
        for (int i = 0; i < breakPoints.Count; i++)
        {
            int start = breakPoints[i];
            // end stops one character before the next break point to drop the separating dot, and
            // the last segment runs to the end of the path.
            int end = (i + 1 < breakPoints.Count) ? breakPoints[i + 1] - 1 : path.Length;
            string item = path.Substring(start, end - start).Trim();
            
            if (!string.IsNullOrEmpty(item))
            {
                // Проверяем, является ли часть явным префиксом (с двоеточием)
                var colonIndex = item.IndexOf(':');
                // Segments with no colon, or a colon at index 0, are dropped, so an unprefixed
                // path like "Area" yields an empty list and the row reports not found. Only the
                // first colon splits, so names may contain later colons.
                if (colonIndex > 0)
                {
                    var prefix = item.Substring(0, colonIndex).Trim();
                    var name = item.Substring(colonIndex + 1).Trim();

                    PathPartType type;
                    switch (prefix.ToLowerInvariant())
                    {
                        case "property":
                        case "prop":
                        case "p":
                            type = PathPartType.Property;
                            break;
                        case "parameter":
                        case "param":
                        case "pr":
                            type = PathPartType.Parameter;
                            break;
                        case "entity":
                        case "ref":
                        case "e":
                            type = PathPartType.Entity;
                            // An Entity with an empty name is dropped, while empty Property and
                            // Parameter names are kept and later fail their lookups.
                            if (string.IsNullOrEmpty(name))
                                continue;
                            break;
                        default:
                            // Because the first segment always starts at 0, "Foo:Bar.Property:X"
                            // drops the Foo part and keeps Property:X.
                            continue; // Неизвестный префикс, пропускаем
                    }

                    result.Add(new PathPart { Type = type, Name = name });
                    _logger.Debug($"ParsePath added part: Type={type}, Name='{name}'");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Получает список доступных источников для данного объекта
    /// </summary>
    public List<SourceOption> GetSourceOptions(ObjectInfo objectInfo)
    {
        var options = new List<SourceOption>();

        if (objectInfo == null)
            return options;

        // Добавление свойств
        if (objectInfo.Properties != null)
        {
            foreach (var prop in objectInfo.Properties.Where(p => p.HasValue))
            {
                options.Add(new SourceOption
                {
                    Path = $"Property:{prop.Name}",
                    DisplayName = prop.Name,
                    SourceType = "Property",
                    Group = "Свойства",
                    Depth = 0
                });
            }
        }

        // Добавление параметров (без параметров-ссылок, которые будут представлены как связанные сущности)
        if (objectInfo.Parameters != null)
        {
            foreach (var param in objectInfo.Parameters.Where(p => !p.IsReference))
            {
                // Используем DisplayText как имя параметра, если Name = "Unknown"
                var paramName = GetEffectiveParameterName(param);
                options.Add(new SourceOption
                {
                    Path = $"Parameter:{paramName}",
                    DisplayName = param.DisplayText ?? param.Name,
                    SourceType = "Parameter",
                    Group = "Параметры",
                    Depth = 0
                });
            }
        }

        // Добавление связанных сущностей с рекурсивным обходом
        if (objectInfo.ReferencedEntities != null)
        {
            foreach (var entity in objectInfo.ReferencedEntities)
            {
                AddEntitySourceOptions(options, entity, "Entity:" + entity.EntityType, entity.EntityType ?? entity.Name, 1);
            }
        }

        return options;
    }

    /// <summary>
    /// Получает эффективное имя параметра (с учетом случая Unknown)
    /// </summary>
    private string GetEffectiveParameterName(ParameterItem param)
    {
        // Если Name = "Unknown", используем DisplayText
        if (!string.IsNullOrEmpty(param.Name) && 
            !string.Equals(param.Name, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return param.Name;
        }
        
        // Используем DisplayText как имя параметра
        if (!string.IsNullOrEmpty(param.DisplayText))
        {
            return param.DisplayText;
        }
        
        return param.Name;
    }

    /// <summary>
    /// Рекурсивно добавляет опции источников для сущности и её вложенных сущностей
    /// </summary>
    private void AddEntitySourceOptions(List<SourceOption> options, ReferencedEntity entity, string pathPrefix, string groupName, int depth)
    {
        if (entity == null || depth > 3)
            return;

        // Свойства сущности
        if (entity.Properties != null)
        {
            foreach (var prop in entity.Properties.Where(p => p.HasValue))
            {
                    options.Add(new SourceOption
                    {
                        Path = $"{pathPrefix}.Property:{prop.Name}",
                        DisplayName = prop.Name,
                        SourceType = "Property",
                        Group = groupName,
                        Depth = depth
                    });
            }
        }

        // Параметры сущности (без параметров-ссылок)
        if (entity.Parameters != null)
        {
            foreach (var param in entity.Parameters.Where(p => !p.IsReference))
            {
                // Используем DisplayText как имя параметра, если Name = "Unknown"
                var paramName = GetEffectiveParameterName(param);
                options.Add(new SourceOption
                {
                    Path = $"{pathPrefix}.Parameter:{paramName}",
                    DisplayName = param.DisplayText ?? param.Name,
                    SourceType = "Parameter",
                    Group = groupName,
                    Depth = depth
                });
            }
        }

        // Вложенные ссылки (рекурсия)
        if (entity.NestedReferences != null)
        {
            foreach (var nestedEntity in entity.NestedReferences)
            {
                var nestedPathPrefix = $"{pathPrefix}.Entity:{nestedEntity.EntityType}";
                var nestedGroupName = $"{groupName} → {nestedEntity.EntityType ?? nestedEntity.Name}";
                AddEntitySourceOptions(options, nestedEntity, nestedPathPrefix, nestedGroupName, depth + 1);
            }
        }
    }

    /// <summary>
    /// Форматирует числовое значение, удаляя .0 в конце только для целых чисел
    /// </summary>
    private string FormatNumericValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Паттерн для числа с опциональным знаком в начале: число с точкой/запятой и нулевой дробной частью в начале
        // Примеры: "3.0 text" -> "3 text", "-5.00 text" -> "-5 text", "123,00" -> "123"
        // Но: "3.5" -> "3.5" (не трогаем не-целые числа)
        var pattern = @"^(-?\d+)[.,]0+(?!\d)(\s*.*)$";
        var match = System.Text.RegularExpressions.Regex.Match(value, pattern);
        
        if (match.Success)
        {
            var numberPart = match.Groups[1].Value;
            var restPart = match.Groups[2].Value;
            return numberPart + restPart;
        }

        return value;
    }

    private enum PathPartType
    {
        Property,
        Parameter,
        Entity
    }

    /// <summary>
    /// Name holds the trimmed text after the first colon of a segment.
    /// </summary>
    private class PathPart
    {
        public PathPartType Type { get; set; }
        public string Name { get; set; }
    }
}
