/*
 * Settable data for the page. Values and Warnings start empty, so a fresh result serializes them
 * as {} and [], while its strings stay null and CategoryId stays 0.
 */
namespace RenteVo.Warehouse.Rst;

/// <summary>Ответ RstStyleCaptureFromSelection странице</summary>
public sealed class RstStyleCaptureResult
{
    public string Status { get; set; }
    public string Message { get; set; }
    public string StyleName { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string RengaEntityTypeDisplayName { get; set; }
    public string CategoryCollectionName { get; set; }
    public string CategoryResolveMethod { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
