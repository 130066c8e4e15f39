using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

#nullable enable

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Contains pump group equipment constraint settings for computation.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.PumpGroupEquipmentConstraintSettings))]
    public class PumpGroupEquipmentConstraintSettings : AttachedProperty<PumpGroup>, IConfigurationVersionValidatableObject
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
        /// Mirrors the global pump group check. A negative threshold only adds a warning.
        /// </summary>
        public void Validate(IConfigurationVersionObjectValidationContext context)
        {
            // The check runs even when OverrideGlobalSettings is false and the value may not be
            // used.
            if (FlowToleranceThreshold < 0)
            {
                context.AddWarning(EquipmentConstraintResources.ToleranceParameterWarningMessage);
            }
        }
    }
}
