namespace RenteVo.Modules
{
    /// <summary>
    /// Русские названия типов объектов по имени члена ObjectTypes; без названия - имя как есть
    /// </summary>
    internal static class RengaEntityTypeLabels
    {
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["AssemblyInstance"] = "Сборка", ["Beam"] = "Балка", ["Column"] = "Колонна", ["Door"] = "Дверь",
            ["Duct"] = "Воздуховод", ["ElectricDistributionBoard"] = "Электрический щит", ["Element"] = "Элемент",
            ["Elevation"] = "Отметка", ["Floor"] = "Перекрытие", ["Level"] = "Уровень", ["LightingFixture"] = "Светильник",
            ["Line3D"] = "Линия", ["LineElectricalCircuit"] = "Линия электрической цепи", ["Pipe"] = "Труба",
            ["Plate"] = "Пластина", ["Railing"] = "Ограждение", ["Ramp"] = "Пандус", ["Roof"] = "Крыша",
            ["Room"] = "Помещение", ["Route"] = "Трасса", ["Stair"] = "Лестница", ["Wall"] = "Стена",
            ["Window"] = "Окно", ["WiringAccessory"] = "Электроустановочное изделие",
        };

        public static string ToRussian(string memberName) =>
            memberName != null && Labels.TryGetValue(memberName, out var label) ? label : memberName;
    }
}
