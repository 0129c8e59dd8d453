/*
 * Plain data holders for one object, with its properties, parameters and the entities it refers
 * to; none of these classes has any logic. ReferencedEntity has the same property and parameter
 * lists as ObjectInfo and can contain further ReferencedEntity values, so the data forms a tree
 * whose depth is set only by whoever fills it.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Информация об объекте Renga
    /// </summary>
    public class ObjectInfo
    {
        public int Id { get; set; }
        public Guid UniqueId { get; set; }
        public string Name { get; set; }
        public string ObjectType { get; set; }
        public string ObjectTypeGuid { get; set; }
        /// <summary>
        /// Nullable, so an object can have no value here; the class does not keep it in step with
        /// RstCategoryName.
        /// </summary>
        public int? RstCategoryId { get; set; }
        public string RstCategoryName { get; set; }

        /// <summary>
        /// These collections start as empty lists, so callers can add to them without a null check,
        /// though a setter can still replace them.
        /// </summary>
        public List<PropertyItem> Properties { get; set; } = new();
        public List<ParameterItem> Parameters { get; set; } = new();
        public List<ReferencedEntity> ReferencedEntities { get; set; } = new();
    }

    /// <summary>
    /// Элемент свойства Renga
    /// </summary>
    public class PropertyItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }

        public object Value { get; set; }
        public string DisplayValue { get; set; }
        public bool HasValue { get; set; }
        public bool IsEditable { get; set; }
        /// <summary>
        /// Unlike the lists above, this one has no initializer and stays null until it is assigned.
        /// </summary>
        public List<string> PossibleValues { get; set; }
    }

    /// <summary>
    /// Элемент параметра Renga
    /// </summary>
    public class ParameterItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayText { get; set; }
        public string ValueType { get; set; }

        public object Value { get; set; }
        public string DisplayValue { get; set; }
        public bool IsReference { get; set; }
        /// <summary>
        /// Nullable and not tied to IsReference by this class, so readers should check both.
        /// </summary>
        public int? ReferencedEntityId { get; set; }
        public string ReferencedEntityType { get; set; }
        public string CollectionName { get; set; }
        public bool IsEditable { get; set; }
        public List<string> PossibleValues { get; set; }
    }

    /// <summary>
    /// Связанная сущность
    /// </summary>
    public class ReferencedEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string EntityType { get; set; }
        public string CollectionName { get; set; }
        public string ReferenceParameterName { get; set; }
        /// <summary>
        /// Together with NestedReferences, this self-typed property lets an entity hold further
        /// entities to any depth.
        /// </summary>
        public ReferencedEntity RstCategory { get; set; }

        public List<PropertyItem> Properties { get; set; } = new();
        public List<ParameterItem> Parameters { get; set; } = new();
        public List<ReferencedEntity> NestedReferences { get; set; } = new();
    }
}
