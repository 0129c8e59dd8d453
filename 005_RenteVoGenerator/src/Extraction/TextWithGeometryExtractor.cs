/*
 * Collects text items from a list of model object ids. Each id is looked up and kept only if its
 * object type equals ModelTextGuid and it yields non-blank text from its rich text. Each kept
 * object becomes a TextItem with trimmed text, a normalized bounding box shifted by the placement
 * origin, and its level id. An exception for one id skips only that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using Velveren.Transfer;

namespace RenteVo.Generator.Extraction
{
    /// <summary>
    /// Extracts text objects from selected model object IDs.
    /// </summary>
    public static class TextWithGeometryExtractor
    {
        private static readonly Guid ModelTextGuid = new Guid("da557027-f243-4331-bb5b-853abc437cd7");

        /// <summary>
        /// Bounds keep MinX &lt;= MaxX and MinY &lt;= MaxY; LevelId is 0 for objects that are not
        /// level objects.
        /// </summary>
        public record TextItem(int Id, string Text, double MinX, double MaxX, double MinY, double MaxY, int LevelId);

        /// <summary>
        /// Extract all ModelText objects from the selected IDs.
        /// </summary>
        public static List<TextItem> ExtractFromIds(IApplication app, IList<int> ids)
        {
            var items = new List<TextItem>();
            // A null app, project, model or id list, or an empty id list, gives an empty list.
            if (app?.Project?.Model == null || ids == null || ids.Count == 0) return items;

            var collection = app.Project.Model.GetObjects();
            foreach (var id in ids)
            {
                try
                {
                    var mo = collection.GetById(id);
                    if (mo == null || mo.ObjectType != ModelTextGuid) continue;

                    var textObj = mo as ITextObject;
                    if (textObj == null) continue;

                    var doc = textObj.GetRichTextDocument();
                    if (doc == null) continue;

                    // Plain text is taken from the rich text document; blank results are skipped.
                    var text = TextNumberingTransferService.ExtractTextFromRichText(doc);
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    var br = textObj.BoundRect;
                    double minX = br.Left, maxX = br.Right;
                    double minY = br.Bottom, maxY = br.Top;

                    // BoundRect edges are swapped where needed so that min never exceeds max: Left
                    // 5 and Right 2 become MinX 2 and MaxX 5.
                    if (minX > maxX) { var t = minX; minX = maxX; maxX = t; }
                    if (minY > maxY) { var t = minY; minY = maxY; maxY = t; }

                    // Apply Placement3D offset to BoundRect so it is in model-global coordinates.
                    var levelObj = mo as ILevelObject;
                    if (levelObj != null)
                    {
                        var placement = levelObj.GetPlacement();
                        if (placement != null)
                        {
                            // Only the placement origin's X and Y are added to the bounds.
                            var pos = placement.Origin;
                            minX += pos.X; maxX += pos.X;
                            minY += pos.Y; maxY += pos.Y;
                        }
                    }

                    var levelObjForLevel = mo as ILevelObject;
                    int levelId = levelObjForLevel?.LevelId ?? 0;

                    // Exceptions for this id are swallowed by the empty catch below, so one
                    // failing object does not stop the rest.
                    items.Add(new TextItem(id, text.Trim(), minX, maxX, minY, maxY, levelId));
                }
                catch { }
            }

            return items;
        }
    }
}
