using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Contains gate equipment constraint settings for computation global settings.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.GateEquipmentConstraintGlobalSettings))]
    public class GateEquipmentConstraintGlobalSettings : InfluxSettingsEntity
    {
        /// <summary>
        /// Gets or sets the flow tolerance threshold.
        /// The flow tolerance is computed automatically using the following rule :
        /// tolerance = max(<see cref="FlowToleranceThreshold"/>, flowMaxOpen gate instant value * Level input value).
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
        /// Out-of-range thresholds only add a warning, so a negative value is still saved and used.
        /// </summary>
        protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
        {
            // The base checks run first, so their messages come before this warning in the
            // context.
            base.OnValidate(context);
            // Zero is accepted. With a zero threshold the flow tolerance is just FlowMaxOpen times
            // the level value, e.g. max(0, 2 × 0.01) = 0.02. With the default 0.001 the result is
            // still 0.02, because the larger value wins.
            if (FlowToleranceThreshold < 0 || PositionToleranceThreshold < 0 || LevelToleranceThreshold < 0)
            {
                // One warning covers all three thresholds, however many of them are negative.
                context.AddWarning(EquipmentConstraintResources.ToleranceParameterWarningMessage);
            }
        }
    }
}
