using FendaVia.Em2s;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Provides dedicated validation methods for <see cref="Rerouting"/>.
    /// </summary>
    public static class ReroutingValidator
    {
        /// <summary>
        /// Validates the specified <paramref name="rerouting"/>.
        /// </summary>
        /// <param name="rerouting">An instance of <see cref="Rerouting"/> to be validated.</param>
        public static void Validate(Rerouting rerouting)
        {
            // The null check must come first, because every later check reads a property of the
            // rerouting.
            ValidationHelper.IsNotNull(rerouting, nameof(rerouting));
            ValidationHelper.IsUtcDateTime(rerouting.StartDate);
            ValidationHelper.IsUtcDateTime(rerouting.EndDate);
            // An end date equal to the start date passes, so a zero-length rerouting is accepted.
            ValidationHelper.IsGreaterOrEqualThan(rerouting.EndDate, rerouting.StartDate);
            // Only the rerouted side is required. The destination sub-model, destination node and
            // value are not checked here.
            ValidationHelper.IsNotNullOrWhiteSpace(rerouting.ReroutedSubModel);
            ValidationHelper.IsNotNullOrWhiteSpace(rerouting.ReroutedNode);
            // Rejects Mode values that are casts of numbers with no named ReroutingModes member.
            ValidationHelper.IsDefined<ReroutingModes>(rerouting.Mode);
        }
    }
}
