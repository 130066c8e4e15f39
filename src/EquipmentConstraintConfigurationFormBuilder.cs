/*
 * Registers form metadata for the six equipment-constraint settings types, each starting from
 * AllFieldsBehavior.ConsiderHidden with only the properties passed to Show listed. Per-equipment
 * types also show OverrideGlobalSettings, while the global types show only their thresholds. Gate
 * types are the only ones that show level and position thresholds beside flow.
 */
namespace FendaVia.Influx.EquipmentConstraint
{
    using FendaVia.Em2s;

    using Lordetro.Em2s.Configuration.Services;

    public class EquipmentConstraintConfigurationFormBuilder : IFormMetadataBuilder
    {
        /// <inheritdoc />
        public void Configure(IFormMetadataService metadataService)
        {
            // The metadata service is checked before any registration is chained on it.
            ValidationHelper.IsNotNull(metadataService);

            // Each ForType call returns a builder, and its chained Show calls pick the properties
            // shown for that one type.
            metadataService
                .ForType<PumpGroupEquipmentConstraintSettings>(AllFieldsBehavior.ConsiderHidden)
                .Show(e => e.OverrideGlobalSettings)
                .Show(e => e.FlowToleranceThreshold);

            metadataService
                .ForType<PumpingStationEquipmentConstraintSettings>(AllFieldsBehavior.ConsiderHidden)
                .Show(e => e.OverrideGlobalSettings)
                .Show(e => e.FlowToleranceThreshold);

            // Gate settings list three thresholds, while pump group and pumping station settings
            // list only the flow threshold.
            metadataService
                .ForType<GateEquipmentConstraintSettings>(AllFieldsBehavior.ConsiderHidden)
                .Show(e => e.OverrideGlobalSettings)
                .Show(e => e.FlowToleranceThreshold)
                .Show(e => e.LevelToleranceThreshold)
                .Show(e => e.PositionToleranceThreshold);

            // The global settings types show no OverrideGlobalSettings flag, only their
            // thresholds.
            metadataService
                .ForType<PumpingStationEquipmentConstraintGlobalSettings>(AllFieldsBehavior.ConsiderHidden)
                .Show(e => e.FlowToleranceThreshold);

            metadataService
                .ForType<PumpGroupEquipmentConstraintGlobalSettings>(AllFieldsBehavior.ConsiderHidden)
                .Show(e => e.FlowToleranceThreshold);

            metadataService
                .ForType<GateEquipmentConstraintGlobalSettings>(AllFieldsBehavior.ConsiderHidden)
                .Show(e => e.FlowToleranceThreshold)
                .Show(e => e.LevelToleranceThreshold)
                .Show(e => e.PositionToleranceThreshold);
        }
    }
}
