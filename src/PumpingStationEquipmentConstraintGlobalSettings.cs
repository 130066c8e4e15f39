using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Contains pumping station equipment constraint settings for computation global settings.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.PumpingStationEquipmentConstraintGlobalSettings))]
    public class PumpingStationEquipmentConstraintGlobalSettings : InfluxSettingsEntity
    {
        /// <summary>
        /// Gets or sets the flow tolerance threshold.
        /// The flow tolerance is computed automatically using the following rule :
        /// tolerance = max(<see cref="FlowToleranceThreshold"/>, Sum flow Max of opened pumps).
        /// </summary>
        [DataMember]
        [ConfigurationPersistableAttribute]
        [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.FlowToleranceThreshold))]
        public double FlowToleranceThreshold { get; set; } = Consts.FlowToleranceThreshold;

        /// <summary>
        /// Pumping station tolerance follows the pump group rule. A negative threshold warns but is
        /// stored.
        /// </summary>
        protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
        {
            // Base validation runs first so its checks are not skipped by this override.
            base.OnValidate(context);
            // Example: threshold 0.001 with opened pumps of maximum flow 0.3 and 0.2 gives
            // max(0.001, 0.5) = 0.5.
            if (FlowToleranceThreshold < 0)
            {
                context.AddWarning(EquipmentConstraintResources.ToleranceParameterWarningMessage);
            }
        }
    }
}
