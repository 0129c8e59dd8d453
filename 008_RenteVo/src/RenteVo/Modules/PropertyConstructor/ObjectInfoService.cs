/*
 * Reads one Renga model object, chosen by ID or as the first selected object, into an ObjectInfo
 * with its properties, parameters, referenced entities and a category. GetObjectInfo gets the
 * project through the injected Modules' Import and looks the object up. BuildObjectInfo then reads
 * the object's properties and parameters. While reading parameters it also collects, into a side
 * list, every reference parameter that holds a positive entity ID. That list drives both the
 * category lookup and ResolveReference, which loads referenced styles or levels with their own
 * properties and parameters and recurses into nested references up to a fixed depth. Public
 * methods catch every exception and return null or an empty list, and the inner readers skip and
 * log only the item that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Renga;
using Velveren.Import.Renga;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Сервис для получения информации об объектах проекта Renga
    /// </summary>
    public class ObjectInfoService
    {
        /// <summary>
        /// Shared logger for the class; failures everywhere in this class are logged here and not
        /// rethrown.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Entry point to the Renga import layer. Every project, selection and style lookup goes
        /// through its Import member, which can be null at call time, so each use is
        /// null-conditional.
        /// </summary>
        private readonly Modules _handling;
        /// <summary>
        /// Top-level references are resolved at depth 1. With a limit of 3, a chain reference,
        /// nested, nested is read, and a fourth-level reference returns null; this also stops
        /// reference cycles.
        /// </summary>
        private const int MAX_REFERENCE_DEPTH = 3;

        public ObjectInfoService(Modules handling)
        {
            // Only _handling is guarded here, so it is never null afterwards; its Import member
            // can still be null and is checked at each use.
            _handling = handling ?? throw new ArgumentNullException(nameof(handling));
        }

        /// <summary>
        /// Получить информацию об объекте по ID
        /// </summary>
        public ObjectInfo GetObjectInfo(int objectId, bool loadReferencedEntities = true)
        {
            // Any exception from the Renga API is logged and turned into null, so callers only
            // have to check for null.
            try
            {
                // The project is fetched on every call and not cached, so the result reflects
                // whatever project is open at that moment.
                var project = _handling.Import?.GetProject();
                if (project == null)
                {
                    _logger.Warn("Project is not available");
                    return null;
                }

                // The lookup searches the model's object collection; an unknown ID yields null,
                // which is logged and returned as null.
                var modelObject = project.Model.GetObjects().GetById(objectId);
                if (modelObject == null)
                {
                    _logger.Warn($"Object with ID {objectId} not found");
                    return null;
                }

                // Passing false skips reference resolution only; the category lookup in
                // BuildObjectInfo still runs.
                return BuildObjectInfo(modelObject, project, loadReferencedEntities);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error getting object info for ID {objectId}");
                return null;
            }
        }

        /// <summary>
        /// Получить информацию о выбранном объекте (текущий выбранный в Renga)
        /// </summary>
        public ObjectInfo GetSelectedObjectInfo()
        {
            try
            {
                var import = _handling.Import;
                if (import == null)
                {
                    _logger.Warn("Import is not available");
                    return null;
                }

                // A null or empty selection is normal and logged at Debug level only.
                var selectedObjects = import.GetSelectedObjects();
                if (selectedObjects == null || selectedObjects.Count == 0)
                {
                    _logger.Debug("No objects selected");
                    return null;
                }

                // Берем первый выбранный объект
                int objectId = selectedObjects[0];
                // Only the first selected ID is used and the others are ignored; references are
                // loaded because the default argument applies.
                return GetObjectInfo(objectId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting selected object info");
                return null;
            }
        }

        /// <summary>
        /// Получить все выбранные ID объектов
        /// </summary>
        public List<int> GetSelectedObjectIds()
        {
            // Never returns null: a missing Import, a null selection or an exception each produce
            // an empty list, so callers can iterate directly.
            try
            {
                var import = _handling.Import;
                if (import == null)
                {
                    return new List<int>();
                }

                return import.GetSelectedObjects() ?? new List<int>();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting selected object IDs");
                return new List<int>();
            }
        }

        /// <summary>
        /// Построить ObjectInfo из IModelObject
        /// </summary>
        private ObjectInfo BuildObjectInfo(IModelObject modelObject, IProject project, bool includeReferences)
        {
            // ObjectType comes from Helper with the "en" argument, and it later serves as the key
            // that picks the category collection.
            var info = new ObjectInfo
            {
                Id = modelObject.Id,
                UniqueId = modelObject.UniqueId,
                Name = modelObject.Name,
                ObjectType = Helper.GetTypeOfModelObject(modelObject, "en"),
                ObjectTypeGuid = modelObject.ObjectTypeS
            };

            // Чтение свойств
            info.Properties = ReadProperties(modelObject, project);

            // Чтение параметров (с собиранием referenced параметров)
            var referenceParams = new List<ParameterItem>();
            // The out list receives only reference parameters with a positive entity ID. The same
            // list is needed by the category step and the resolution loop, so parameters must be
            // read before both.
            info.Parameters = ReadParameters(modelObject, project, out referenceParams);

            // The category is attached whether or not references are requested. This call swallows
            // its own errors, so a failure leaves RstCategoryId and RstCategoryName unset without
            // aborting the build.
            TryAttachRstCategoryToObjectInfo(modelObject, project, info, referenceParams);

            // Разрешение ссылочных параметров
            if (includeReferences)
            {
                // Each reference is resolved on its own at depth 1, and null results are dropped,
                // so ReferencedEntities can hold fewer items than referenceParams.
                foreach (var refParam in referenceParams)
                {
                    var refEntity = ResolveReference(refParam, project, depth: 1);
                    if (refEntity != null)
                    {
                        info.ReferencedEntities.Add(refEntity);
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Fills RstCategoryId and RstCategoryName from the first style reference whose entity
        /// loads as a parameter container, with the object's own parameters as a second source.
        /// </summary>
        private void TryAttachRstCategoryToObjectInfo(IModelObject modelObject, IProject project, ObjectInfo objectInfo, List<ParameterItem> referenceParams)
        {
            try
            {
                // Категории привязаны к стилям, а не к объектам.
                // Ищем первую ссылку на коллекцию стилей (Wall.WallStyle, Slab.SlabStyle и т.д.),
                // у которой ReferencedEntityId указывает на стиль, подходящий под свою коллекцию категорий.
                string categoryCollection = RstStyleCategoryInterop.GetCategoryCollectionForObjectType(objectInfo.ObjectType);
                // Object types that map to no category collection get no category and leave the
                // info unchanged.
                if (string.IsNullOrEmpty(categoryCollection))
                {
                    return;
                }

                // The object's parameter container is handed to the resolver together with the
                // style's parameters.
                var objectParams = modelObject.GetParameters();
                IParameterContainer styleParams = null;
                IEntity styleEntity = null;
                string styleName = null;

                // The parameters are scanned in the order they were read, and the break makes the
                // first usable style win.
                foreach (var rp in referenceParams)
                {
                    if (string.IsNullOrEmpty(rp.CollectionName)) continue;
                    // Reference parameters whose collection maps to no category collection, such
                    // as level references, are not style references and are skipped.
                    if (RstStyleCategoryInterop.GetCategoryCollectionForStyleCollection(rp.CollectionName) == null)
                        continue; // not a style-to-category reference

                    // Zero, negative and missing IDs cannot name a style and are skipped.
                    if (!rp.ReferencedEntityId.HasValue || rp.ReferencedEntityId.Value <= 0) continue;

                    // If the lookup returns null or an entity that is not an IParameterContainer,
                    // the loop moves on to the next reference.
                    var candidate = _handling.Import?.GetStyleEntity(rp.CollectionName, rp.ReferencedEntityId.Value);
                    var candidateContainer = candidate as IParameterContainer;
                    if (candidateContainer != null)
                    {
                        styleParams = candidateContainer;
                        styleEntity = candidate;
                        styleName = candidate.Name;
                        break;
                    }
                }

                int rstCategoryId;
                string rstCategoryName;
                // If no style matched, styleParams, styleEntity and styleName are still null when
                // passed here, and only the object parameters are non-null.
                if (!TryResolveRstCategory(styleParams, objectParams, styleEntity, styleName, categoryCollection, out rstCategoryId, out rstCategoryName))
                {
                    return;
                }

                // Both fields are written only after a successful resolution, so they are either
                // both set or both left as they were.
                objectInfo.RstCategoryId = rstCategoryId;
                objectInfo.RstCategoryName = rstCategoryName;
            }
            catch (Exception ex)
            {
                // Logged at Debug level because a missing category is treated as an ordinary
                // outcome.
                _logger.Debug(ex, "TryAttachRstCategoryToObjectInfo failed");
            }
        }

        /// <summary>
        /// Resolves PlacementRstCategoryId against style parameters and optional object parameters.
        /// Resolves the category's display name from the project collection when possible.
        /// </summary>
        private bool TryResolveRstCategory(IParameterContainer styleParams, IParameterContainer objectParams, IEntity styleEntity, string styleName, string categoryCollection, out int categoryId, out string categoryName)
        {
            // Both outputs are cleared first, so the early false returns leave 0 and null.
            categoryId = 0;
            categoryName = null;
            if (string.IsNullOrEmpty(categoryCollection))
            {
                return false;
            }

            string resolutionMethod;
            // Get the project collection for name resolution
            var projectCategories = RstStyleCategoryInterop.GetProjectCollection(
                _handling.Import?.GetProject(), categoryCollection);

            // Success needs the interop call to return true and the ID to be positive; a resolved
            // ID of 0 or below counts as failure.
            if (!RstStyleCategoryInterop.TryResolveRstCategoryId(
                    styleParams, objectParams, styleEntity, styleName, 0,
                    out categoryId, out resolutionMethod, projectCategories)
                || categoryId <= 0)
            {
                return false;
            }

            string resolvedName = null;
            // The name is looked up through the same style-entity lookup used for styles, with the
            // category collection name. If the ID has no entity or the entity's name is empty, the
            // method returns false even though categoryId already holds the resolved ID, so
            // callers must ignore the outputs on false.
            IEntity resolvedCategory = _handling.Import?.GetStyleEntity(categoryCollection, categoryId);
            if (resolvedCategory != null)
            {
                resolvedName = resolvedCategory.Name;
            }

            if (string.IsNullOrEmpty(resolvedName))
            {
                return false;
            }

            categoryName = resolvedName;
            return true;
        }

        /// <summary>
        /// Чтение свойств объекта
        /// </summary>
        private List<PropertyItem> ReadProperties(IModelObject modelObject, IProject project)
        {
            // A missing container or an exception yields an empty list, never null.
            var properties = new List<PropertyItem>();

            try
            {
                var propertyContainer = modelObject.GetProperties();
                if (propertyContainer == null)
                {
                    return properties;
                }

                // The same container reader is used for style entities in ResolveReference.
                return ReadPropertiesFromContainer(propertyContainer, project);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reading properties");
            }

            return properties;
        }

        /// <summary>
        /// Чтение свойств из контейнера свойств (общий метод для объектов и стилей)
        /// </summary>
        private List<PropertyItem> ReadPropertiesFromContainer(IPropertyContainer propertyContainer, IProject project)
        {
            var properties = new List<PropertyItem>();

            try
            {
                if (propertyContainer == null)
                {
                    return properties;
                }

                // IDs come back as an indexed collection; each ID is turned into its string form
                // for the GetS lookup.
                var propertyIds = propertyContainer.GetIds();
                if (propertyIds == null)
                {
                    return properties;
                }

                // Получаем PropertyManager для enumeration свойств
                var propertyManager = project?.PropertyManager;

                // Each property is read in its own try block, so a bad entry is skipped and logged
                // without losing the rest.
                for (int i = 0; i < propertyIds.Count; i++)
                {
                    try
                    {
                        var propId = propertyIds.Get(i);
                        var prop = propertyContainer.GetS(propId.ToString());
                        
                        if (prop == null)
                            continue;

                        // A null value later gives HasValue false and the display text "-".
                        var value = Helper.GetValueByPropertyType(prop);
                        
                        // Получаем описание enumeration свойства
                        List<string> possibleValues = null;
                        // Option lists are built only for enumeration properties, and only when
                        // the project supplies a PropertyManager.
                        if (propertyManager != null && prop.Type == PropertyType.PropertyType_Enumeration)
                        {
                            try
                            {
                                // Late binding through dynamic. If GetPropertyDescription2 or
                                // GetEnumerationItems is missing at run time, the call throws, the
                                // empty catch below handles it, and possibleValues stays null.
                                dynamic dynamicManager = propertyManager;
                                var propertyDescription = dynamicManager.GetPropertyDescription2(propId);
                                if (propertyDescription != null)
                                {
                                    var enumerationItems = propertyDescription.GetEnumerationItems();
                                    if (enumerationItems != null)
                                    {
                                        possibleValues = new List<string>();
                                        // Each item is stored by its ToString text, and null items
                                        // are skipped.
                                        foreach (var enumItem in enumerationItems)
                                        {
                                            if (enumItem != null)
                                            {
                                                possibleValues.Add(enumItem.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // Если не удалось получить описание, оставляем null
                            }
                        }
                        
                        // TypeName drops the enum prefix, so PropertyType_Length becomes "Length".
                        // Properties are always marked editable here, unlike parameters.
                        var propertyItem = new PropertyItem
                        {
                            Id = propId,
                            Name = prop.Name,
                            TypeName = prop.Type.ToString().Replace("PropertyType_", ""),
                            Value = value,
                            DisplayValue = FormatPropertyValue(value, prop.Type),
                            HasValue = value != null,
                            IsEditable = true,
                            PossibleValues = possibleValues
                        };

                        properties.Add(propertyItem);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, $"Error reading property from container at index {i}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reading properties from container");
            }

            return properties;
        }

        /// <summary>
        /// Чтение параметров объекта
        /// </summary>
        private List<ParameterItem> ReadParameters(IModelObject modelObject, IProject project, out List<ParameterItem> referenceParams)
        {
            // Both the return list and the out list are created before the try, so the caller gets
            // non-null lists even when reading fails.
            var parameters = new List<ParameterItem>();
            referenceParams = new List<ParameterItem>();

            try
            {
                var parameterContainer = modelObject.GetParameters();
                if (parameterContainer == null)
                {
                    return parameters;
                }

                // The caller's list is passed in so the shared reader fills it directly.
                parameters = ReadParametersFromContainer(parameterContainer, referenceParams);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reading parameters");
            }

            return parameters;
        }

        /// <summary>
        /// Чтение параметров из контейнера параметров (общий метод для объектов и стилей)
        /// </summary>
        private List<ParameterItem> ReadParametersFromContainer(IParameterContainer parameterContainer, List<ParameterItem> referenceParams = null)
        {
            var parameters = new List<ParameterItem>();
            
            // A null argument means the caller does not want reference parameters; a local list is
            // filled and then discarded.
            if (referenceParams == null)
            {
                referenceParams = new List<ParameterItem>();
            }

            try
            {
                if (parameterContainer == null)
                {
                    return parameters;
                }

                var parameterIds = parameterContainer.GetIds();
                if (parameterIds == null)
                {
                    return parameters;
                }

                // Each parameter is read in its own try block, so a failing entry is skipped and
                // logged at Debug level.
                for (int i = 0; i < parameterIds.Count; i++)
                {
                    try
                    {
                        var paramId = parameterIds.Get(i);
                        var param = parameterContainer.GetS(paramId.ToString());
                        
                        if (param == null)
                            continue;

                        // "Unknown" is the fallback name, and GetEffectiveParameterName recognises
                        // it later. The display text falls back to this name when the definition
                        // has no text.
                        var paramName = Helper.GetParameterName(paramId) ?? "Unknown";
                        var displayText = param.Definition?.Text ?? paramName;
                        var value = GetParameterValue(param);
                        // Drops the enum prefix, for example ParameterValueType_Double becomes
                        // "Double".
                        var valueType = param.ValueType.ToString().Replace("ParameterValueType_", "");

                        // Проверяем, является ли это ссылочным параметром
                        bool isReference = ReferenceParameterMapping.IsReferenceParameter(paramId);
                        
                        // For reference parameters the tuple's Item1 is stored as CollectionName
                        // and Item2 as ReferencedEntityType; for other parameters it stays null.
                        var collectionInfo = isReference 
                            ? ReferenceParameterMapping.GetCollectionInfo(paramId)
                            : null;

                        // Проверяем, можно ли редактировать параметр
                        // Используем безопасную проверку IsReadOnly
                        bool isEditable = !isReference; // Ссылочные параметры НЕ редактируются
                        // Reference parameters are never editable. For the others, IsReadOnly is
                        // read through dynamic; if the member is missing or not a bool, the
                        // exception is caught and the parameter stays editable.
                        try
                        {
                            // Проверяем свойство IsReadOnly параметра, если оно доступно
                            dynamic dynamicParam = param;
                            if (isEditable && dynamicParam != null && (bool)dynamicParam.IsReadOnly)
                            {
                                isEditable = false;
                            }
                        }
                        catch
                        {
                            // Если свойство недоступно, считаем параметр редактируемым
                        }

                        // Получаем возможные значения для логических параметров
                        List<string> possibleValues = null;
                        // Bool parameters get the same two strings that FormatParameterValue
                        // produces for them.
                        if (param.ValueType == ParameterValueType.ParameterValueType_Bool)
                        {
                            possibleValues = new List<string> { "Да", "Нет" };
                        }

                        // ReferencedEntityId is set only for a reference whose value is boxed as
                        // int. An Int parameter holding 42 gives 42, while a Double or null value
                        // leaves it null.
                        var paramItem = new ParameterItem
                        {
                            Id = paramId,
                            Name = paramName,
                            DisplayText = displayText,
                            ValueType = valueType,
                            Value = value,
                            DisplayValue = FormatParameterValue(value, param.ValueType),
                            IsReference = isReference,
                            ReferencedEntityId = isReference && value is int entityId ? entityId : (int?)null,
                            ReferencedEntityType = collectionInfo?.Item2,
                            CollectionName = collectionInfo?.Item1,
                            IsEditable = isEditable,
                            PossibleValues = possibleValues
                        };

                        parameters.Add(paramItem);

                        // Reference parameters with ID 0 or below still appear in the list but are
                        // not queued for resolution.
                        if (isReference && paramItem.ReferencedEntityId.HasValue && paramItem.ReferencedEntityId.Value > 0)
                        {
                            _logger.Info($"Adding reference parameter to resolve: {paramItem.Name} -> {paramItem.CollectionName}[{paramItem.ReferencedEntityId}]");
                            referenceParams.Add(paramItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, $"Error reading parameter at index {i}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reading parameters from container");
            }

            return parameters;
        }

        /// <summary>
        /// Определение эффективного имени параметра (логика Renga: DisplayText)
        /// </summary>
        private string GetEffectiveParameterName(ParameterItem param)
        {
            // Priority order: Name, unless it is empty or "Unknown" in any case; then DisplayText;
            // otherwise Name as it is, which can still be "Unknown" or empty.
            if (!string.IsNullOrEmpty(param.Name) && !string.Equals(param.Name, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return param.Name;
            }
            
            if (!string.IsNullOrEmpty(param.DisplayText))
            {
                return param.DisplayText;
            }
            
            return param.Name;
        }

        /// <summary>
        /// Разрешение ссылочных параметров (рекурсивно)
        /// </summary>
        private ReferencedEntity ResolveReference(ParameterItem refParam, IProject project, int depth)
        {
            // The depth check runs first, so a call at depth 4 returns null before any lookup.
            if (depth > MAX_REFERENCE_DEPTH)
            {
                _logger.Debug($"Max reference depth {MAX_REFERENCE_DEPTH} reached");
                return null;
            }

            // A reference without an ID or a collection name cannot be looked up.
            if (!refParam.ReferencedEntityId.HasValue || string.IsNullOrEmpty(refParam.CollectionName))
            {
                return null;
            }

            try
            {
                // Обработка уровней через project.Model.GetObjects
                if (ReferenceParameterMapping.IsLevelReference(refParam.Id))
                {
                    // Level references are resolved as model objects instead of through the style
                    // collections.
                    return ResolveLevelReference(refParam, project);
                }

                // Получаем сущность через collection.GetById
                var entity = _handling.Import?.GetStyleEntity(refParam.CollectionName, refParam.ReferencedEntityId.Value);
                if (entity == null)
                {
                    _logger.Debug($"Style entity not found: {refParam.CollectionName}[{refParam.ReferencedEntityId}]");
                    return null;
                }

                // EntityType falls back to the collection name when the mapping gave no entity
                // type.
                var referencedEntity = new ReferencedEntity
                {
                    Id = entity.Id,
                    Name = entity.Name,
                    EntityType = refParam.ReferencedEntityType ?? refParam.CollectionName,
                    CollectionName = refParam.CollectionName,
                    ReferenceParameterName = GetEffectiveParameterName(refParam)
                };
                
                _logger.Debug($"Processing style entity: {referencedEntity.Name} (ID: {referencedEntity.Id}, Type: {referencedEntity.EntityType})");

                // Чтение свойств стиля
                if (entity is IPropertyContainer propertyContainer)
                {
                    // Styles use the same property reader as model objects.
                    referencedEntity.Properties = ReadPropertiesFromContainer(propertyContainer, project);
                    _logger.Debug($"Read {referencedEntity.Properties.Count} properties from style {referencedEntity.Name}");
                }
                else
                {
                    _logger.Debug($"Style {referencedEntity.Name} does not implement IPropertyContainer");
                }

                IEntity styleEntity = entity;

                // Чтение параметров стиля (рекурсивное разрешение вложенных ссылок)
                if (entity is IParameterContainer parameterContainer)
                {
                    // Each entity gets its own list of nested references. Each nested reference is
                    // resolved at depth + 1 and attached only if it resolves.
                    var nestedReferenceParams = new List<ParameterItem>();
                    referencedEntity.Parameters = ReadParametersFromContainer(parameterContainer, nestedReferenceParams);
                    _logger.Debug($"Read {referencedEntity.Parameters.Count} parameters from style {referencedEntity.Name} ({nestedReferenceParams.Count} reference params)");
                    
                    // Рекурсивно разрешаем вложенные ссылки
                    foreach (var nestedRef in nestedReferenceParams)
                    {
                        _logger.Debug($"Processing nested reference: {nestedRef.Name} -> {nestedRef.CollectionName}[{nestedRef.ReferencedEntityId}]");
                        var nestedEntity = ResolveReference(nestedRef, project, depth + 1);
                        if (nestedEntity != null)
                        {
                            referencedEntity.NestedReferences.Add(nestedEntity);
                        }
                    }

                    // A category is attached only to entities that are parameter containers, after
                    // their nested references are processed.
                    TryAttachRstCategoryToStyleEntity(referencedEntity, parameterContainer, styleEntity, refParam.CollectionName);
                }
                else
                {
                    _logger.Debug($"Style {referencedEntity.Name} does not implement IParameterContainer");
                }

                // The entity is returned even if it exposed neither properties nor parameters;
                // those lists then keep whatever ReferencedEntity initialises them to.
                return referencedEntity;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error resolving reference {refParam.CollectionName}[{refParam.ReferencedEntityId}]");
                return null;
            }
        }

        /// <summary>
        /// When the style's collection maps to a category collection, sets RstCategory to a new
        /// ReferencedEntity that carries only the category's ID, name and collection.
        /// </summary>
        private void TryAttachRstCategoryToStyleEntity(ReferencedEntity entity, IParameterContainer styleParams, IEntity styleEntity, string styleCollectionName)
        {
            try
            {
                // If this entity IS a style (e.g. WallStyle), find its category collection.
                var categoryCollection = RstStyleCategoryInterop.GetCategoryCollectionForStyleCollection(styleCollectionName);
                if (string.IsNullOrEmpty(categoryCollection))
                {
                    return;
                }

                int rstCategoryId;
                string categoryName;
                // Object parameters are passed as null, so the style is resolved from its own
                // parameters only.
                if (!TryResolveRstCategory(styleParams, null, styleEntity, entity.Name, categoryCollection, out rstCategoryId, out categoryName))
                {
                    return;
                }

                // The category's own properties and parameters are not read.
                entity.RstCategory = new ReferencedEntity
                {
                    Id = rstCategoryId,
                    Name = categoryName,
                    EntityType = "Category",
                    CollectionName = categoryCollection,
                    ReferenceParameterName = "CategoryId"
                };
            }
            catch (Exception ex)
            {
                // Uses a structured message template, with the style's name as its argument.
                _logger.Debug(ex, "TryAttachRstCategoryToStyleEntity failed for style {Name}", entity?.Name);
            }
        }

        /// <summary>
        /// Разрешение ссылки на уровень
        /// </summary>
        private ReferencedEntity ResolveLevelReference(ParameterItem refParam, IProject project)
        {
            if (!refParam.ReferencedEntityId.HasValue)
            {
                return null;
            }

            try
            {
                // Получаем объект уровня через project.Model.GetObjects
                var objects = project.Model.GetObjects();
                // Levels are looked up in the model's object collection, not in a style
                // collection.
                var levelObject = objects.GetById(refParam.ReferencedEntityId.Value);
                if (levelObject == null)
                {
                    _logger.Debug($"Level object not found: {refParam.ReferencedEntityId}");
                    return null;
                }

                // Проверяем, что это уровень
                if (!(levelObject is ILevel level))
                {
                    // An ID that points to an object other than a level returns null.
                    _logger.Debug($"Object {refParam.ReferencedEntityId} is not a Level");
                    return null;
                }
                
                // CollectionName is left unset for levels, and the name comes from LevelName.
                var referencedEntity = new ReferencedEntity
                {
                    Id = levelObject.Id,
                    Name = level.LevelName,
                    EntityType = "Level",
                    ReferenceParameterName = GetEffectiveParameterName(refParam)
                };
                
                _logger.Debug($"Processing level: {referencedEntity.Name} (ID: {referencedEntity.Id})");

                // Уровень - это IModelObject, свойства и параметры доступны напрямую
                referencedEntity.Properties = ReadProperties(levelObject, project);
                _logger.Debug($"Read {referencedEntity.Properties.Count} properties from level {referencedEntity.Name}");
                
                List<ParameterItem> unused;
                // The level's own reference parameters are discarded, so references from a level
                // are not followed.
                referencedEntity.Parameters = ReadParameters(levelObject, project, out unused);
                _logger.Debug($"Read {referencedEntity.Parameters.Count} parameters from level {referencedEntity.Name}");

                return referencedEntity;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error resolving level reference {refParam.ReferencedEntityId}");
                return null;
            }
        }

        /// <summary>
        /// Получение значения параметра
        /// </summary>
        private object GetParameterValue(IParameter parameter)
        {
            // Value types not listed, and any getter that throws, give null. That shows as "-" and
            // leaves ReferencedEntityId unset.
            try
            {
                switch (parameter.ValueType)
                {
                    case ParameterValueType.ParameterValueType_Bool:
                        return parameter.GetBoolValue();
                    case ParameterValueType.ParameterValueType_Int:
                        return parameter.GetIntValue();
                    case ParameterValueType.ParameterValueType_Double:
                        return parameter.GetDoubleValue();
                    case ParameterValueType.ParameterValueType_String:
                        return parameter.GetStringValue();
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Форматирование значения свойства для отображения
        /// </summary>
        private string FormatPropertyValue(object value, PropertyType type)
        {
            // A null value is shown as "-" for every type.
            if (value == null)
                return "-";

            // Numbers are formatted in the current culture with fixed decimals, for example a
            // Length of 1234.6 gives "1235 мм" and an Area of 12.3456 gives "12.35 м²". The
            // Boolean branch casts, so it expects the value to be a bool.
            return type switch
            {
                PropertyType.PropertyType_Double => $"{value:F2}",
                PropertyType.PropertyType_Length => $"{value:F0} мм",
                PropertyType.PropertyType_Area => $"{value:F2} м²",
                PropertyType.PropertyType_Volume => $"{value:F3} м³",
                PropertyType.PropertyType_Mass => $"{value:F2} кг",
                PropertyType.PropertyType_Angle => $"{value:F1}°",
                PropertyType.PropertyType_Boolean => (bool)value ? "Да" : "Нет",
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Форматирование значения параметра для отображения
        /// </summary>
        private string FormatParameterValue(object value, ParameterValueType type)
        {
            if (value == null)
                return "-";

            // Int and String values use plain ToString, the same as the default branch.
            return type switch
            {
                ParameterValueType.ParameterValueType_Bool => (bool)value ? "Да" : "Нет",
                ParameterValueType.ParameterValueType_Double => $"{value:F2}",
                ParameterValueType.ParameterValueType_Int => value.ToString(),
                ParameterValueType.ParameterValueType_String => value.ToString(),
                _ => value.ToString()
            };
        }
    }
}
