/*
 * Looks up an ElementStyle by name in a Renga project and, in Ensure, creates one from a STEP cube
 * file shipped with the assembly when none matches. Probe and Ensure share the same project and
 * name checks, fetch the style collection through GetElementStyles and match names with
 * FindByName. Only Ensure opens a project operation, creating the style and writing its name
 * parameter before applying. Outcomes come back as a Result carrying a user-facing error text
 * instead of exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using Velveren.Common;
using NLog;
using Renga;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Материалы/ElementStyle для экспорта куба.
    /// </summary>
    internal static class TepElementStyleEnsure
    {
        // ElementStyle type id
        public static readonly Guid ElementStyleTypeId = new Guid("514a3ae7-f551-4d0f-b5ba-5d4f0ecf4e7a");
        /// <summary>
        /// The parameter whose string value serves as a style's name. FindByName reads it as a
        /// second name source, and TrySetEntityName writes it on a newly created style.
        /// </summary>
        private static readonly Guid EntityNameParameterId = new Guid("7b57355d-ed38-4ad3-91db-ab538a9c1d98");

        /// <summary>
        /// Resolved to a file path through EmbeddedResourceResolver.TryGetMaterializedFilePath;
        /// Ensure fails with an error unless that path names an existing file.
        /// </summary>
        public const string CubeStepRelativePath = "assets/tep-cube-50mm.stp";

        /// <summary>
        /// Three outcomes: Error set with both flags false; Exists alone when the style was found;
        /// Exists and Created when Ensure made it. A Probe result with no flags and no Error means
        /// the style is absent.
        /// </summary>
        public sealed class Result
        {
            public bool Exists { get; init; }
            public bool Created { get; init; }
            public string Error { get; init; }
        }

        /// <summary>Read-only probe; does not create an operation.</summary>
        public static Result Probe(IProject project, string styleName, NLog.Logger logger)
        {
            if (project == null)
                return new Result { Error = "Проект не открыт" };

            // The name is trimmed once here, so the lookup and any stored name use the trimmed
            // form; null or whitespace-only names give an error.
            var name = styleName?.Trim();
            if (string.IsNullOrEmpty(name))
                return new Result { Error = "Имя стиля пусто" };

            try
            {
                var styles = GetElementStyles(project);
                if (styles == null)
                    return new Result { Error = "Коллекция ElementStyles недоступна" };

                if (FindByName(styles, name) != null)
                    return new Result { Exists = true };

                return new Result { Exists = false };
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "TepElementStyleEnsure: probe failed for name=\"{Name}\"", name);
                return new Result { Error = "Не удалось проверить стиль «" + name + "»: " + ex.Message };
            }
        }

        public static Result Ensure(IProject project, string styleName, Assembly assembly, NLog.Logger logger)
        {
            if (project == null)
                return new Result { Error = "Проект не открыт" };

            var name = styleName?.Trim();
            if (string.IsNullOrEmpty(name))
                return new Result { Error = "Имя стиля пусто" };

            try
            {
                var styles = GetElementStyles(project);
                if (styles == null)
                    return new Result { Error = "Коллекция ElementStyles недоступна" };

                if (FindByName(styles, name) != null)
                    return new Result { Exists = true };

                // Every check runs before the operation starts, so a missing asset or null
                // creation arguments leave the project untouched.
                var materializedPath = EmbeddedResourceResolver.TryGetMaterializedFilePath(assembly, CubeStepRelativePath);
                if (string.IsNullOrWhiteSpace(materializedPath) || !File.Exists(materializedPath))
                {
                    logger?.Warn("TepElementStyleEnsure: STEP asset missing. Relative={Path}", CubeStepRelativePath);
                    return new Result { Error = "Не найден файл куба STEP для создания стиля" };
                }

                var newEntityArgs = styles.CreateNewEntityArgs();
                if (newEntityArgs == null)
                    return new Result { Error = "CreateNewEntityArgs вернул null" };

                newEntityArgs.TypeId = ElementStyleTypeId;
                newEntityArgs.FilePath = materializedPath;

                // Creation and naming happen inside one operation: Apply commits both together,
                // and Rollback discards the new style.
                var operation = project.CreateOperation();
                operation.Start();
                try
                {
                    var created = styles.Create(newEntityArgs);
                    if (created == null)
                    {
                        operation.Rollback();
                        return new Result { Error = "Не удалось создать ElementStyle" };
                    }

                    // A naming failure is only logged and does not stop Apply.
                    TrySetEntityName(created, name, logger);
                    operation.Apply();
                    logger?.Info("TepElementStyleEnsure: created ElementStyle id={Id} name=\"{Name}\" from {Path}",
                        created.Id, name, materializedPath);
                    return new Result { Exists = true, Created = true };
                }
                catch
                {
                    // Rollback's own exception is swallowed so the original exception reaches the
                    // outer catch and becomes an Error result.
                    try { operation.Rollback(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "TepElementStyleEnsure: failed for name=\"{Name}\"", name);
                return new Result { Error = "Ошибка создания стиля «" + name + "»: " + ex.Message };
            }
        }

        /// <summary>
        /// Tries the typed property first and, if that throws, reads the property by name through
        /// reflection on the runtime type. Returns null when both fail, which callers report as an
        /// unavailable collection.
        /// </summary>
        private static IEntityCollection GetElementStyles(IProject project)
        {
            try
            {
                return project.ElementStyles;
            }
            catch
            {
                try
                {
                    return project.GetType().InvokeMember(
                        "ElementStyles",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty,
                        null,
                        project,
                        null) as IEntityCollection;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The first matching id wins. An entity that fails to load is skipped, while a failure of
        /// GetIds or of the loop itself ends the search with null, which Ensure treats as not
        /// found.
        /// </summary>
        private static IEntity FindByName(IEntityCollection collection, string styleName)
        {
            if (collection == null)
                return null;

            try
            {
                var ids = collection.GetIds();
                if (ids == null)
                    return null;

                foreach (int id in ids)
                {
                    IEntity entity = null;
                    try { entity = collection.GetById(id); } catch { continue; }
                    if (entity == null)
                        continue;

                    if (NamesEqual(entity.Name, styleName))
                        return entity;

                    // Checked after Name, so an entity matches when either its Name or its name
                    // parameter equals the wanted name.
                    if (TryGetParameterEntityName(entity, out var paramName) && NamesEqual(paramName, styleName))
                        return entity;
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        private static bool TryGetParameterEntityName(IEntity entity, out string name)
        {
            name = null;
            try
            {
                // Entities that are not parameter containers, or whose parameter is missing or
                // blank, report false.
                if (!(entity is IParameterContainer container))
                    return false;

                var parameter = container.Get(EntityNameParameterId);
                name = parameter?.GetStringValue();
                return !string.IsNullOrWhiteSpace(name);
            }
            catch
            {
                return false;
            }
        }

        private static void TrySetEntityName(IEntity entity, string styleName, NLog.Logger logger)
        {
            try
            {
                if (!(entity is IParameterContainer container))
                    return;

                // When Get returns null the write is skipped without logging.
                container.Get(EntityNameParameterId)?.SetStringValue(styleName);
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "TepElementStyleEnsure: failed to set EntityName=\"{Name}\"", styleName);
            }
        }

        /// <summary>
        /// Trimmed, ordinal, case-insensitive: " Cube " and "cube" match. A blank value on either
        /// side never matches, so two unnamed entities are not equal.
        /// </summary>
        private static bool NamesEqual(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left)
                   && !string.IsNullOrWhiteSpace(right)
                   && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
