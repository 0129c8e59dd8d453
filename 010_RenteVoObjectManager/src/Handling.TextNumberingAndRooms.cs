/*
 * Copies values onto Renga model objects based on where objects sit geometrically.
 * CopyNumberingFromTextToControls reads text objects whose content parses as numbering. It
 * rebuilds each text's geometry as a flat rectangle from its placement, then writes cab, lin and
 * dev into the control whose rectangle holds the text's centre, matching by contype and level.
 * SetRoomToMesh links each device carrying a grp value to a room, using a rectangle test and a
 * vertical segment that must hit the room's triangles, then writes the room's name and number into
 * the device. Both read meshes through the shared import object, use currentIds when given an
 * empty id list, and write changes in one SetMeshesPropertyValues batch.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Import.Renga;
using Property = Velveren.Geometry.Property;
using Velveren.Interface;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace RenteVo.ObjectManager
{
    public partial class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Returns the number of controls that received properties. It returns 0 when no Renga
        /// project is available and -1 when an exception escapes the main block. Passing null reads
        /// meshes without an id filter, passing an empty list substitutes a snapshot of currentIds,
        /// and any other list is used as given.
        /// </summary>
        public int CopyNumberingFromTextToControls(List<int> ids = null)
        {
            logger.Info("Запущена передача нумерации из текстов в контролы");
            // is_assigned is decided before the empty-list substitution, so an empty list still
            // counts as an explicit request and its replacement ids are passed to the import.
            bool is_assigned = ids != null;

            ids = ids != null && ids.Count == 0 ? currentIds.ToList() : ids;

            int count = 0;

            try
            {
                // Получаем все меши с параметрами по указанным ID или текущему выделению
                List<Mesh> meshes = import.GetMeshesWithParamById(is_assigned ? ids : null, true, false);

                // Выделяем уровни
                List<Level> levels = meshes
                    .Where(a => a.type == "level" && a.properties.Any(b => b.Name == "Elevation"))
                    .Select(a => new Level()
                    {
                        Id = a.id,
                        Name = a.name,
                        H = float.Parse(a.properties.First(p => p.Name == "Elevation").Value.ToString()),
                    })
                    .ToList();

                // Строим карту Id уровня -> Elevation. Для промежуточных уровней подтягиваем реальную отметку из модели.
                Dictionary<int, double> levelElevations = BuildLevelElevationMap(levels);
                // Collects the distinct positive level ids that the meshes refer to, so their
                // elevations can be checked even when those levels were not among the level meshes
                // read above.
                List<int> meshLevelIds = meshes
                    .Select(GetLevelId)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
                List<int> missingLevelIds = meshLevelIds
                    .Where(id => !levelElevations.ContainsKey(id))
                    .ToList();
                // Levels missing from the map are read straight from the Renga model. A lookup
                // that throws or returns something other than a level is ignored, leaving that id
                // absent from levelElevations.
                if (missingLevelIds.Count > 0)
                {
                    Renga.IModelObjectCollection levelObjects = import.GetProject()?.Model?.GetObjects();
                    foreach (int missingId in missingLevelIds)
                    {
                        try
                        {
                            Renga.ILevel renLevel = levelObjects?.GetById(missingId) as Renga.ILevel;
                            if (renLevel != null)
                            {
                                levelElevations[missingId] = renLevel.Elevation;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                logger.Debug($"Найдено уровней: {levels.Count}");

                // Выделяем контролы
                List<Mesh> controls = meshes.Where(m => m.properties != null &&
                    m.properties.Any(p => sinonims.similary["label"].Contains(p.Name) &&
                        p.Value != null && p.Value.ToString() == "Контрол")).ToList();

                // Controls are the meshes with a property whose name is one of the label synonyms
                // and whose value, as a string, is exactly Контрол.
                logger.Info($"Найдено контролов: {controls.Count}");

                // Получаем геометрию контролов
                List<int> controlIds = controls.Select(c => c.id).ToList();
                // Control geometry is loaded in a separate call and copied onto the property
                // meshes by id. A control with no returned geometry keeps the grids it already
                // had, and the later IsPointInRect test depends on these grids.
                List<Mesh> controlGeometries = import.GetMeshGeometryByIds(controlIds);
                foreach (Mesh ctrl in controls)
                {
                    Mesh geom = controlGeometries.FirstOrDefault(g => g.id == ctrl.id);
                    if (geom != null)
                        ctrl.grids = geom.grids;
                }

                // Получаем проект и модель
                Renga.IProject project = import.GetProject();
                // Without a project no object can be looked up, so the method returns 0 rather
                // than -1 and writes nothing.
                if (project == null)
                {
                    logger.Error("Не удалось получить проект Renga");
                    return 0;
                }

                Renga.IModelObjectCollection modelObjects = project.Model.GetObjects();

                // Выделяем тексты
                Guid textObjectType = new Guid("da557027-f243-4331-bb5b-853abc437cd7");
                // Holds each text mesh with its raw content and parsed numbering. Entries are
                // replaced in place later, once the text's rectangle geometry has been built.
                var textsWithGeometry = new List<(Mesh text, string textContent, (string contype, int cab, int lin, int dev)? numbering)>();

                // Every mesh is checked against the Renga model. Only objects are kept whose
                // ObjectType equals textObjectType, that expose a rich text document with
                // non-empty text, and whose text ParseNumberingFromText accepts. An exception on
                // one object is logged and the loop moves on.
                foreach (Mesh m in meshes)
                {
                    try
                    {
                        Renga.IModelObject renObj = modelObjects.GetById(m.id);
                        if (renObj == null)
                            continue;

                        if (renObj.ObjectType != textObjectType)
                            continue;

                        Renga.ITextObject textObj = renObj as Renga.ITextObject;
                        if (textObj == null)
                            continue;

                        Renga.IRichTextDocument richDoc = textObj.GetRichTextDocument();
                        if (richDoc == null)
                            continue;

                        string text = ExtractTextFromRichText(richDoc);
                        if (string.IsNullOrEmpty(text))
                            continue;

                        // Проверяем, является ли текст трубопроводом
                        var pipelineNumbering = ParseNumberingFromText(text);
                        if (!pipelineNumbering.HasValue)
                            continue;

                        textsWithGeometry.Add((m, text, pipelineNumbering));
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Ошибка обработки текста {m.id}");
                    }
                }

                logger.Info($"Найдено текстов с нумерацией: {textsWithGeometry.Count}");

                // Получаем геометрию текстов и преобразуем в Mesh с геометрией
                for (int index = 0; index < textsWithGeometry.Count; index++)
                {
                    // An indexed loop is used because the entry at index is overwritten with the
                    // updated tuple further down.
                    var textData = textsWithGeometry[index];
                    try
                    {
                        Renga.IModelObject renObj = modelObjects.GetById(textData.text.id);
                        if (renObj == null)
                            continue;

                        Renga.ITextObject textObj = renObj as Renga.ITextObject;
                        if (textObj == null)
                            continue;

                        // BoundRect lies in the text's local plane. Texts that are not level
                        // objects, or that have no placement, keep their original mesh grids.
                        Renga.Rect bounds = textObj.BoundRect;

                        // Получаем Placement3D для определения ориентации текста
                        if (renObj is Renga.ILevelObject levelObject)
                        {
                            Renga.IPlacement3D placement = levelObject.GetPlacement();

                            if (placement != null)
                            {
                                // В локальных координатах создаем вершины BoundRect:
                                // Z = 0, так как BoundRect определен только в плоскости XY
                                Renga.Point3D origin = placement.Origin;
                                // Each local corner maps to world coordinates as origin + X·axisX
                                // + Y·axisY + Z·axisZ, narrowed to float; with Z = 0 the axisZ
                                // term drops out. Example: origin (100, 200, 0), axisX (0, 1, 0),
                                // axisY (−1, 0, 0) and corner (10, 5, 0) give (100 − 5, 200 + 10,
                                // 0) = (95, 210, 0).
                                Renga.Vector3D axisX = placement.AxisX;
                                Renga.Vector3D axisY = placement.AxisY;
                                Renga.Vector3D axisZ = placement.AxisZ;

                                // Создаем 4 вершины BoundRect в локальных координатах (Z = 0)
                                Renga.Point3D[] localVertices = new Renga.Point3D[]
                                {
                                    new Renga.Point3D { X = bounds.Left, Y = bounds.Bottom, Z = 0 },
                                    new Renga.Point3D { X = bounds.Right, Y = bounds.Bottom, Z = 0 },
                                    new Renga.Point3D { X = bounds.Right, Y = bounds.Top, Z = 0 },
                                    new Renga.Point3D { X = bounds.Left, Y = bounds.Top, Z = 0 }
                                };

                                // Преобразуем локальные координаты в мировые
                                List<Velveren.Geometry.Point3D> boundVertices = localVertices
                                    .Select(p => new Velveren.Geometry.Point3D(
                                        (float)(origin.X + axisX.X * p.X + axisY.X * p.Y + axisZ.X * p.Z),
                                        (float)(origin.Y + axisX.Y * p.X + axisY.Y * p.Y + axisZ.Y * p.Z),
                                        (float)(origin.Z + axisX.Z * p.X + axisY.Z * p.Y + axisZ.Z * p.Z)
                                    ))
                                    .ToList();

                                // Находим оригинальный Mesh объект и обновляем его геометрию
                                Mesh originalMesh = meshes.FirstOrDefault(mesh => mesh.id == textData.text.id);
                                // The mesh found by id in meshes receives the new geometry; if
                                // none is found, the tuple at index stays as it was.
                                if (originalMesh != null)
                                {
                                    // ВАЖНО: Всегда заменяем геометрию текста на точную геометрию из ограничивающего прямоугольника
                                    // BoundRect может включать пустые строки и занимать больше места, чем видимый текст
                                    if (originalMesh.grids == null)
                                        originalMesh.grids = new List<Grid>();
                                    else
                                        originalMesh.grids.Clear(); // Очищаем старую геометрию, чтобы использовать только точную

                                    // Создаем грани для геометрии - две грани для корректного сопряжения углов
                                    Grid grid = new Grid();
                                    // The corners run bottom-left, bottom-right, top-right,
                                    // top-left, so triangles 0-1-2 and 0-2-3 share the diagonal
                                    // from corner 0 to corner 2 and together cover the rectangle.
                                    // The text centre used for matching later is taken from this
                                    // mesh.
                                    if (grid.triangles == null)
                                        grid.triangles = new List<Triangle>();

                                    // Первая грань: нижний левый -> нижний правый -> верхний правый
                                    grid.triangles.Add(new Triangle(
                                        boundVertices[0], // Нижний левый
                                        boundVertices[1], // Нижний правый
                                        boundVertices[2]  // Верхний правый
                                    ));

                                    // Вторая грань: нижний левый -> верхний правый -> верхний левый
                                    grid.triangles.Add(new Triangle(
                                        boundVertices[0], // Нижний левый
                                        boundVertices[2], // Верхний правый
                                        boundVertices[3]  // Верхний левый
                                    ));

                                    // Only this one grid is added, so the text's whole shape
                                    // becomes the rectangle.
                                    originalMesh.grids.Add(grid);

                                    // Сохраняем обновленную структуру для дальнейшей обработки
                                    textsWithGeometry[index] = (originalMesh, textData.textContent, textData.numbering);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Ошибка получения геометрии текста {textData.text.id}");
                    }
                }

                // Группируем тексты по contype (только по значению, игнорируя cab, lin, dev)
                var textsByContype = textsWithGeometry
                    .Where(t => t.numbering.HasValue && !string.IsNullOrEmpty(t.numbering.Value.contype))
                    .GroupBy(t => t.numbering.Value.contype)
                    .ToList();

                // Cached so the debug-only messages inside the nested loops skip string formatting
                // when debug logging is off.
                bool isDebug = logger.IsDebugEnabled;

                if (isDebug)
                {
                    logger.Debug($"Найдено групп текстов по contype: {textsByContype.Count}");
                }

                // Словарь для хранения свойств, которые нужно присвоить контролам
                Dictionary<int, Dictionary<Guid, object>> controlPropertiesToSet = new Dictionary<int, Dictionary<Guid, object>>();

                // Обрабатываем каждую группу по contype отдельно
                foreach (var contypeGroup in textsByContype)
                {
                    // Texts with a null or empty contype were filtered out when grouping and never
                    // reach any control.
                    string contypeValue = contypeGroup.Key;

                    if (isDebug)
                    {
                        logger.Debug($"Обработка группы contype: {contypeValue}, текстов: {contypeGroup.Count()}");
                    }

                    // Выбираем контролы, у которых contype совпадает или не определен
                    List<Mesh> controlsForThisContype = controls
                        .Where(c =>
                        {
                            // A control with no contype joins every group, so it can be linked
                            // from several groups; only its first assignment is kept further down.
                            string controlContype = GetContypeValue(c);
                            return string.IsNullOrEmpty(controlContype) || controlContype == contypeValue;
                        })
                        .ToList();

                    if (isDebug)
                    {
                        logger.Debug($"Найдено контролов для contype {contypeValue}: {controlsForThisContype.Count}");
                    }

                    // Группируем контролы по уровню для более точного определения
                    var controlsByLevel = controlsForThisContype
                        .Select(c => new
                        {
                            Control = c,
                            LevelH = GetLevelHeight(c, levels)
                        })
                        .GroupBy(x => x.LevelH)
                        .ToList();

                    // Controls are split by the value GetLevelHeight returns from levels. Controls
                    // whose float heights compare equal share one group.
                    foreach (var levelGroup in controlsByLevel)
                    {
                        float levelHeight = levelGroup.Key;
                        var controlsOnLevel = levelGroup.Select(x => x.Control).ToList();

                        // Texts for this level are chosen by testing each one against the first
                        // control only, through IsOnSameLevel with levelElevations; the other
                        // controls in the group are not tested for level.
                        if (controlsOnLevel.Count == 0)
                            continue;

                        // Выбираем первый контрол для проверки уровня
                        Mesh firstControl = controlsOnLevel.First();

                        // Выбираем только те тексты, которые находятся на том же уровне, что и первый контрол
                        var textsOnSameLevel = contypeGroup
                            .Where(t => IsOnSameLevel(t.text, firstControl, levelElevations))
                            .ToList();

                        if (isDebug)
                        {
                            logger.Debug($"На уровне {levelHeight} найдено контролов: {controlsOnLevel.Count}, текстов: {textsOnSameLevel.Count}");
                        }

                        // Устанавливаем связи: каждый текст с каждым контролом на том же уровне
                        List<(int TextId, int ControlId)> links = new List<(int TextId, int ControlId)>();
                        // links collects at most one pair per text, but several texts may name the
                        // same control.
                        int linksOnLevel = 0;
                        int propertiesAssignedOnLevel = 0;

                        foreach (var textItem in textsOnSameLevel)
                        {
                            // A text without a bounding-box centre cannot be placed and is
                            // skipped.
                            Velveren.Geometry.Point3D? textCenter = textItem.text.BoundingBoxCenter();
                            if (!textCenter.HasValue)
                                continue;

                            // Controls are tried in list order, and the break keeps only the first
                            // control whose rectangle holds the text's centre.
                            foreach (Mesh control in controlsOnLevel)
                            {
                                // Проверяем, находится ли центр BoundingBox текста внутри прямоугольника контрола
                                if (control.IsPointInRect(textCenter.Value))
                                {
                                    links.Add((textItem.text.id, control.id));
                                    linksOnLevel++;
                                    break;
                                }
                            }
                        }

                        // Присваиваем каждому контролу свойства текста по его связи
                        foreach (var link in links)
                        {
                            // The text is looked up again by id in the full list. A missing entry
                            // yields the default tuple with a null mesh, which is skipped.
                            var textItem = textsWithGeometry.FirstOrDefault(t => t.text.id == link.TextId);
                            if (textItem.text == null || !textItem.numbering.HasValue)
                                continue;

                            Mesh control = controls.FirstOrDefault(c => c.id == link.ControlId);
                            if (control == null || control.properties == null)
                                continue;

                            var numbering = textItem.numbering.Value;

                            // Создаем словарь свойств для этого контрола
                            Dictionary<Guid, object> propertiesForControl = new Dictionary<Guid, object>();

                            // Устанавливаем свойства (contype уже не нужно присваивать, так как это ключ группировки)

                            // Устанавливаем cab (CAB)
                            Property cabProperty = control.properties
                                .FirstOrDefault(p => sinonims.similary["cab"].Contains(p.Name));
                            // The cab property is found by its synonyms. A result with a null Name
                            // or an empty Id is treated as absent, so that field is left out of
                            // the write.
                            if (cabProperty.Name != null && cabProperty.Id != Guid.Empty)
                            {
                                propertiesForControl[cabProperty.Id] = numbering.cab;
                            }

                            // Устанавливаем lin (линия)
                            Property linProperty = control.properties
                                .FirstOrDefault(p => sinonims.similary["lin"].Contains(p.Name));
                            // Same rule for lin; the value written is the lin number parsed from
                            // the text.
                            if (linProperty.Name != null && linProperty.Id != Guid.Empty)
                            {
                                propertiesForControl[linProperty.Id] = numbering.lin;
                            }

                            // Устанавливаем dev (устройство)
                            Property devProperty = control.properties
                                .FirstOrDefault(p => sinonims.similary["dev"].Contains(p.Name));
                            // Same rule for dev.
                            if (devProperty.Name != null && devProperty.Id != Guid.Empty)
                            {
                                propertiesForControl[devProperty.Id] = numbering.dev;
                            }

                            // Добавляем в словарь, если есть свойства для установки
                            if (propertiesForControl.Count > 0)
                            {
                                // The first link that gives properties to a control wins. A later
                                // text mapped to the same control, from this level or from another
                                // contype group, only produces a warning, so count counts
                                // controls, not links.
                                if (!controlPropertiesToSet.ContainsKey(control.id))
                                {
                                    controlPropertiesToSet.Add(control.id, propertiesForControl);
                                    propertiesAssignedOnLevel += propertiesForControl.Count;
                                    count++;
                                }
                                else
                                {
                                    logger.Warn($"Контрол {control.id} уже имеет свойства, пропускаем");
                                }
                            }
                        }

                        if (isDebug)
                        {
                            logger.Debug($"Уровень {levelHeight}: связей={linksOnLevel}, назначено свойств={propertiesAssignedOnLevel}");
                        }
                    }
                }

                // Вносим данные в модель
                if (controlPropertiesToSet.Count > 0)
                {
                    // All collected values are written in a single call, and only when at least
                    // one control matched.
                    if (isDebug)
                    {
                        logger.Debug($"Запись свойств в {controlPropertiesToSet.Count} контролов");
                    }
                    import.SetMeshesPropertyValues(controlPropertiesToSet);
                }

                logger.Info($"Завершена передача нумерации из текстов в контролы. Обработано контролов: {count}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Критическая ошибка при передаче нумерации из текстов в контролы");
                // An exception anywhere in the pipeline, including the batch write, makes the
                // method report -1 even if some properties had already been gathered.
                return -1;
            }

            return count;
        }

        /// <summary>
        /// Returns how many devices were prepared for a room name and number write. Unlike
        /// CopyNumberingFromTextToControls, it returns the count reached so far rather than -1 when
        /// an exception escapes. Null, empty and explicit id lists are handled the same way.
        /// </summary>
        public int SetRoomToMesh(List<int> ids = null)
        {
            logger.Info("Запущено определение устройств по комнатам");

            int count = 0;

            bool is_assigned = ids != null;

            ids = ids != null && ids.Count == 0 ? currentIds.ToList() : ids;

            try
            {
                // All meshes are read without an id filter. With an explicit id list the result is
                // narrowed to every room plus the listed ids, so devices can still be matched
                // against rooms outside that list.
                List<Mesh> meshes = import.GetMeshesWithParamById(null, true, false);

                if (is_assigned)
                {
                    meshes = meshes.Where(x => x.type == "room" || ids.Contains(x.id)).ToList();
                }

                // Geometry is fetched for every kept mesh and each result is passed to
                // AddGeometryInMeshes with the mesh list. The triangle counts and rectangle tests
                // below read the meshes after this step.
                List<Mesh> geometry = import.GetMeshGeometryByIds(meshes.Select(p => p.id).ToList());

                foreach (Mesh p in geometry)
                {
                    p.AddGeometryInMeshes(meshes);
                }

                List<Mesh> rooms = meshes.Where(p => p.type == "room").ToList();

                // Devices are meshes, of any type, that have a grp synonym property with a
                // non-null value.
                List<Mesh> devicesInRoom = meshes.Where(p =>
                    p.properties.Any(a => sinonims.similary["grp"].Contains(a.Name)
                                          && a.Value != null)).ToList();

                Dictionary<int, int> linkDeviceToRoom = new Dictionary<int, int>();
                List<int> noInRoom = new List<int>();

                // Копим границы комнат
                Dictionary<int, (Point3D, Point3D)> room_bound = new Dictionary<int, (Point3D, Point3D)>();

                // Rooms without triangles are removed in place. Decrementing i makes the loop
                // revisit the index that the next room shifted into.
                for (int i = 0; i < rooms.Count; i++)
                {
                    // Удаляем из обработки комнаты, которые не имеют триангуляции (полигонов/граней)
                    if (rooms[i].GetTriangleCount() == 0)
                    {
                        logger.Warn($"Пропущена комната Id {rooms[i].id}, отсутствует геометрия комнаты");
                        rooms.RemoveAt(i);
                        i--;
                    }
                }

                foreach (Mesh r in rooms)
                {
                    if (r.GetTriangleCount() > 0)
                    {
                        room_bound.Add(r.id, r.BoundingBoxDiagonal());
                    }
                }

                // Devices are processed concurrently. linkDeviceToRoom is the shared result and is
                // written under a lock, because Dictionary<TKey,TValue> does not support
                // concurrent writes.
                Parallel.ForEach(devicesInRoom, (device) =>
                {
                    // Both centres are needed: the bounding-box centre for the rectangle
                    // prefilter, and the centre vertex as the start of the vertical probe.
                    if (!device.BoundingBoxCenter().HasValue || !device.CenterVertice().HasValue)
                        return;

                    foreach (Mesh room in rooms)
                    {
                        if (room.IsPointInRect(device.BoundingBoxCenter().Value))
                        {
                            bool room_flag = false;

                            // The probe keeps the device's X and Y and runs vertically from its
                            // centre vertex to the Z of the first vertex of the room's first
                            // triangle.
                            Point3D a = new Point3D() { X = device.CenterVertice().Value.X, Y = device.CenterVertice().Value.Y, Z = room.Grids[0].Triangles[0].V1.Z };

                            // Probes longer than 1000 units are logged and that room is skipped.
                            // Example: a centre vertex at Z = 800 over a room at Z = 0 gives
                            // length 800 and is tested; at Z = 3500 the length is 3500 and the
                            // room is passed over.
                            if ((a - device.CenterVertice().Value).Length > 1000)
                            {
                                logger.Error($"Аномальная длина отрезка {(a - device.CenterVertice().Value).Length}, от устройства Id {device.id}");
                                continue;
                            }

                            {
                                foreach (Grid grid in room.Grids)
                                {
                                    // A hit against any grid's triangles links the device, and the
                                    // room's remaining grids are not tested.
                                    if (Triangle.SegmentIntersectsTriangles_Parallel(device.CenterVertice().Value, a, grid.Triangles, out Point3D? p1))
                                    {
                                        room_flag = true;

                                        lock (linkDeviceToRoom)
                                        {
                                            // For one device, rooms are tried in list order, so
                                            // the first room whose probe hits is kept and later
                                            // hits are ignored.
                                            if (!linkDeviceToRoom.ContainsKey(device.id))
                                            {
                                                linkDeviceToRoom.Add(device.id, room.id);
                                            }
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                    }
                });

                // Only devices that got a room continue. They are taken from meshes so that their
                // property lists are available.
                List<int> meshIds = linkDeviceToRoom.Select(p => p.Key).ToList();

                List<Mesh> devicesToAssign = meshes.Where(a => meshIds.Contains(a.id)).ToList();

                // Установка свойств комнаты по предопределенным именам для устройств
                Dictionary<int, Dictionary<Guid, object>> props = new Dictionary<int, Dictionary<Guid, object>>();

                foreach (Mesh d in devicesToAssign)
                {
                    try
                    {
                        if (linkDeviceToRoom.TryGetValue(d.id, out int roomId))
                        {
                            // The room's name and number come from its first roomName and
                            // roomNumber synonym properties. A missing property or a null value
                            // gives null, and the device is skipped with an error.
                            Mesh room = rooms.Where(p => p.id == roomId).SingleOrDefault();

                            string roomName = room?.properties.FirstOrDefault(p1 => sinonims.similary["roomName"].Contains(p1.Name)).Value?.ToString();
                            string roomNumber = room?.properties.FirstOrDefault(p2 => sinonims.similary["roomNumber"].Contains(p2.Name)).Value?.ToString();

                            if (roomNumber == null || roomName == null)
                            {
                                logger.Error($"Комната ID {room.id} не содержит имя или номер. Присваивание не проводилось.");
                                continue;
                            }

                            // The device's own roomName and roomNumber properties supply the Guid
                            // keys for the write.
                            Property roomNameDevice = d.properties.Where(p => sinonims.similary["roomName"].Contains(p.Name)).FirstOrDefault();
                            Property roomNumberDevice = d.properties.Where(p => sinonims.similary["roomNumber"].Contains(p.Name)).FirstOrDefault();

                            // If both properties resolve to the same Id, the initializer throws;
                            // the catch below logs it and that device is left out.
                            Dictionary<Guid, object> dic = new Dictionary<Guid, object>() { { roomNameDevice.Id, roomName }, { roomNumberDevice.Id, roomNumber } };

                            props.Add(d.id, dic);

                            // count rises for each device added to props, before anything is
                            // written to the model.
                            count++;
                        }
                    }
                    catch (Exception ex) 
                    { 
                    logger.Error(ex, $"Ошибка установки свойств комнаты для ID {d.id}"); 
                    }
                }

                import.SetMeshesPropertyValues(props);
            }
            catch (Exception ex) 
            { 
                logger.Error(ex, "Критическая ошибка при определении свойств комнаты дял переноса в свойства обьекта"); 
            }

            logger.Info("Завершено определение устройств по комнатам");

            return count;
        }
    }
}
