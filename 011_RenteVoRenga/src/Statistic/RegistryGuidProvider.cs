/*
 * Supplies a persistent per-user instance GUID, stored as a string value under a registry key in
 * HKCU. The first GetGuid call reads and parses the value, or creates and stores a new one, and
 * caches the result per object under a lock; when registry access fails, a GUID shared by the
 * whole process is cached instead. Reset deletes the key and clears the cache, and RegenerateGuid
 * combines the two to obtain a fresh value.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using NLog;

namespace RenteVo.Renga.Statistic;

/// <summary>
/// GUID экземпляра, хранимый в реестре HKCU. Если чтение или запись не удались,
/// используется один резервный GUID на весь процесс.
/// </summary>
public class RegistryGuidProvider
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly object _lock = new();

    /// <summary>Один GUID на процесс, пока реестр недоступен (не случайный GUID на каждый вызов).</summary>
    private static Guid? _processFallbackGuid;

    private const string REGISTRY_PATH = @"SOFTWARE\Obnobex\RengaPlugin";
    private const string VALUE_NAME = "UniqueId";
    /// <summary>
    /// Once set, GetGuid returns it without touching the registry until Reset clears it.
    /// </summary>
    private Guid? _cachedGuid;

    /// <summary>GUID из раздела текущего пользователя; при отсутствии создаётся и сохраняется.</summary>
    public Guid GetGuid()
    {
        lock (_lock)
        {
            if (_cachedGuid.HasValue)
                return _cachedGuid.Value;

            try
            {
                // A missing key gives null here and leads to creating a new GUID.
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, writable: true);

                if (key is not null)
                {
                    var value = key.GetValue(VALUE_NAME);

                    // A value that is absent or does not parse as a GUID is replaced with a newly
                    // created one.
                    if (value != null && Guid.TryParse(value.ToString(), out var existingGuid))
                    {
                        _cachedGuid = existingGuid;
                        return _cachedGuid.Value;
                    }
                }

                // Create new GUID
                _cachedGuid = CreateAndStoreNewGuid();
                return _cachedGuid.Value;
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.Error(ex, "Ошибка доступа к реестру. Возвращаем временный GUID.");
                // The fallback is cached too, so this object keeps returning it even if the
                // registry later becomes accessible.
                _cachedGuid = GetOrCreateProcessFallbackGuid();
                return _cachedGuid.Value;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при чтении реестра. Возвращаем временный GUID.");
                _cachedGuid = GetOrCreateProcessFallbackGuid();
                return _cachedGuid.Value;
            }
        }
    }

    private static Guid GetOrCreateProcessFallbackGuid()
    {
        // The field is static, so every provider in the process falls back to the same GUID.
        _processFallbackGuid ??= Guid.NewGuid();
        return _processFallbackGuid.Value;
    }

    private Guid CreateAndStoreNewGuid()
    {
        try
        {
            var newGuid = Guid.NewGuid();

            using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH, writable: true);
            // The value is stored in the GUID's default hyphenated string form, which
            // Guid.TryParse reads back.
            key.SetValue(VALUE_NAME, newGuid.ToString(), RegistryValueKind.String);

            return newGuid;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Ошибка при сохранении GUID в реестр.");
            return GetOrCreateProcessFallbackGuid();
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            // Clearing the cache first makes the next GetGuid read the registry again and create a
            // new value if the key is gone.
            _cachedGuid = null;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, writable: false);

            if (key is not null)
            {
                key.Close(); // Release all handles
                Registry.CurrentUser.DeleteSubKeyTree(REGISTRY_PATH);
                logger.Debug("Раздел реестра успешно удален.");
            }
            else
            {
                logger.Debug("Раздел реестра не существует.");
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.Error(ex, "Нет прав для удаления раздела реестра.");
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Ошибка при удалении раздела реестра.");
        }
    }

    /// <summary>
    /// Returns true only for a value that parses as a GUID, and any registry error counts as
    /// absent; it neither reads nor fills the cache.
    /// </summary>
    public bool GuidExists()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, writable: false);

            if (key != null)
            {
                var value = key.GetValue(VALUE_NAME);
                return value != null && Guid.TryParse(value.ToString(), out _);
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    public Guid RegenerateGuid()
    {
        Reset();
        return GetGuid();
    }
}
