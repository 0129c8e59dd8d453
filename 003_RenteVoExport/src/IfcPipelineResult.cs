/*
 * Records the outcome of each IFC preparation step and whether the export may continue.
 */
using System.Collections.Generic;

namespace RenteVo.Export
{
    public class IfcPipelineStep
    {
        public string Step { get; set; }
        public IfcPipelineStepState State { get; set; }
        public string Message { get; set; }
    }

    public class IfcPipelineResult
    {
        public List<IfcPipelineStep> Steps { get; } = new List<IfcPipelineStep>();
        public bool CanContinue { get; set; } = true;
    }
}
