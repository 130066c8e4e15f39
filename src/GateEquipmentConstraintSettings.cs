using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

#nullable enable

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Contains gate equipment constraint settings for computation settings.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.GateEquipmentConstraintSettings))]
    public class GateEquipmentConstraintSettings : AttachedProperty<Gate>, IConfigurationVersionValidatableObject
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
        /// tolerance = max(<see cref="FlowToleranceThreshold"/>, <see cref="Gate.FlowMaxOpen"/> * Level input value).
        /// </summary>
        [DataMember]
        [ConfigurationPersistableAttribute]
        [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.FlowToleranceThreshold))]
        public double FlowToleranceThreshold { get; set; } = Consts.FlowToleranceThreshold;

        /// <summary>
        /// Gets or sets the position tolerance threshold.
        /// </summary>
        [DataMember]
        [ConfigurationPersistableAttribute]
        [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.PositionToleranceThreshold))]
        public double PositionToleranceThreshold { get; set; } = Consts.PositionToleranceThreshold;

        /// <summary>
        /// Gets or sets the level tolerance threshold.
        /// </summary>
        [DataMember]
        [ConfigurationPersistableAttribute]
        [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.LevelToleranceThreshold))]
        public double LevelToleranceThreshold { get; set; } = Consts.LevelToleranceThreshold;

        /// <summary>
        /// Same rule as the global gate settings: a negative threshold adds a warning but does not
        /// block the configuration. There is no base validation to chain to here.
        /// </summary>
        public void Validate(IConfigurationVersionObjectValidationContext context)
        {
            // Each threshold is checked whether or not OverrideGlobalSettings is set, so a
            // negative value warns even when the global values are in use.
            if (FlowToleranceThreshold < 0 || PositionToleranceThreshold < 0 || LevelToleranceThreshold < 0)
            {
                // One shared warning message is used, so the user is not told which of the three
                // thresholds is negative.
                context.AddWarning(EquipmentConstraintResources.ToleranceParameterWarningMessage);
            }
        }
    }
}
