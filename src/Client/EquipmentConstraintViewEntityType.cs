using FendaVia.Em2s;
using System.Runtime.Serialization;

namespace FendaVia.Influx.EquipmentConstraint.Client
{
    /// <summary>
    /// A class used to gather equipment constraint types and their number of instances.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    public class EquipmentConstraintViewEntityType
    {
        public EquipmentConstraintViewEntityType(string typeName, string displayName, int entitiesCount)
        {
            TypeName = typeName;
            DisplayName = displayName;
            EntitiesCount = entitiesCount;
        }

        /// <summary>
        /// Gets or sets the type name.
        /// </summary>
        [DataMember]
        public string TypeName { get; set; }
        
        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Gets or sets the number of instances.
        /// </summary>
        [DataMember]
        public int EntitiesCount { get; set; }
    }
}
