// Stand-in for the host platform (FendaVia.Influx.Module): the module base, the core module, the
// entity store read from a JSON data file, and the host endpoints for menus, entity informations and
// configurator forms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.EntitiesAssignment.Presentation;
using FendaVia.Influx.Em2sExtensions.DataSources;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Scenario.Services;
using FendaVia.Influx.Tags;
using FendaVia.Influx.Users;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Menu;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.Module
{
    public static class ModuleRegistrationMediator
    {
        private static readonly HashSet<string> Names = new HashSet<string>();

        public static IReadOnlyCollection<string> ClientModuleNames
        {
            get
            {
                lock (Names)
                {
                    return Names.ToArray();
                }
            }
        }

        public static void RegisterClientModuleName(string name)
        {
            lock (Names)
            {
                Names.Add(name);
            }
        }
    }

    /// <summary>A module of the host: Setup, Initialize, ConfigureMvc, then Starting.</summary>
    public abstract class InfluxModule
    {
        public virtual void Setup(ExecutionApplicationModuleSetup setup)
        {
        }

        public void Initialize(RuntimeInitializationContext context)
        {
            this.OnInitialize(context);
        }

        public void ConfigureMvc(IMvcBuilder builder)
        {
            this.OnConfigureMvc(builder);
        }

        public virtual void Starting(IExecutionApplicationModuleStartingContext context)
        {
        }

        protected virtual void OnInitialize(RuntimeInitializationContext context)
        {
        }

        protected virtual void OnConfigureMvc(IMvcBuilder builder)
        {
        }
    }

    /// <summary>Registers the core services: entity store, hierarchy, metadata, simulations and the host endpoints.</summary>
    public class InfluxCoreModule : InfluxModule
    {
        public override void Starting(IExecutionApplicationModuleStartingContext context)
        {
            // Loads the data file, runs the auto configurators and validates the settings at start.
            context.GetService<IExecutionEntityStore>();
        }

        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            IServiceCollection services = context.Services;
            services.AddSingleton(context.Features.ConfiguratorOptions);
            services.AddSingleton(context.Features.ShellOptions.Menus);
            services.AddSingleton<EntityStore>();
            services.AddSingleton<IExecutionEntityStore>(provider => provider.GetRequiredService<EntityStore>());
            services.AddSingleton<IExecutionEntityMetadata>(provider => provider.GetRequiredService<EntityStore>());
            services.AddSingleton<IHierarchyService>(provider => provider.GetRequiredService<EntityStore>());
            services.AddSingleton<IInfluxSimulationManager>(provider => provider.GetRequiredService<EntityStore>());
            services.AddSingleton<IUserScenarioInfoService>(provider => provider.GetRequiredService<EntityStore>());
            services.AddScoped<IInfluxContext, InfluxContext>();
            services.AddSingleton<IExtendedFormattedDataSampleConverter, FormattedDataSampleConverter>();
            services.AddSingleton<IEntityExtraInformationsService, EntityExtraInformationsService>();
            services.AddSingleton<IUserPreferencesManager, UserPreferencesManager>();
        }

        protected override void OnConfigureMvc(IMvcBuilder builder)
        {
            builder.AddApplicationPart(typeof(InfluxCoreModule).Assembly);
        }
    }

    public class InfluxSimulation : IInfluxSimulation, IUserScenarioInfo
    {
        public int Id { get; set; }

        public InfluxSimulationType SimulationType { get; set; }

        public bool IsOnline { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }

    /// <summary>The simulation that the request's simulationId header names, if any.</summary>
    public class InfluxContext : IInfluxContext
    {
        private readonly EntityStore store;

        public InfluxContext(EntityStore store)
        {
            this.store = store;
        }

        public IInfluxSimulation? Simulation =>
            this.store.Simulations.FirstOrDefault(simulation => simulation.Id == InfluxAsyncQueryOptions.SimulationId);
    }

    /// <summary>
    /// Entities, settings and simulations read from the JSON file that "Network:DataFile" names.
    /// Entity and settings types resolve by name among the stand-in's types and the registered
    /// assemblies; an entity's "settings" resolve among the registered attached properties.
    /// </summary>
    public class EntityStore : IExecutionEntityStore, IExecutionEntityMetadata, IHierarchyService, IInfluxSimulationManager,
                               IUserScenarioInfoService, IAutoConfigurationVersionContext
    {
        private readonly List<EntityBase> entities = new List<EntityBase>();

        private readonly List<object> settings = new List<object>();

        private readonly IServiceProvider serviceProvider;

        public EntityStore(IConfiguration configuration, ConfiguratorOptions options, IServiceProvider serviceProvider, ILogger<EntityStore> logger)
        {
            this.serviceProvider = serviceProvider;
            JObject data = JObject.Parse(File.ReadAllText(configuration["Network:DataFile"] ?? "data/network.json"));
            Type[] types = options.EntityAssemblies.Prepend(typeof(EntityBase).Assembly).SelectMany(assembly => assembly.GetTypes()).ToArray();
            Dictionary<EntityBase, Guid> parentIds = new Dictionary<EntityBase, Guid>();

            foreach (JObject item in data["entities"] ?? new JArray())
            {
                EntityBase entity = (EntityBase)item.ToObject(types.First(type => type.Name == (string?)item["type"]))!;
                foreach (JObject property in item["settings"] ?? new JArray())
                {
                    entity.Attach(property.ToObject(options.AttachedProperties.First(
                        attached => attached.PropertyType.Name == (string?)property["type"] && attached.EntityType.IsInstanceOfType(entity)).PropertyType)!);
                }

                if (item["parentId"] != null)
                {
                    parentIds[entity] = (Guid)item["parentId"]!;
                }

                this.entities.Add(entity);
            }

            foreach ((EntityBase entity, Guid parentId) in parentIds)
            {
                entity.Parent = this.entities.First(parent => parent.Id == parentId);
            }

            foreach (JObject item in data["settings"] ?? new JArray())
            {
                this.settings.Add(item.ToObject(types.First(type => type.Name == (string?)item["type"]))!);
            }

            this.Simulations = data["simulations"]?.ToObject<List<InfluxSimulation>>() ?? new List<InfluxSimulation>();

            foreach (Type autoConfigurator in options.AutoConfigurators)
            {
                ((IConfigurationVersionAutoConfigurator)Activator.CreateInstance(autoConfigurator)!).Configure(this);
            }

            foreach (object validatable in this.settings.Concat(this.entities.SelectMany(entity => entity.AttachedProperties)))
            {
                (validatable as IConfigurationVersionValidatableObject)?.Validate(new ValidationContext(validatable, logger));
            }
        }

        public IEnumerable<EntityBase> Entities => this.entities;

        public IReadOnlyList<InfluxSimulation> Simulations { get; }

        IEnumerable<object> IAutoConfigurationVersionContext.Entities => this.settings;

        public void AddEntity(object entity)
        {
            this.settings.Add(entity);
        }

        public EntityBase? GetEntityIfExists(Guid id)
        {
            return this.entities.FirstOrDefault(entity => entity.Id == id);
        }

        public T GetSingleton<T>()
            where T : class
        {
            return this.settings.OfType<T>().First();
        }

        public T? TryGetService<T>()
            where T : class
        {
            return this.serviceProvider.GetService<T>();
        }

        public TypeMetadata GetTypeMetadata(Type type)
        {
            return new TypeMetadata(type, type.Name);
        }

        /// <summary>The entity and every entity below it through their parents.</summary>
        public IEnumerable<EntityBase> GetDescendantsUsingDefaultHierarchyAndRightsFilter(Guid entityId)
        {
            return this.entities.Where(entity =>
                {
                    for (EntityBase? ancestor = entity; ancestor != null; ancestor = ancestor.Parent)
                    {
                        if (ancestor.Id == entityId)
                        {
                            return true;
                        }
                    }

                    return false;
                });
        }

        public IEnumerable<IInfluxSimulation> GetSimulations()
        {
            return this.Simulations;
        }

        public Task<IUserScenarioInfo?> GetUserScenarioInfoAsync(int simulationId)
        {
            return Task.FromResult<IUserScenarioInfo?>(this.Simulations.FirstOrDefault(simulation => simulation.Id == simulationId));
        }

        private sealed class ValidationContext : IConfigurationVersionObjectValidationContext
        {
            private readonly object validated;

            private readonly ILogger logger;

            public ValidationContext(object validated, ILogger logger)
            {
                this.validated = validated;
                this.logger = logger;
            }

            public void AddWarning(string message)
            {
                this.logger.LogWarning("Settings {SettingsType}: {Warning}", this.validated.GetType().Name, message);
            }
        }
    }

    /// <summary>The host's own endpoints that show what the modules registered.</summary>
    [Route("api")]
    public class HostStandInController : ControllerBase
    {
        [HttpGet("menus")]
        public async Task<List<MenuItemBase>> GetMenus([FromServices] MenusOptions menus)
        {
            List<MenuItemBase> items = new List<MenuItemBase>();
            foreach (Type providerType in menus.MenuProviders)
            {
                MenuProvider provider = (MenuProvider)ActivatorUtilities.CreateInstance(this.HttpContext.RequestServices, providerType);
                items.AddRange(await provider.GetItemsAsync(new MenuItemBuildContext()));
            }

            return items;
        }

        [HttpGet("entities/{id}/informations")]
        public IActionResult GetInformations(
            Guid id,
            DateTime time,
            [FromServices] IExecutionEntityStore store,
            [FromServices] IEntityExtraInformationsService informations)
        {
            EntityBase? entity = store.GetEntityIfExists(id);
            if (entity == null)
            {
                return this.NotFound();
            }

            EntityInformationsContext context = informations.GetInformations(entity, time, this.HttpContext.RequestServices);
            return this.Ok(new { context.Tags, context.Attributes });
        }

        [HttpGet("configurator/forms")]
        public Dictionary<string, List<string>> GetForms([FromServices] ConfiguratorOptions options)
        {
            FormMetadataService forms = new FormMetadataService();
            foreach (Type builderType in options.FormMetadataBuilders)
            {
                ((IFormMetadataBuilder)Activator.CreateInstance(builderType)!).Configure(forms);
            }

            return forms.Forms;
        }
    }
}
