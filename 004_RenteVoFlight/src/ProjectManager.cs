using System;
using NLog;
using Velveren.Common;
using Velveren.Interface;

namespace RenteVo.Flight
{
    /// <summary>
    /// Проверяет состояние открытого проекта Renga через broker lifecycle.
    /// </summary>
    internal class ProjectManager : IRengaProjectLifecycleListener
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly Handling _handling;
        private string _currentProjectPath;
        private IDisposable _lifecycleSubscription;

        /// <summary>
        /// Событие, вызываемое при изменении проекта.
        /// </summary>
        public event EventHandler<string> ProjectChanged;

        /// <summary>
        /// Событие, вызываемое при закрытии проекта.
        /// </summary>
        public event EventHandler ProjectClosed;

        /// <summary>
        /// Инициализирует новый экземпляр класса ProjectManager.
        /// </summary>
        /// <param name="handling">Экземпляр Handling для доступа к Renga API.</param>
        public ProjectManager(Handling handling)
        {
            // A null handling is rejected here, although later methods still check it with ?.
            // before use.
            _handling = handling ?? throw new ArgumentNullException(nameof(handling));
        }

        /// <summary>
        /// Текущий путь к проекту.
        /// </summary>
        public string CurrentProjectPath => _currentProjectPath;

        /// <summary>
        /// Получает полный путь к проекту.
        /// </summary>
        /// <returns>Полный путь к проекту или null, если проект не открыт.</returns>
        public string GetProjectPath()
        {
            try
            {
                if (_handling?.Import == null)
                {
                    return null;
                }
                return _handling.Import.GetProjectName();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Проверяет текущий проект и обновляет состояние, если проект изменился.
        /// </summary>
        /// <returns>True, если проект найден и должен быть обработан.</returns>
        public bool CheckAndUpdateProject()
        {
            try
            {
                if (_handling?.Import == null)
                {
                    // Проект закрыт
                    if (_currentProjectPath != null)
                    {
                        _currentProjectPath = null;
                        ProjectClosed?.Invoke(this, EventArgs.Empty);
                    }
                    return false;
                }

                string projectPath = GetProjectPath();
                if (string.IsNullOrEmpty(projectPath))
                {
                    // Проект закрыт
                    if (_currentProjectPath != null)
                    {
                        _currentProjectPath = null;
                        ProjectClosed?.Invoke(this, EventArgs.Empty);
                    }
                    return false;
                }

                // Проверяем, изменился ли проект
                if (_currentProjectPath == null)
                {
                    // Проект открылся впервые
                    _currentProjectPath = projectPath;
                    ProjectChanged?.Invoke(this, projectPath);
                    return true;
                }

                // Compares names with ordinal, case-sensitive equality, so a name that differs
                // only in case counts as a project change.
                if (projectPath != _currentProjectPath)
                {
                    // Проект изменился
                    _currentProjectPath = projectPath;
                    ProjectChanged?.Invoke(this, projectPath);
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error checking project state");
                return false;
            }
        }

        /// <summary>
        /// Вешает подписки на события Renga через broker lifecycle (без прямого RengaEventSource).
        /// </summary>
        public void SubscribeToProjectEvents()
        {
            try
            {
                if (_handling?.Broker == null)
                {
                    _logger.Warn("Cannot subscribe to project events: broker is null");
                    return;
                }

                _lifecycleSubscription?.Dispose();
                // Earlier subscriptions are disposed first, so repeated calls keep only a single
                // listener.
                _lifecycleSubscription = RengaProjectLifecycle.Subscribe(_handling.Broker, this, "Flight");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to subscribe to project events via broker");
            }
        }

        public void OnProjectBeforeClose()
        {
        }

        public void OnProjectOpened(string filePath)
        {
            // An empty path is ignored and the tracked project stays unchanged.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            _currentProjectPath = filePath;
            ProjectChanged?.Invoke(this, filePath);
            _logger.Info("Project opened via broker: " + filePath);
        }

        public void OnProjectClosed()
        {
            _currentProjectPath = null;
            // Raised even when no project was being tracked, unlike CheckAndUpdateProject.
            ProjectClosed?.Invoke(this, EventArgs.Empty);
            _logger.Info("Project closed via broker");
        }

        /// <summary>
        /// Отписывается от событий Renga.
        /// </summary>
        public void UnsubscribeFromProjectEvents()
        {
            try
            {
                _lifecycleSubscription?.Dispose();
                _lifecycleSubscription = null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error unsubscribing from project events via broker");
            }
        }
    }
}
