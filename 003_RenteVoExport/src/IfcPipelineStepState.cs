/*
 * Outcome of a pipeline step: still pending, succeeded, warned, or failed.
 */
namespace RenteVo.Export;

public enum IfcPipelineStepState
{
    Pending,
    Success,
    Warning,
    Error
}
