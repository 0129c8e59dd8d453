/*
 * Reads every entity of a Renga style collection once, at construction, into a dictionary from
 * entity id to StyleEntity. Each StyleEntity holds the entity's parameters and properties when the
 * entity supports them.
 */
using NLog;
using Renga;
using System.Collections.Generic;
using System;

namespace Velveren.Import.Renga
{
    class EntityCollection
    {
        [NonSerialized]
        readonly IEntityCollection entityCollection;
        Dictionary<int, StyleEntity> Entities;

        public EntityCollection(IEntityCollection iec)
        {
            this.entityCollection = iec;
            this.GetEntities();
        }

        public Dictionary<int, StyleEntity> GetEntities()
        {
            // The first call builds the dictionary and later calls return the cached one, so
            // entities added in Renga afterwards are not seen.
            if (Entities == null)
            {
                var ids = entityCollection.GetIds();
                var entities = new Dictionary<int, StyleEntity>(ids.Length);
                foreach (int id in ids)
                {
                    var e = entityCollection.GetById(id);
                    // An entity may implement either container, both or neither; the missing parts
                    // stay null in the StyleEntity.
                    var cParams = e as IParameterContainer;
                    var cProps = e as IPropertyContainer;
                    StyleEntity se = new StyleEntity();
                    if (cParams != null)
                    {
                        ParameterCollection pc = new ParameterCollection(cParams);
                        se.Parameters = pc;
                    }
                    if (cProps != null)
                    {
                        PropertyCollection prc = new PropertyCollection(cProps);
                        se.Properties = prc;
                    }
                    // The id is kept as the dictionary key; a repeated id would make Add throw.
                    entities.Add(id, se);
                }
                Entities = entities;
            }
            return Entities;
        }
    }


    [Serializable]
    class StyleEntity
    {
        public int Id { get; set; }
        public ParameterCollection Parameters { get; set; }
        public PropertyCollection Properties { get; set; }
    }

}
