/*
 * Draws a cabinet's DALI structural schema onto the drawing open in Renga. GenerateSchemaOnDrawing
 * loads the schema from SchemaDataService and finds the drawing whose Id matches the view's
 * represented entity. Then, inside one undoable operation, it places DXF template references
 * through InsertDxfTemplate and text labels through CreateDrawingTextEx for the cabinet, for each
 * line and for each device group. The helpers return -1 instead of throwing, so a missing template
 * or label only lowers the object count; any other exception rolls the operation back and ends up
 * in the result message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using RenteVo.ObjectManager.Model;
using Renga;

namespace RenteVo.ObjectManager.Services
{
    /// <summary>
    /// Holds no drawing state between calls; every call to GenerateSchemaOnDrawing reads fresh
    /// schema data and writes to whichever drawing is active.
    /// </summary>
    public class SchemaDrawingGenerator
    {
        private readonly Handling _handling;
        private readonly SchemaDataService _dataService;
        /// <summary>
        /// Folder named Templates next to the executing assembly; InsertDxfTemplate resolves DXF
        /// file names against it.
        /// </summary>
        private readonly string _templatesPath;


        /// <summary>
        /// Renga entity type ids passed as TypeId when creating text objects and DXF reference
        /// objects on the drawing.
        /// </summary>
        private static readonly Guid DrawingTextTypeId = new Guid("688cce66-411f-44a2-a5cc-149bdde3169c");
        private static readonly Guid DrawingReferenceDrawingTypeId = new Guid("939595f1-a6a7-4ee7-9a54-27950f209e92");


        /// <summary>
        /// Layout sizes in drawing units; the code multiplies them by p.Scale where it uses them.
        /// </summary>
        private const double CABINET_WIDTH = 50.0;
        private const double CABINET_HEIGHT = 240.0;
        private const double BLOCK_HEIGHT = 32.0;       
        private const double SHEET_HEIGHT = 297.0;      
        private const double CABINET_LEFT_MARGIN = 60.0;
        private const double CABINET_Y_OFFSET = 121.5; 
        private const double LINE_LABEL_OFFSET = 15.0;  

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The templates path is fixed here, so moving the assembly also moves where DXF templates
        /// are looked up.
        /// </summary>
        public SchemaDrawingGenerator(Handling handling, SchemaDataService dataService)
        {
            _handling = handling;
            _dataService = dataService;
            _templatesPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "Templates"
            );
        }


        /// <summary>
        /// Returns a result instead of throwing: each early exit leaves Success false with only
        /// Message set, and exceptions from any step are logged and copied into Message. On
        /// success, CreatedObjectIds lists every object made, in creation order.
        /// </summary>
        public SchemaGenerateResult GenerateSchemaOnDrawing(SchemaGenerateParams p, Renga.IView drawingView)
        {
            var result = new SchemaGenerateResult
            {
                Success = false,
                Message = "",
                ObjectsCreated = 0,
                CreatedObjectIds = new List<int>()
            };

            try
            {

                // Needs at least one line; a null schema, null Lines or empty Lines stops here
                // before the project is touched.
                var schema = _dataService.GetSchemaData(p.CabinetId);
                if (schema == null || schema.Lines == null || schema.Lines.Count == 0)
                {
                    result.Message = "Нет данных для генерации схемы";
                    return result;
                }

                var project = _handling.import.GetProject();
                if (project == null)
                {
                    result.Message = "Проект не открыт";
                    return result;
                }


                var drawings = project.Drawings2;
                if (drawings == null || drawings.Count == 0)
                {
                    result.Message = "Нет чертежей в проекте";
                    return result;
                }


                Renga.IModel drawingModel = null;
                Renga.IEntity drawingEntity = null;


                // Stays 0 when the view is not an IModelView, so the search below is skipped and
                // the method reports that the drawing model was not found.
                int representedEntityId = 0;
                if (drawingView is Renga.IModelView modelView)
                {
                    representedEntityId = modelView.RepresentedEntityId;
                }


                if (representedEntityId > 0)
                {
                    // Linear scan by index; a drawing is accepted only if its Id matches and it
                    // also implements IModel. Exceptions from that check are swallowed so the scan
                    // can go on.
                    for (int i = 0; i < drawings.Count; i++)
                    {
                        var drawing = drawings.GetByIndex(i);
                        if (drawing != null && drawing.Id == representedEntityId)
                        {
                            try
                            {
                                if (drawing is Renga.IModel matchModel)
                                {
                                    drawingModel = matchModel;
                                    drawingEntity = drawing;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                }


                if (drawingModel == null)
                {
                    result.Message = "Не удалось найти модель активного чертежа. Откройте чертеж и попробуйте снова.";
                    return result;
                }


                // Everything created after Start belongs to this undo operation: Apply at the end
                // commits it, and Rollback in the catch discards partly built content.
                var op = project.CreateOperationWithUndo(drawingEntity.UniqueId);
                op.Start();

                try
                {
                    int objectsCreated = 0;
                    double baseX = CABINET_LEFT_MARGIN;
                    // Vertical baseline from sheet and cabinet height. At scale 1: 297/2 + 240/2 =
                    // 268.5.
                    double baseY = SHEET_HEIGHT / 2 + (CABINET_HEIGHT * p.Scale) / 2;


                    double offsetY = CABINET_Y_OFFSET * p.Scale;

                    // At scale 1 the cabinet frame sits at x 60, y 268.5 - 240 + 121.5 = 150.
                    var cabinetObjId = InsertDxfTemplate(
                        drawingModel,
                        "aw_schema_cabinet.dxf",
                        baseX,
                        baseY - CABINET_HEIGHT * p.Scale + offsetY,
                        p.Scale
                    );
                    // Only positive ids are counted; -1 from a failed insert is left out of both
                    // the list and the count.
                    if (cabinetObjId > 0)
                    {
                        result.CreatedObjectIds.Add(cabinetObjId);
                        objectsCreated++;
                    }


                    double tableX = baseX;
                    double tableY = baseY - CABINET_HEIGHT * p.Scale + offsetY;
                    double tableWidth = CABINET_WIDTH * p.Scale;


                    // Only null falls back to "Name №Number"; an empty long name is used as it is.
                    string fullCabinetName = schema.CabinetLongName ??
                        (schema.CabinetName + " №" + schema.CabinetNumber);

                    // At scale 1 the name is placed at x 60 + 14 = 74 and y 150 + 120 - 234 = 36.
                    double tableNameX = tableX + 14.0 * p.Scale;
                    double tableNameY = tableY + 120.0 * p.Scale - 234.0 * p.Scale;
                    // rotate90 turns the text baseline upward so the cabinet name runs along the
                    // tall frame inside a 228 by 28 box.
                    int tableNameId = CreateDrawingTextEx(
                        drawingModel,
                        fullCabinetName,
                        tableNameX,
                        tableNameY,
                        (float)4, 
                        "GOST B",
                        228.0, 
                        28.0,
                        out bool tableNameSet, rotate90: true);
                    if (tableNameId > 0)
                    {
                        result.CreatedObjectIds.Add(tableNameId);
                        objectsCreated++;
                    }
                    // At scale 1 tableRightX = 60 + 50 + 5 = 115 and the first line's row is at
                    // circleY = 268.5 - 30 = 238.5.
                    double tableRightX = tableX + tableWidth + 5 * p.Scale;
                    double circleY = baseY - 30 * p.Scale;

                    // Lines are drawn top to bottom: after each line circleY drops by
                    // p.LineSpacing, and that step is not multiplied by Scale.
                    foreach (var line in schema.Lines)
                    {

                        string lineCentralLabel = $"DALI {schema.CabinetNumber}.{line.LineNumber}";


                        // At scale 1: circleX = 115 - 30 = 85 and circleYLine = 238.5 + 15 - 30 =
                        // 223.5.
                        double circleX = tableRightX - 30 * p.Scale;
                        double circleYLine = circleY + LINE_LABEL_OFFSET * p.Scale - 30 * p.Scale;


                        int circleId = CreateDrawingTextEx(
                            drawingModel,
                            lineCentralLabel,
                            circleX,
                            circleYLine,
                            3,
                            "GOST B",
                            20.0,
                            6.0,
                            out _);
                        if (circleId > 0)
                        {
                            result.CreatedObjectIds.Add(circleId);
                            objectsCreated++;
                        }

                        // One decimal place, for example 12.5 mA. The +1 offset on y is not
                        // scaled, unlike the 8 * Scale gap above it.
                        string lineCurrentText = $"{line.TotalCurrent:F1} мА";
                        double textY = circleYLine - 8 * p.Scale;
                        int textId = CreateDrawingTextEx(
                            drawingModel,
                            lineCurrentText,
                            circleX,
                            textY + 1,
                            (float)(2.2),
                            "GOST B",
                            15.0,
                            6.0,
                            out _);
                        if (textId > 0)
                        {
                            result.CreatedObjectIds.Add(textId);
                            objectsCreated++;
                        }

                        string deviceCountText = $"{line.TotalDeviceCount} шт.";
                        // The count sits 18 * Scale right of the line label, shifted left by a
                        // fixed 3 units that do not scale.
                        double countX = circleX + 18 * p.Scale;
                        int countId = CreateDrawingTextEx(
                            drawingModel,
                            deviceCountText,
                            countX - 3,
                            textY + 1,
                            (float)(2.2),
                            "GOST B",
                            12.0,
                            6.0,
                            out _);
                        if (countId > 0)
                        {
                            result.CreatedObjectIds.Add(countId);
                            objectsCreated++;
                        }

                        // Node circle x works out to circleX - 5 * Scale, which is 80 at scale 1.
                        var nodeId = InsertDxfTemplate(
                            drawingModel,
                            "aw_schema_node_circle.dxf",
                            circleX - 10 * p.Scale + 5 * p.Scale,
                            circleYLine,
                            p.Scale);

                        if (nodeId > 0)
                        {
                            result.CreatedObjectIds.Add(nodeId);
                            objectsCreated++;
                        }

                        // Смещение блоков в линии вправо
                        double currentBlockX = tableRightX + (0 * p.Scale);
                        // Group blocks run rightward along the line's row from tableRightX;
                        // currentBlockX restarts for each line and grows by p.BlockSpacing, which
                        // is not scaled.
                        foreach (var deviceGroup in line.DeviceGroups)
                        {

                            var deviceObjId = InsertDxfTemplate(
                                drawingModel,
                                "aw_schema_device_block.dxf",
                                currentBlockX,
                                circleY,
                                p.Scale
                            );
                            if (deviceObjId > 0)
                            {
                                result.CreatedObjectIds.Add(deviceObjId);
                                objectsCreated++;
                            }


                            // Label anchor for the group: genDeviceY = circleY - 11 * Scale. Count
                            // and current sit at +22 * Scale, the number range at +12 * Scale and
                            // the type name at +2 * Scale.
                            double genDeviceX = currentBlockX - 3 * p.Scale;
                            double genDeviceY = circleY - 16 * p.Scale + 5 * p.Scale;

                            var deviceCount = $"{deviceGroup.Count} шт.";
                            int devicesCountId = CreateDrawingTextEx(
                                drawingModel,
                                $"{deviceCount}",
                                (float)(genDeviceX),
                                (float)(genDeviceY + 22.0 * p.Scale),
                                (float)(2.2),
                                "GOST B",
                                18.0,
                                4.0,
                                out _);

                            if (devicesCountId > 0)
                            {
                                result.CreatedObjectIds.Add(devicesCountId);
                                objectsCreated++;
                            }

                            // TotalCurrent is Count × CurrentPerDevice, so 10 devices at 2 mA
                            // print "20.0 мА".
                            var generiCurrentValue = $"{deviceGroup.TotalCurrent:F1} мА";
                            int devicesGenCurrentId = CreateDrawingTextEx(
                                drawingModel,
                                $"{generiCurrentValue}",
                                (float)(genDeviceX + 20.0 * p.Scale),
                                (float)(genDeviceY + 22.0 * p.Scale),
                                (float)(2.2),
                                "GOST B",
                                18.0,
                                4.0,
                                out _);

                            if (devicesGenCurrentId > 0)
                            {
                                result.CreatedObjectIds.Add(devicesGenCurrentId);
                                objectsCreated++;
                            }


                            // Диапазон номеров: собираем список непустых Range по всем комбинациям
                            string rangeText = null;
                            // A non-empty NumberRanges list takes priority over NumberRange. If
                            // every entry's Range is empty, no range text is drawn at all. Several
                            // ranges are joined, for example "1-4, 18-23".
                            if (deviceGroup.NumberRanges != null && deviceGroup.NumberRanges.Count > 0)
                            {
                                var nonEmptyRanges = deviceGroup.NumberRanges
                                    .Where(r => !string.IsNullOrEmpty(r.Range))
                                    .Select(r => r.Range)
                                    .ToList();
                                if (nonEmptyRanges.Any())
                                {
                                    rangeText = string.Join(", ", nonEmptyRanges);
                                }
                            }
                            else if (!string.IsNullOrEmpty(deviceGroup.NumberRange))
                            {
                                rangeText = deviceGroup.NumberRange;
                            }
                            if (!string.IsNullOrEmpty(rangeText))
                            {
                                int textId2 = CreateDrawingTextEx(
                                    drawingModel,
                                    rangeText,
                                    genDeviceX,
                                    (float)(genDeviceY + 12.0 * p.Scale),
                                    (float)(2.2),
                                    "GOST B",
                                    36.0,
                                    8.0,
                                    out _);
                                if (textId2 > 0)
                                {
                                    result.CreatedObjectIds.Add(textId2);
                                    objectsCreated++;
                                }
                            }


                            // A null DeviceType still produces an empty text object, because
                            // CreateRichTextToken replaces null text with "".
                            var devTypeName = deviceGroup.DeviceType;
                            int textIdDevice = CreateDrawingTextEx(
                                drawingModel,
                                devTypeName,
                                genDeviceX,
                                genDeviceY + 2.0 * p.Scale,
                                (float)(2.2),
                                "GOST B",
                                36.0,
                                8.0,
                                out _);

                            if (textIdDevice > 0)
                            {
                                result.CreatedObjectIds.Add(textIdDevice);
                                objectsCreated++;
                            }


                            currentBlockX += p.BlockSpacing;
                        }


                        circleY -= p.LineSpacing;
                    }


                    // Commits only after every line and group is drawn; objectsCreated counts only
                    // the ids above 0.
                    op.Apply();

                    result.Success = true;
                    result.ObjectsCreated = objectsCreated;
                    result.Message =
                        $"Схема '{schema.CabinetName}' создана " +
                        $"({schema.Lines.Count} линий, {objectsCreated} объектов)";
                }
                catch (Exception ex)
                {

                    // Rolls back first so no partial schema remains, then wraps and rethrows; the
                    // outer catch turns this into the result message, so the method still returns
                    // normally.
                    op.Rollback();
                    throw new Exception("Ошибка при создании объектов: " + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка генерации схемы");
                result.Message = "Ошибка: " + ex.Message;
            }

            return result;
        }


        /// <summary>
        /// Returns the new object's id, or -1 when the file is missing, when CreateObject returns
        /// null or when anything throws. Scale is passed as the length of the X-axis vector, with
        /// no rotation.
        /// </summary>
        private int InsertDxfTemplate(IModel drawingModel, string dxfFileName, double x, double y, double scale = 1.0)
        {
            try
            {
                string dxfPath = Path.Combine(_templatesPath, dxfFileName);
                if (!File.Exists(dxfPath))
                {
                    logger.Warn($"DXF шаблон не найден: {dxfPath}");
                    return -1;
                }

                var newEntityArgs = drawingModel.CreateNewEntityArgs();
                newEntityArgs.TypeId = DrawingReferenceDrawingTypeId;
                newEntityArgs.FilePath = dxfPath;
                newEntityArgs.Placement2D = new Placement2D
                {
                    Origin = new Point2D { X = x, Y = y },
                    xAxis = new Vector2D { X = scale, Y = 0.0 }
                };

                var entityObj = drawingModel.CreateObject(newEntityArgs);
                if (entityObj != null)
                {

                    return entityObj.Id;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка вставки DXF шаблона: {dxfFileName}");
                return -1;
            }
            return -1;
        }


        /// <summary>
        /// Black, non-bold, non-italic text. Null text becomes "" and a null font becomes "GOST B";
        /// fontSize is used as the cap height.
        /// </summary>
        private static RichTextToken CreateRichTextToken(string text, string fontFamily, float fontSize)
        {
            return new RichTextToken
            {
                Text = text ?? "",
                FontFamily = fontFamily ?? "GOST B",
                FontCapSize = fontSize,
                FontColor = new Color { Red = 0, Green = 0, Blue = 0, Alpha = 255 },
                FontStyle = new FontStyle { Bold = 0, Italic = 0, Underline = 0 }
            };
        }

        /// <summary>
        /// Creates a text object at (x, y), optionally sets its bounding box, then writes a single
        /// token. It returns the id, or -1 on any failure. textSet turns true only once text has
        /// actually been written, so a caller can tell an empty object from a filled one.
        /// </summary>
        private int CreateDrawingTextEx(
            IModel drawingModel,
            string text,
            double x,
            double y,
            float fontSize,
            string fontFamily,
            double boundRectWidth,
            double boundRectHeight,
            out bool textSet,
            bool rotate90 = false)
        {
            textSet = false;
            try
            {
                var newEntityArgs = drawingModel.CreateNewEntityArgs();

                newEntityArgs.TypeId = DrawingTextTypeId;
                newEntityArgs.Placement2D = new Placement2D
                {
                    Origin = new Point2D { X = x, Y = y },
                    xAxis = rotate90
                        ? new Vector2D { X = 0.0, Y = 1.0 }
                        : new Vector2D { X = 1.0, Y = 0.0 }
                };

                var entityObj = drawingModel.CreateObject(newEntityArgs);
                if (entityObj == null)
                {
                    logger.Warn($"Не удалось создать DrawingText объект для текста: {text}");
                    return -1;
                }

                var drawingText = entityObj as ITextObject;
                // The box is set only when both sizes are positive; otherwise the object keeps its
                // default bounds.
                if (boundRectWidth > 0 && boundRectHeight > 0)
                {
                    drawingText.BoundRect = new Rect
                    {
                        Left = 0.0,
                        Bottom = 0.0,
                        Right = boundRectWidth,
                        Top = boundRectHeight
                    };
                }

                var richText = drawingText.GetRichTextDocument();
                // Throwing here lands in the outer catch, so the method returns -1 with textSet
                // still false.
                if (richText == null)
                {
                    throw new InvalidOperationException(
                        $"GetRichTextDocument() вернул null для DrawingText ID={entityObj.Id}");
                }

                var token = CreateRichTextToken(text, fontFamily, fontSize);
                // AppendParagraph is tried first. If it throws, the fallback inserts the token at
                // the start of paragraph 0, and a failure there also ends in the outer catch with
                // -1.
                try
                {
                    richText.AppendParagraph(new[] { token });
                    textSet = true;
                    logger.Debug($"DrawingText создан: ID={entityObj.Id}, Text=\"{text}\" (AppendParagraph)");
                    return entityObj.Id;
                }
                catch (Exception appendEx)
                {
                    logger.Debug(appendEx, $"CreateDrawingTextEx: AppendParagraph не удался, используем GetParagraph+Token");
                }

                var paragraph = richText.GetParagraph(0);
                paragraph.InsertToken(0, token);
                textSet = true;
                logger.Debug($"DrawingText создан: ID={entityObj.Id}, Text=\"{text}\"");
                return entityObj.Id;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка создания DrawingText: {text}");
                return -1;
            }
        }
    }
}
