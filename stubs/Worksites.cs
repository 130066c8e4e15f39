// Stand-in for the host's worksite module (Lordetro.Aquadvanced.Worksites): worksites read from the
// JSON file that "Worksites:DataFile" names form the live data container; simulations get copies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Module;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Aquadvanced.Worksites.Application.Ports;
using Lordetro.Aquadvanced.Worksites.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Lordetro.Aquadvanced.Worksites.Domain
{
    public enum SystemStatus
    {
        Draft,
        Planned,
        InProgress,
        Completed
    }

    public class AssetModel
    {
        public Guid Id { get; set; }

        public string AssetTypeCode { get; set; } = string.Empty;

        public bool IsSelectable { get; set; }

        public string Name { get; set; } = string.Empty;

        public Guid? ParentId { get; set; }
    }

    /// <summary>The worksite module's configuration, handed on by the host.</summary>
    public class WorksiteConfiguration
    {
    }
}

namespace Lordetro.Aquadvanced.Worksites.Application.Ports
{
    /// <summary>A criterion or bound left unset does not filter.</summary>
    public class WorksiteQueryCriteria
    {
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public IList<Guid>? AssetIds { get; set; }

        public List<SystemStatus>? SystemStatus { get; set; }

        public List<string>? WorksiteCustomFieldIds { get; set; }
    }
}

namespace Lordetro.Aquadvanced.Worksites.Application.Management
{
    public record CustomFieldDetails
    {
        public string Id { get; init; } = string.Empty;

        public object? Value { get; init; }
    }

    public record ConfigurationDetails
    {
        public Guid Id { get; init; }

        public Guid AssetId { get; init; }

        public string Constraint { get; init; } = string.Empty;

        public string? Label { get; init; }

        public decimal? Value { get; init; }

        public DateTime StartDate { get; init; }

        public DateTime EndDate { get; init; }

        public List<CustomFieldDetails>? CustomFields { get; init; }
    }

    public record ReroutingDetails
    {
        public DateTime StartDate { get; init; }

        public DateTime EndDate { get; init; }

        public string? ReroutedSubModel { get; init; }

        public string? ReroutedNode { get; init; }

        public string? DestinationSubModel { get; init; }

        public string? DestinationNode { get; init; }

        public ReroutingModes Mode { get; init; }

        public double? Value { get; init; }
    }

    public record WorksiteDetails
    {
        public string? Code { get; init; }

        public string Name { get; init; } = string.Empty;

        public SystemStatus Status { get; init; }

        public DateTime StartDate { get; init; }

        public DateTime EndDate { get; init; }

        public List<CustomFieldDetails>? CustomFields { get; init; }

        public List<ConfigurationDetails> Configurations { get; init; } = new List<ConfigurationDetails>();

        public List<ReroutingDetails> Reroutings { get; init; } = new List<ReroutingDetails>();
    }

    /// <summary>Which data container, read-only flag and date bounds the current request works in.</summary>
    public interface IWorksiteContextGetter
    {
        int? DataContainerId { get; }

        bool IsReadonly { get; }

        DateTime? MinDate { get; }

        DateTime? MaxDate { get; }
    }

    public interface IWorksiteManager
    {
        Task<IReadOnlyCollection<WorksiteDetails>> GetWorksitesAsync(WorksiteQueryCriteria criteria);

        Task CreateDataContainerAsync(int simulationId, DateTime? minDate, DateTime? maxDate);

        Task CloneDataContainerAsync(int sourceSimulationId, int destSimulationId);

        Task DeleteDataContainerAsync(int simulationId);

        Task InjectPatrimony(IEnumerable<AssetModel> assets);

        Task InjectConfiguration(WorksiteConfiguration configuration);
    }

    /// <summary>The one in-memory store of the worksite side: live worksites, simulation containers, patrimony and configuration.</summary>
    public class WorksiteStore
    {
        public WorksiteStore(IConfiguration configuration)
        {
            this.Live = JsonConvert.DeserializeObject<List<WorksiteDetails>>(
                            File.ReadAllText(configuration["Worksites:DataFile"] ?? "data/worksites.json"))
                        ?? new List<WorksiteDetails>();
        }

