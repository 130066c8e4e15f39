using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Contains pump group equipment constraint settings for computation global settings.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    [LocalizableDisplayName(typeof(EquipmentConstraintResources), nameof(EquipmentConstraintResources.PumpGroupEquipmentConstraintGlobalSettings))]
    public class PumpGroupEquipmentConstraintGlobalSettings : InfluxSettingsEntity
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
        /// Only the flow threshold exists for pump groups. A negative value warns but is kept.
        /// </summary>
        protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
        {
            // Base entity validation runs before the tolerance check.
            base.OnValidate(context);
            // Zero passes. With a zero threshold the tolerance equals the summed maximum flow of
            // the opened pumps; with none open it is 0.
            if (FlowToleranceThreshold < 0)
            {
                context.AddWarning(EquipmentConstraintResources.ToleranceParameterWarningMessage);
            }
        }
    }
}
