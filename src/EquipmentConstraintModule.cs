/*
 * Plugs the equipment-constraint feature into the host application through its lifecycle
 * overrides, each of which runs the base implementation first. Setup records the client module
 * name. Starting hooks active-constraint tag and attribute appenders into the entity
 * extra-information service and injects patrimony into the worksite. OnConfigureMvc exposes the
 * controller assembly to MVC. OnInitialize registers configurator entities, settings, form
 * metadata, the menu provider and finally the equipment constraints themselves.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.Module;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.Tags;
using Lordetro.Aquadvanced.Worksites.Module;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Menu;
using Lordetro.Em2s.Application.Shell;

namespace FendaVia.Influx.EquipmentConstraint
{
    [ExcludeFromCodeCoverage]
    [ModuleDependency(typeof(InfluxCoreModule))]
    [ModuleDependency(typeof(WorkSiteModule))]
    public class EquipmentConstraintModule : InfluxModule
    {
        public override void Setup(ExecutionApplicationModuleSetup setup)
        {
            base.Setup(setup);

            // The name is passed as a string literal, so renaming the class does not change what
            // is registered.
            ModuleRegistrationMediator.RegisterClientModuleName("EquipmentConstraintModule");
        }

        public override void Starting(IExecutionApplicationModuleStartingContext context)
        {
            base.Starting(context);

            // The service is resolved from the starting context. Both registrations below target
            // EntityBase, so they cover every entity type deriving from it.
            IEntityExtraInformationsService entityInformationsService = context.GetService<IEntityExtraInformationsService>();

            entityInformationsService.RegisterTag<EntityBase>(EquipmentConstraintInformationsHelper.AppendActiveConstraintTag);
            entityInformationsService.RegisterAttribute<EntityBase>(EquipmentConstraintInformationsHelper.AppendActiveConstraintAttribute);

            // Runs after the tag and attribute appenders are registered on the service above.
            EquipmentConstraintExtensions.InjectPatrimonyInWorksite(context);
        }

        protected override void OnConfigureMvc(IMvcBuilder builder)
        {
            base.OnConfigureMvc(builder);

            // Adds the assembly that contains the controller, so MVC can discover the controllers
            // defined in it.
            builder.AddApplicationPart(typeof(EquipmentConstraintController).Assembly);
        }

        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            base.OnInitialize(context);
            context.Features.Configurator(options =>
            {
                // Entities declared in this module's own assembly are registered with the
                // configurator.
                options.RegisterObjectEntitiesFromAssembly(GetType().Assembly);
                options.RegisterAutoConfigurator<EquipmentConstraintGlobalSettingsAutoConfigurator>();
                // Each equipment family gets one global settings entity. The constraint classes
                // fall back to it when an entity has no attached settings that override it.
                options.RegisterSingletonEntity<GateEquipmentConstraintGlobalSettings>();
                options.RegisterSingletonEntity<PumpingStationEquipmentConstraintGlobalSettings>();
                options.RegisterSingletonEntity<PumpGroupEquipmentConstraintGlobalSettings>();
                // Per-entity settings are attached to each equipment type. The old and current
                // pumping-station entities share one settings type.
                options.RegisterAttachedProperty<Influx.Entities.Gate, GateEquipmentConstraintSettings>();
                options.RegisterAttachedProperty<Influx.Entities.PumpingStationOld, PumpingStationEquipmentConstraintSettings>();
                options.RegisterAttachedProperty<Influx.Entities.PumpGroup, PumpGroupEquipmentConstraintSettings>();
                options.RegisterAttachedProperty<Influx.Entities.PumpingStation, PumpingStationEquipmentConstraintSettings>();
                options.RegisterConfiguratorFormMetadataBuilder<EquipmentConstraintConfigurationFormBuilder>();
            });

            context.Features.Shell(options =>
            {
                options.ConfigureMenus(menusOptions =>
                {
                    // The menu provider is registered through the shell's menu options rather than
                    // directly on the context.
                    menusOptions.RegisterMenuProvider<Menu.EquipmentConstraintMenuProvider>();
                });
            });

            // This runs last, after the configurator and shell features have been configured.
            EquipmentConstraintExtensions.RegisterEquipmentConstraints(context);
        }
    }
}
