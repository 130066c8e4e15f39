/*
 * Ensures the configuration version has a default global settings entity for gates, pumping
 * stations and pump groups. It adds one only for each kind that has none yet, so running it again
 * adds nothing.
 */
using FendaVia.Em2s.Configuration;
using System.Linq;

namespace FendaVia.Influx.EquipmentConstraint;

public class EquipmentConstraintGlobalSettingsAutoConfigurator : IConfigurationVersionAutoConfigurator
{
    public void Configure(IAutoConfigurationVersionContext context)
    {
        if (!context.Entities.OfType<GateEquipmentConstraintGlobalSettings>().Any())
        {
            context.AddEntity(new GateEquipmentConstraintGlobalSettings());
        }

        if (!context.Entities.OfType<PumpingStationEquipmentConstraintGlobalSettings>().Any())
        {
            context.AddEntity(new PumpingStationEquipmentConstraintGlobalSettings());
        }

        if (!context.Entities.OfType<PumpGroupEquipmentConstraintGlobalSettings>().Any())
        {
            context.AddEntity(new PumpGroupEquipmentConstraintGlobalSettings());
        }
    }
}
