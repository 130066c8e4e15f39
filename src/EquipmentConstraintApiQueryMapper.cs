/*
 * Converts the API query into a repository query. Constraint types become their integer values,
 * and start and end date both take the single query time, so the range is one instant. A null
 * query gives null.
 */
using FendaVia.Em2s;
using FendaVia.Influx.SpecializedRepositories;
using System.Collections.Generic;

namespace FendaVia.Influx.EquipmentConstraint;

public static class EquipmentConstraintApiQueryMapper
{
    public static EquipmentConstraintQuery? ToEquipmentConstraintDataQuery(EquipmentConstraintApiQuery apiQuery)
    {
        if (apiQuery == null)
            return null;

        var constraintTypesAsInt = new List<int>();
        apiQuery.ConstraintTypes.ForEach(c => constraintTypesAsInt.Add((int)c));

        return new EquipmentConstraintQuery
        {
            StartDate = apiQuery.TimeContext.QueryTime,
            EndDate = apiQuery.TimeContext.QueryTime,
            ConstraintTypes = constraintTypesAsInt
        };
    }
}
