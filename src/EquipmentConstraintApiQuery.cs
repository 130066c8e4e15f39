/*
 * API request body that adds a list of constraint types to filter on to the base web query; the
 * list starts empty.
 */
using FendaVia.Influx.Client;
using FendaVia.Influx.SpecializedRepositories;
using System.Collections.Generic;

namespace FendaVia.Influx.EquipmentConstraint;

public class EquipmentConstraintApiQuery : WebDataQueryBase
{
    public IEnumerable<ConstraintType> ConstraintTypes { get; set; } = new List<ConstraintType>();
}
