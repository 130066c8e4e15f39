/*
 * Maps a batch of constraints with settings and drops those the mapper returns null for. The
 * result can be shorter than the input but keeps its order.
 */
using System.Linq;
using FendaVia.Influx.EquipmentConstraint.Client;

namespace FendaVia.Influx.EquipmentConstraint;

internal static class EquipmentConstraintClientMapperExtensions
{
    public static EquipmentConstraintClient[] ToEquipmentConstraintClient(this EquipmentConstraintClientMapper mapper, params EquipmentConstraintWithSettings[] equipmentConstraints)
    {
        return equipmentConstraints.Select(equipmentConstraint => mapper.ToEquipmentConstraintClient(equipmentConstraint)).Where(clientEquipmentConstraint => clientEquipmentConstraint != null)
            .ToArray()!;
    }
}
