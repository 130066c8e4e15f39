using Microsoft.Extensions.DependencyInjection;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.Tags;
using System.Linq;

namespace FendaVia.Influx.EquipmentConstraint;

/// <summary>
/// Tag and attribute providers: an entity with a constraint active at the requested time carries the
/// localized type of that constraint; an entity without one carries neither.
/// </summary>
internal static class EquipmentConstraintInformationsHelper
{
    public static void AppendActiveConstraintTag(EntityInformationsContext context)
    {
        string? constraintType = GetActiveConstraintType(context);
        if (constraintType != null)
        {
            context.Tags.Add(constraintType);
        }
    }

    public static void AppendActiveConstraintAttribute(EntityInformationsContext context)
    {
        string? constraintType = GetActiveConstraintType(context);
        if (constraintType != null)
        {
            context.Attributes[EquipmentConstraintResources.ConstraintType] = constraintType;
        }
    }

    private static string? GetActiveConstraintType(EntityInformationsContext context)
    {
        var query = new EquipmentConstraintQuery { StartDate = context.Time, EndDate = context.Time };
        query.EntityIds.Add(context.Entity.Id);

        var activeConstraint = context.Services.GetRequiredService<IEquipmentConstraintManager>().Get(query).FirstOrDefault();
        return activeConstraint == null ? null : new EquipmentConstraintClientMapper().ToLocalizedString(activeConstraint.ConstraintType);
    }
}
