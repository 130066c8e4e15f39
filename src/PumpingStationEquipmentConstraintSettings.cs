using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

#nullable enable

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Contains pumping station equipment constraint settings for computation.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.PumpingStationEquipmentConstraintSettings))]
    public class PumpingStationEquipmentConstraintSettings : AttachedProperty<PumpingStation>, IConfigurationVersionValidatableObject
    {
        /// <summary>
        /// Override global settings.
        /// </summary>
        [DataMember]
        [ConfigurationPersistableAttribute]
        [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.OverrideEquipmentConstraintGlobalSettings))]
        public bool OverrideGlobalSettings { get; set; } = false;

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
        /// Only a warning is added. The per-station value is never rejected here.
        /// </summary>
        public void Validate(IConfigurationVersionObjectValidationContext context)
        {
            // Checked regardless of OverrideGlobalSettings.
            if (FlowToleranceThreshold < 0)
            {
                context.AddWarning(EquipmentConstraintResources.ToleranceParameterWarningMessage);
            }
        }
    }
}
