using FendaVia.Em2s;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FendaVia.Influx.EquipmentConstraint.Client
{
    /// <summary>
    /// A class to ease the equipment constraint view display.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    public class EquipmentConstraintViewResults
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data">A list of <see cref="EquipmentConstraintClient"/> for display.</param>
        /// <param name="types">The list of equipment constraint types available on the influx (used for filters).</param>
        public EquipmentConstraintViewResults(IEnumerable<EquipmentConstraintClient> data,
                                              IEnumerable<EquipmentConstraintViewEntityType> types)
        {
            EquipmentConstraints = data.ToArray();
            Types = types.ToArray();

        }

        /// <summary>
        /// Gets the list of equipment constraints.
        /// </summary>
        [DataMember]
        public EquipmentConstraintClient[] EquipmentConstraints { get; private set; }

        /// <summary>
        /// Gets the list of Equipment constraint types used to populate the filter by type.
        /// </summary>
        [DataMember]
        public EquipmentConstraintViewEntityType[] Types { get; private set; }
    }
}
