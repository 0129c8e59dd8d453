/*
 * Turns an RST style capture request into a call on the import App and wraps the outcome in a
 * result whose Status is "success" or "error". Capture validates the request and resolves the
 * entity type through RstEntityTypeMap to the collection names and model object type it passes on.
 * It then decodes the optional base64 RST payload, copies the parameter descriptions into capture
 * arguments, and asks the App to capture the style from the current selection. Request and capture
 * failures come back as error results with a message.
 */
using Velveren.Import.Renga;

namespace RenteVo.Warehouse.Rst;

public sealed class RstStyleCaptureService {
    private readonly Velveren.Import.Renga.App _import;

    /// <summary>
    /// A null import throws here, whereas request problems in Capture are reported through the
    /// result.
    /// </summary>
    public RstStyleCaptureService(Velveren.Import.Renga.App import) {
        _import = import ?? throw new ArgumentNullException(nameof(import));
    }

    public RstStyleCaptureResult Capture(RstStyleCaptureRequest request) {
        if (request is null)
        {
            return Error("Неверный формат запроса.");
        }

        if (request.EntityTypeId == Guid.Empty)
        {
            return Error("Не указан тип объекта RST-пакета.");
        }

        RstEntityTypeMap.EntityTypeEntry? entry = RstEntityTypeMap.Find(request.EntityTypeId);
        if (entry is null)
        {
            return Error($"Неизвестный entityTypeId {request.EntityTypeId}.");
        }

        // bin stays null when no payload is given, and the capture still runs. Invalid base64
        // stops it with an error result.
        byte[]? bin = null;
        if (!string.IsNullOrWhiteSpace(request.RstBinBase64))
        {
            try
            {
                bin = Convert.FromBase64String(request.RstBinBase64);
            }
            catch (FormatException ex)
            {
                return Error("Неверный формат RST-файла: " + ex.Message);
            }
        }

        // Null parameter or enum item lists become empty lists, so the import call receives
        // non-null collections.
        var args = new RstStyleCaptureArgs {
            EntityTypeId = request.EntityTypeId,
            RstHash = request.RstHash,
            RstVersion = request.RstVersion,
            Parameters = request.Parameters?.Select(p => new RstStyleCaptureParameter {
                Name = p.Name,
                Type = p.Type,
                EnumItems = (p.EnumItems ?? new List<RstCaptureEnumItem>()).Select(i => new RstStyleCaptureEnumItem {
                    Key = i.Key,
                    Text = i.Text
                }).ToList()
            }).ToList() ?? new List<RstStyleCaptureParameter>()
        };

        RstCapturedStyle captured = _import.CaptureRstStyleFromSelection(
            request.EntityTypeId,
            entry.CategoryCollectionName,
            entry.StyleCollectionName,
            entry.ModelObjectType,
            entry.DisplayName,
            args.RstHash,
            args.RstVersion,
            args.Parameters,
            bin);

        if (!captured.Success)
        {
            return Error(captured.Message);
        }

        // Captured fields are copied only on success. Error results carry only Status and Message.
        return new RstStyleCaptureResult {
            Status = "success",
            Message = captured.Message,
            StyleName = captured.StyleName,
            CategoryId = captured.CategoryId,
            CategoryName = captured.CategoryName,
            RengaEntityTypeDisplayName = captured.RengaEntityTypeDisplayName,
            CategoryCollectionName = captured.CategoryCollectionName,
            CategoryResolveMethod = captured.CategoryResolveMethod,
            Values = captured.Values,
            Warnings = captured.Warnings
        };
    }

    private static RstStyleCaptureResult Error(string message) {
        return new RstStyleCaptureResult {
            Status = "error",
            Message = message
        };
    }
}
