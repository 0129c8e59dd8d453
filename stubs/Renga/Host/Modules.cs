// Stand-in for the host application: what 008 Modules calls - properties and parameters by id,
// writes by unit, a property's reset to the value of its type's expression, expressions and
// assignments of the property manager, moving a placement.
using System.Globalization;

namespace Renga
{
    public partial class Entity
    {
        bool IPropertyContainer.Contains(Guid propertyId) => Properties.Any(p => p.Guid == propertyId);

        IProperty IPropertyContainer.Get(Guid propertyId)
        {
            var property = Properties.FirstOrDefault(p => p.Guid == propertyId);
            if (property != null) property.Owner = this;
            return property;
        }

        bool IParameterContainer.Contains(Guid parameterId) => HostParameters.Any(p => p.Guid == parameterId);
    }

    public partial class Parameter
    {
        /// <summary>
        /// Параметр только для чтения (поле "readOnly" файла проекта)
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Сущность, из контейнера которой свойство получено (для сброса по выражению)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        internal Entity Owner;

        Guid IProperty.Id => Guid;

        /// <summary>
        /// Сброс к расчетному значению: выражение свойства для типа объекта - число, строка в
        /// кавычках или имя параметра/количества объекта; без выражения - значение пусто
        /// </summary>
        public void ResetValue()
        {
            var owner = Owner as ModelObject;
            var expression = owner?.Project?.Definition(Guid)?.ExpressionFor(owner.ObjectType)?.Trim();
            Value = string.IsNullOrEmpty(expression) ? null : Evaluate(owner, expression);
        }

        private static object Evaluate(ModelObject owner, string expression)
        {
            if (double.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            if (expression.Length >= 2 && expression[0] == '"' && expression[expression.Length - 1] == '"') return expression.Substring(1, expression.Length - 2);
            var parameter = owner.Parameters.FirstOrDefault(p => p.Name == expression);
            if (parameter != null) return parameter.Value;
            return owner.Quantities.TryGetValue(expression, out var quantity) ? quantity : null;
        }

        public void SetBooleanValue(bool value) => Value = value;
        public void SetLengthValue(double value, LengthUnit unit) => Value = value / Units.Length(unit);
        public void SetAreaValue(double value, AreaUnit unit) => Value = value / Units.Area(unit);
        public void SetVolumeValue(double value, VolumeUnit unit) => Value = value / Units.Volume(unit);
        public void SetMassValue(double value, MassUnit unit) => Value = value / Units.Mass(unit);
        public void SetAngleValue(double value, AngleUnit unit) => Value = value;
    }

    public partial class Project
    {
        internal PropertyDefinition Definition(Guid id) => ((PropertyManager)PropertyManager).Definition(id);
    }

    public partial class PropertyDefinition
    {
        /// <summary>
        /// Выражение для типа объекта (ключи - Guid типа строкой в любом регистре)
        /// </summary>
        public string ExpressionFor(Guid objectType) =>
            Expressions.FirstOrDefault(e => Guid.TryParse(e.Key, out var type) && type == objectType).Value;
    }

    public partial class PropertyManager
    {
        internal PropertyDefinition Definition(Guid id) => _definitions.FirstOrDefault(d => d.Id == id);

        public Guid GetPropertyId(int index) => _definitions[index].Id;
        public string GetPropertyName(Guid propertyId) => Definition(propertyId)?.Name;

        /// <summary>
        /// Свойство назначено типу: у типа есть его выражение или свойство есть у объекта этого типа
        /// </summary>
        public bool IsPropertyAssignedToType(Guid propertyId, Guid objectType) =>
            Definition(propertyId)?.ExpressionFor(objectType) != null
            || _project.Objects.Any(o => o.ObjectType == objectType && o.Properties.Any(p => p.Guid == propertyId));

        public string GetExpression(Guid propertyId, Guid objectType) => Definition(propertyId)?.ExpressionFor(objectType) ?? "";
        public string GetExpressionS(string propertyId, string objectType) => GetExpression(Guid.Parse(propertyId), Guid.Parse(objectType));
    }

    public partial class ModelObject
    {
        public string ObjectTypeS => ObjectType.ToString();
    }
}
