namespace RenteVo.Flight
{
    /// <summary>
    /// Шаги, которыми RestoreViewState восстанавливает вид (для журнала)
    /// </summary>
    internal static class FlightViewRestoreVisibility
    {
        public static List<string> PlanSteps(int isolateCount)
        {
            var steps = new List<string> { "camera", "viewStyle" };
            if (isolateCount > 0) steps.Add("isolate");
            steps.Add("objectStyles");
            return steps;
        }
    }
}
