/*
 * Holds the editing state for flight paths and camera views: working lists of route points and
 * interpolated points, a list of saved views, and a list of saved FlightPath objects, one of which
 * may be current. The working lists are copies. CreateFlightPath and SwitchFlightPath copy between
 * them and the current path, while edits such as AddPoint change only the working lists until
 * UpdateCurrentFlightPath writes them back. AddPoint, DeletePoint, ClearPoints and LoadPoints each
 * call InvalidateGeneration, which drops generated points both in the working list and in the
 * current path. The view and path counters rise on each add, are never lowered on delete, and are
 * reset by LoadState and Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Flight.Models;
using NLog;

namespace RenteVo.Flight
{
    internal class FlightState
    {
        // 当前航线ID
        private Guid? _currentFlightPathId;

        // 当前航线点位列表
        private readonly List<string> _points = new List<string>();
        /// <summary>
        /// Exposes the live working list, so callers see later changes rather than a snapshot.
        /// </summary>
        public IReadOnlyList<string> Points => _points;

        // 生成的视图点位列表
        private readonly List<string> _generatedPoints = new List<string>();
        /// <summary>
        /// Interpolated points for the working route, emptied whenever the route points change
        /// through the point methods.
        /// </summary>
        public IReadOnlyList<string> GeneratedPoints => _generatedPoints;

        // 视角列表
        private readonly List<ViewState> _views = new List<ViewState>();
        public IReadOnlyList<ViewState> Views => _views;
        
        // 航线路径列表
        private readonly List<FlightPath> _flightPaths = new List<FlightPath>();
        public IReadOnlyList<FlightPath> FlightPaths => _flightPaths;

        // 当前航线路径ID
        public Guid? CurrentFlightPathId => _currentFlightPathId;

        // 视角计数器
        private int _viewCounter = 1;
        /// <summary>
        /// Starts at 1 and rises by one per AddView. Deleting a view does not lower it, and
        /// LoadState with three views sets it to 4.
        /// </summary>
        public int ViewCounter => _viewCounter;

        // 航线路径计数器
        private int _pathCounter = 1;
        /// <summary>
        /// Rises by one per CreateFlightPath and is set to the path count plus one by LoadState
        /// when paths are given.
        /// </summary>
        public int PathCounter => _pathCounter;

        /// <summary>
        /// 添加航线点位
        /// </summary>
        public void AddPoint(string point)
        {
            _points.Add(point);
            // The route changed, so any earlier interpolation no longer matches it.
            InvalidateGeneration();
        }

        /// <summary>
        /// 删除航线点位
        /// </summary>
        public void DeletePoint(int index)
        {
            // An out-of-range index is ignored, and generated points are then left intact.
            if (index >= 0 && index < _points.Count)
            {
                _points.RemoveAt(index);
                InvalidateGeneration();
            }
        }

        /// <summary>
        /// 清空所有点位
        /// </summary>
        public void ClearPoints()
        {
            _points.Clear();
            InvalidateGeneration();
        }

        /// <summary>
        /// 批量添加点位
        /// </summary>
        public void LoadPoints(IEnumerable<string> points)
        {
            // Appends to the existing points rather than replacing them; call ClearPoints first
            // for a fresh load.
            _points.AddRange(points);
            InvalidateGeneration();
        }

        /// <summary>
        /// 设置生成的点位
        /// </summary>
        public void SetGeneratedPoints(List<string> generatedPoints)
        {
            // Replaces the working generated list only; the current path keeps its old generated
            // points until UpdateCurrentFlightPath copies them over.
            _generatedPoints.Clear();
            _generatedPoints.AddRange(generatedPoints);
        }

        /// <summary>
        /// 清除生成的点位
        /// </summary>
        public void ClearGeneratedPoints()
        {
            _generatedPoints.Clear();
        }

        /// <summary>
        /// 废弃已生成的插值点
        /// </summary>
        public void InvalidateGeneration()
        {
            // 清除当前航线中的生成点位
            if (_currentFlightPathId.HasValue)
            {
                // The current path is held as an id, so it is looked up here; with no match
                // nothing on a path is reset.
                var currentPath = _flightPaths.FirstOrDefault(p => p.Id == _currentFlightPathId.Value);
                if (currentPath != null)
                {
                    currentPath.GeneratedPoints.Clear();
                    // Resets the path's generation type to the value "Generate" along with
                    // emptying its generated points.
                    currentPath.GenerationType = "Generate";
                }
            }
            _generatedPoints.Clear();
        }

        /// <summary>
        /// 添加视角
        /// </summary>
        public void AddView(ViewState view)
        {
            // A null view skips EnsureId through the null-conditional call but is still appended
            // and counted.
            view?.EnsureId();
            _views.Add(view);
            _viewCounter++;
        }

        /// <summary>
        /// 更新视角数据
        /// </summary>
        public void UpdateView(int index, ViewState view)
        {
            if (index >= 0 && index < _views.Count)
            {
                // A replacement with a blank id inherits the id of the view it replaces, so the
                // slot keeps its identity across updates.
                if (view != null && string.IsNullOrWhiteSpace(view.Id))
                {
                    view.Id = _views[index].Id;
                }
                view?.EnsureId();
                _views[index] = view;
            }
        }

        /// <summary>
        /// 删除视角
        /// </summary>
        public void DeleteView(int index)
        {
            if (index >= 0 && index < _views.Count)
            {
                // Later views shift down by one, so indices held by callers afterwards point at
                // different views.
                _views.RemoveAt(index);
            }
        }

        /// <summary>
        /// 重命名视角
        /// </summary>
        public void RenameView(int index, string name)
        {
            if (index >= 0 && index < _views.Count)
            {
                _views[index].Name = name;
            }
        }

        /// <summary>
        /// 更新视角描述
        /// </summary>
        public void UpdateViewDescription(int index, string description)
        {
            if (index >= 0 && index < _views.Count)
            {
                _views[index].Description = description;
            }
        }

        /// <summary>
        /// 获取视角
        /// </summary>
        public ViewState? GetView(int index)
        {
            // Returns null rather than throwing for an out-of-range index.
            if (index >= 0 && index < _views.Count)
            {
                return _views[index];
            }
            return null;
        }

        /// <summary>
        /// 创建新的航线路径
        /// </summary>
        public FlightPath CreateFlightPath(string name)
        {
            // The new path gets copies of the working lists, so later edits to the working lists
            // reach it only through UpdateCurrentFlightPath.
            var newPath = new FlightPath
            {
                Name = name,
                Points = new List<string>(_points), // 复制当前航线点位
                GeneratedPoints = new List<string>(_generatedPoints), // 复制当前生成点位
                Frames = FlightConstants.DEFAULT_FRAMES, // 默认帧数
                Interval = FlightConstants.DEFAULT_INTERVAL // 默认插值步长
            };
            
            _flightPaths.Add(newPath);
            // The new path becomes current at once, so later InvalidateGeneration and
            // SetGenerationParameters calls act on it.
            _currentFlightPathId = newPath.Id;
            _pathCounter++;
            
            return newPath;
        }

        /// <summary>
        /// 切换到指定航线路径
        /// </summary>
        public void SwitchFlightPath(Guid pathId)
        {
            // An unknown id leaves the selection and the working lists unchanged.
            var path = _flightPaths.FirstOrDefault(p => p.Id == pathId);
            if (path != null)
            {
                // Unsaved working edits are overwritten below; call UpdateCurrentFlightPath first
                // to keep them.
                _currentFlightPathId = pathId;
                
                // 更新当前航线点位和生成点位
                _points.Clear();
                // AddRange copies the path's items into the working list, so the path's stored
                // list object is not shared.
                _points.AddRange(path.Points);
                
                _generatedPoints.Clear();
                _generatedPoints.AddRange(path.GeneratedPoints);
            }
        }

        /// <summary>
        /// 删除航线路径
        /// </summary>
        public void DeleteFlightPath(Guid pathId)
        {
            var path = _flightPaths.FirstOrDefault(p => p.Id == pathId);
            if (path != null)
            {
                _flightPaths.Remove(path);
                
                // 如果删除的是当前航线路径，清除当前选择
                if (_currentFlightPathId == pathId)
                {
                    // Only deleting the current path clears the working lists; deleting another
                    // path leaves them as they are.
                    _currentFlightPathId = null;
                    _points.Clear();
                    _generatedPoints.Clear();
                }
            }
        }

        /// <summary>
        /// 重命名航线路径
        /// </summary>
        public void RenameFlightPath(Guid pathId, string name)
        {
            var path = _flightPaths.FirstOrDefault(p => p.Id == pathId);
            if (path != null)
            {
                path.Name = name;
            }
        }

        /// <summary>
        /// 更新当前航线路径的点位数据
        /// </summary>
        public void UpdateCurrentFlightPath()
        {
            if (_currentFlightPathId.HasValue)
            {
                var currentPath = _flightPaths.FirstOrDefault(p => p.Id == _currentFlightPathId.Value);
                if (currentPath != null)
                {
                    // Fresh list copies are stored, so the path shares no list object with the
                    // working state.
                    currentPath.Points = new List<string>(_points);
                    currentPath.GeneratedPoints = new List<string>(_generatedPoints);
                }
            }
        }

        /// <summary>
        /// 设置当前航线的生成参数
        /// </summary>
        public void SetGenerationParameters(string generationType, int frames, int interval = FlightConstants.DEFAULT_INTERVAL)
        {
            // Without a current path the parameters are dropped without notice.
            if (_currentFlightPathId.HasValue)
            {
                var currentPath = _flightPaths.FirstOrDefault(p => p.Id == _currentFlightPathId.Value);
                if (currentPath != null)
                {
                    currentPath.GenerationType = generationType;
                    currentPath.Frames = frames;
                    currentPath.Interval = interval;
                }
            }
        }

        /// <summary>
        /// 加载状态数据
        /// </summary>
        public void LoadState(List<ViewState>? views, List<FlightPath>? paths)
        {
            // 加载视角数据
            _views.Clear();
            // Views are cleared even when null is passed. With three loaded views the counter
            // becomes 4.
            if (views != null)
            {
                _views.AddRange(views);
                _viewCounter = _views.Count + 1;
            }

            // 加载航线路径数据
            _flightPaths.Clear();
            if (paths != null)
            {
                // Paths are replaced wholesale; the current path id and the working point lists
                // are not changed by loading.
                _flightPaths.AddRange(paths);
                _pathCounter = _flightPaths.Count + 1;
            }
        }

        /// <summary>
        /// 重置状态
        /// </summary>
        public void Clear()
        {
            // Returns every field to its initial value, as after construction.
            _points.Clear();
            _generatedPoints.Clear();
            _views.Clear();
            _flightPaths.Clear();
            _currentFlightPathId = null;
            _viewCounter = 1;
            _pathCounter = 1;
        }
    }
}
