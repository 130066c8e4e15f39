/*
 * Startup wiring for equipment constraints. Registration binds the EquipmentConstraints
 * configuration section to mapping options and registers the worksite context getter. It also
 * replaces any earlier registration of the constraint manager and the rerouting manager with this
 * module's implementations. A later starting step asks the registered manager to inject patrimony.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using Lordetro.Aquadvanced.Worksites.Application.Management;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace FendaVia.Influx.EquipmentConstraint;

[ExcludeFromCodeCoverage]
internal static class EquipmentConstraintExtensions
{
    public static RuntimeInitializationContext RegisterEquipmentConstraints(this RuntimeInitializationContext context)
    {
        context.Services.AddTransient<IWorksiteContextGetter, InfluxWorksiteContextGetter>();

        IConfigurationSection equipmentConstraintsSection = context.Configuration.GetSection("EquipmentConstraints");

        context.Services.Configure<EquipmentConstraintMappingOptions>(equipmentConstraintsSection);

        // Only the first matching descriptor is removed. The manager is then added as a singleton,
        // so one instance is shared by all resolutions.
        var existingServiceType = context.Services.FirstOrDefault(s => s.ServiceType == typeof(IEquipmentConstraintManager));
        if (existingServiceType != null)
        {
            context.Services.Remove(existingServiceType);
        }
        context.Services.AddSingleton<IEquipmentConstraintManager, EquipmentConstraintManager>();

        var existingReroutingManager = context.Services.FirstOrDefault(s => s.ServiceType == typeof(IReroutingManager));
        if (existingReroutingManager != null)
        {
            context.Services.Remove(existingReroutingManager);
        }
        // Unlike the constraint manager, the rerouting manager is transient, so each resolution
        // gets a new instance.
        context.Services.AddTransient<IReroutingManager, ReroutingManager>();

        return context;
    }

    public static IExecutionApplicationModuleStartingContext InjectPatrimonyInWorksite(this IExecutionApplicationModuleStartingContext context)
    {
        var equipmentConstraintManager = context.GetService<IEquipmentConstraintManager>();
        equipmentConstraintManager.InjectPatrimony();
        return context;
    }
}