        public List<WorksiteDetails> Live { get; }

        public Dictionary<int, List<WorksiteDetails>> Containers { get; } = new Dictionary<int, List<WorksiteDetails>>();

        public AssetModel[] Assets { get; set; } = Array.Empty<AssetModel>();

        public WorksiteConfiguration? Configuration { get; set; }
    }

    public class WorksiteManager : IWorksiteManager
    {
        private readonly WorksiteStore store;

        private readonly IWorksiteContextGetter context;

        private readonly ILogger<WorksiteManager> logger;

        public WorksiteManager(WorksiteStore store, IWorksiteContextGetter context, ILogger<WorksiteManager> logger)
        {
            this.store = store;
            this.context = context;
            this.logger = logger;
        }

        public Task<IReadOnlyCollection<WorksiteDetails>> GetWorksitesAsync(WorksiteQueryCriteria criteria)
        {
            List<WorksiteDetails> container = this.context.DataContainerId is int id ? this.store.Containers[id] : this.store.Live;
            bool InBounds(DateTime start, DateTime end) =>
                Overlaps(start, end, criteria.StartDate, criteria.EndDate) && Overlaps(start, end, this.context.MinDate, this.context.MaxDate);
            List<CustomFieldDetails>? AskedFields(List<CustomFieldDetails>? fields) =>
                criteria.WorksiteCustomFieldIds == null ? fields : fields?.Where(field => criteria.WorksiteCustomFieldIds.Contains(field.Id)).ToList();

            IReadOnlyCollection<WorksiteDetails> worksites = container
                .Where(worksite => (criteria.SystemStatus == null || criteria.SystemStatus.Contains(worksite.Status))
                                   && InBounds(worksite.StartDate, worksite.EndDate))
                .Select(worksite => worksite with
                    {
                        CustomFields = AskedFields(worksite.CustomFields),
                        Configurations = worksite.Configurations
                            .Where(configuration => InBounds(configuration.StartDate, configuration.EndDate)
                                                    && (criteria.AssetIds is not { Count: > 0 } || criteria.AssetIds.Contains(configuration.AssetId)))
                            .Select(configuration => configuration with { CustomFields = AskedFields(configuration.CustomFields) })
                            .ToList()
                    })
                .ToList();
            return Task.FromResult(worksites);
        }

        public Task CreateDataContainerAsync(int simulationId, DateTime? minDate, DateTime? maxDate)
        {
            this.store.Containers[simulationId] = this.store.Live.Where(worksite => Overlaps(worksite.StartDate, worksite.EndDate, minDate, maxDate)).ToList();
            return Task.CompletedTask;
        }

        public Task CloneDataContainerAsync(int sourceSimulationId, int destSimulationId)
        {
            this.store.Containers[destSimulationId] = this.store.Containers[sourceSimulationId].ToList();
            return Task.CompletedTask;
        }

        public Task DeleteDataContainerAsync(int simulationId)
        {
            this.store.Containers.Remove(simulationId);
            return Task.CompletedTask;
        }

        public Task InjectPatrimony(IEnumerable<AssetModel> assets)
        {
            this.store.Assets = assets.ToArray();
            this.logger.LogInformation("Worksite patrimony holds {Count} assets", this.store.Assets.Length);
            return Task.CompletedTask;
        }

        public Task InjectConfiguration(WorksiteConfiguration configuration)
        {
            if (this.context.IsReadonly)
            {
                throw new InvalidOperationException("The worksite data container of this context is read-only.");
            }

            this.store.Configuration = configuration;
            return Task.CompletedTask;
        }

        private static bool Overlaps(DateTime start, DateTime end, DateTime? from, DateTime? to)
        {
            return (from == null || end >= from) && (to == null || start <= to);
        }
    }
}

namespace Lordetro.Aquadvanced.Worksites.Module
{
    using Lordetro.Aquadvanced.Worksites.Application.Management;

    public class WorkSiteModule : InfluxModule
    {
        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            context.Services.AddSingleton<WorksiteStore>();
            context.Services.AddScoped<IWorksiteManager, WorksiteManager>();
        }
    }
}
