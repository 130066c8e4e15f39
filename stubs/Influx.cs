// Stand-in for the host platform (FendaVia.Influx): the entity kinds, client shapes, equipment
// constraint contracts and execution services that the equipment constraint module calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx
{
    public enum ConsistencyStatus
    {
        NotEnoughData,
        CONSISTENT,
        INCONSISTENT,
        NO_CONSTRAINT
    }

    /// <summary>Marks controllers whose JSON is read and written with Newtonsoft.Json, as the host's MVC does.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NewtonsoftJsonConventionAttribute : Attribute
    {
    }

    public class EquipmentConstraintWithSettings
    {
        public EquipmentConstraintWithSettings(EquipmentConstraintWithEntity equipmentConstraintWithEntity)
        {
            this.EquipmentConstraintWithEntity = equipmentConstraintWithEntity;
        }

        public EquipmentConstraintWithEntity EquipmentConstraintWithEntity { get; }

        public FormattedDataSample<double>? SensorValue { get; set; }

        public ConsistencyStatus ConsistencyStatus { get; set; }

        public Location? Location { get; set; }

        public string? TimeSeriesPath { get; set; }

        public Type? EntityType { get; set; }

        public Quantity? Quantity { get; set; }
    }

    public interface IEquipmentConstraintManager
    {
        IEnumerable<EquipmentConstraint> Get(EquipmentConstraintQuery query, params EquipmentConstraintExtender[] extenders);

        IEnumerable<EquipmentConstraintWithSettings> GetWithSettings(IEnumerable<EquipmentConstraint> equipmentConstraints, DateTime time);

        void CloneWorksiteDataContainer(int sourceSimulationId, int destSimulationId);

        void DeleteWorksiteDataContainer(int simulationId);

        void CreateWorksiteDataContainer(int simulationId, DateTime? minDate = null, DateTime? maxDate = null);

        void InjectPatrimony();

        void InjectConfiguration(Lordetro.Aquadvanced.Worksites.Domain.WorksiteConfiguration moduleConfiguration);
    }

    public interface IReroutingManager
    {
        IEnumerable<Rerouting> Get(DateTime startTime);
    }
}

namespace FendaVia.Influx.SpecializedRepositories
{
    using FendaVia.Influx.Entities;

    public enum ConstraintType
    {
        Valve_Close,
        Valve_Open,
        Valve_Fixed_Position,
        Valve_Flow_Regulation,
        Valve_Upstream_Level_Regulation,
        Valve_Downstream_Level_Regulation,
        Pump_Stopped,
        Pump_Flow_Regulation
    }

    public class EquipmentConstraint
    {
        public Guid Id { get; set; }

        public EntityBase Entity { get; set; } = null!;

        public ConstraintType ConstraintType { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public double? Value { get; set; }

        public string? Name { get; set; }

        public string? Label { get; set; }
    }

    public class EquipmentConstraintQuery
    {
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public List<Guid> EntityIds { get; set; } = new List<Guid>();

        public List<int> ConstraintTypes { get; set; } = new List<int>();
    }

    /// <summary>Applies the value of one worksite custom field to a constraint.</summary>
    public class EquipmentConstraintExtender
    {
        private readonly Action<object?, EquipmentConstraint> extend;

        public EquipmentConstraintExtender(string fieldName, Action<object?, EquipmentConstraint> extend)
        {
            this.FieldName = fieldName;
            this.extend = extend;
        }

        public string FieldName { get; }

        public void Extend(object? value, EquipmentConstraint equipmentConstraint)
        {
            this.extend(value, equipmentConstraint);
        }
    }

    /// <summary>A constraint seen with the global settings of its kind of equipment.</summary>
    public abstract class EquipmentConstraintWithEntity
    {
        protected EquipmentConstraintWithEntity(InfluxSettingsEntity globalSettings, EquipmentConstraint equipmentConstraint)
        {
            this.GlobalSettings = globalSettings;
            this.EquipmentConstraint = equipmentConstraint;
        }

        public EquipmentConstraint EquipmentConstraint { get; }

        public InfluxSettingsEntity GlobalSettings { get; }

        public ScalarTimeSeries? ConstraintTimeSeries => this.GetConstraintTimeSeries();

        public double? ConstraintThreshold => this.GetConstraintThreshold();

        public abstract ConsistencyStatus CalculateConsistencyStatus(double sensorValue);

        protected abstract ScalarTimeSeries? GetConstraintTimeSeries();

        protected abstract double? GetConstraintThreshold();
    }

    public enum ReroutingModes
    {
        Total,
        Partial
    }

    public class Rerouting
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public string? ReroutedSubModel { get; set; }

        public string? ReroutedNode { get; set; }

        public string? DestinationSubModel { get; set; }

        public string? DestinationNode { get; set; }

        public ReroutingModes Mode { get; set; }

        public double? Value { get; set; }
    }
}

namespace FendaVia.Influx.Entities
{
    using FendaVia.Em2s.Configuration;

    /// <summary>A settings object of the configuration, validated by the host through <see cref="OnValidate"/>.</summary>
    public abstract class InfluxSettingsEntity : IConfigurationVersionValidatableObject
    {
        public void Validate(IConfigurationVersionObjectValidationContext context)
        {
            this.OnValidate(context);
        }

        protected virtual void OnValidate(IConfigurationVersionObjectValidationContext context)
        {
        }
    }

    public class Sector : EntityBase, ILocalizableEntity
    {
        public Location? Location { get; set; }
    }

    public class Gate : EntityBase, ILocalizableEntity
    {
        public Location? Location { get; set; }

        public ScalarTimeSeries? OptionalGatePercentPositionTimeSeries { get; set; }

        public ScalarTimeSeries? ComputedGatePercentPositionTimeSeries { get; set; }

        public ScalarTimeSeries? GatePositionTimeSeries { get; set; }

        public ScalarTimeSeries? FlowTimeSeries { get; set; }

        public ScalarTimeSeries? UpstreamHeightTimeSeries { get; set; }

        public ScalarTimeSeries? DownstreamHeightTimeSeries { get; set; }
    }

    public interface IPumpingStation
    {
        ScalarTimeSeries? FlowTimeSeries { get; }

        T? GetAttachedProperty<T>()
            where T : class;
    }

    public class PumpingStation : EntityBase, IPumpingStation, ILocalizableEntity
    {
        public Location? Location { get; set; }

        public ScalarTimeSeries? FlowTimeSeries { get; set; }
    }

    public class PumpingStationOld : EntityBase, IPumpingStation, ILocalizableEntity
    {
        public Location? Location { get; set; }

        public ScalarTimeSeries? FlowTimeSeries { get; set; }
    }

    public class PumpGroup : EntityBase
    {
        public ScalarTimeSeries? FlowTimeSeries { get; set; }
    }
}

namespace FendaVia.Influx.Client
{
    public class ClientEntity
    {
        public ClientEntity(EntityBase entity)
        {
            this.Id = entity.Id;
            this.Name = entity.Name;
            this.EntityType = entity.GetType().Name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string EntityType { get; }
    }

    public class ClientFormattedDoubleValue
    {
        public double Value { get; set; }

        public string? Unit { get; set; }

        public string FormattedValue => string.IsNullOrEmpty(this.Unit)
                                            ? this.Value.ToString(CultureInfo.InvariantCulture)
                                            : $"{this.Value.ToString(CultureInfo.InvariantCulture)} {this.Unit}";

        public static ClientFormattedDoubleValue Create(double value, Quantity? quantity)
        {
            return new ClientFormattedDoubleValue { Value = value, Unit = quantity?.Unit };
        }
    }

    public class ClientInstantValue
    {
        public ClientInstantValue(DateTime time, ClientFormattedDoubleValue? value)
        {
            this.Time = time;
            this.Value = value;
        }

        public ClientInstantValue(FormattedDataSample<double> sample)
            : this(sample.Time, sample.IsMissing ? null : new ClientFormattedDoubleValue { Value = sample.Value, Unit = sample.Unit })
        {
        }

        public DateTime Time { get; }

        /// <summary>None when the sample is missing.</summary>
        public ClientFormattedDoubleValue? Value { get; }
    }

    public class TimeContext
    {
        public DateTime? QueryTime { get; set; }
    }

    public class WebDataQueryBase
    {
        public Guid EntityId { get; set; }

        public TimeContext TimeContext { get; set; } = new TimeContext();
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IExecutionEntityStore
    {
        IEnumerable<EntityBase> Entities { get; }

        EntityBase? GetEntityIfExists(Guid id);

        T GetSingleton<T>()
            where T : class;

        T? TryGetService<T>()
            where T : class;
    }

    public record TypeMetadata(Type ClrType, string DisplayName);

    public interface IExecutionEntityMetadata
    {
        TypeMetadata GetTypeMetadata(Type type);
    }

    public enum InfluxSimulationType
    {
        UserScenario,
        Historical
    }

    public interface IInfluxSimulation
    {
        int Id { get; }

        InfluxSimulationType SimulationType { get; }

        bool IsOnline { get; }

        DateTime? StartTime { get; }

        DateTime? EndTime { get; }
    }

    /// <summary>The request's context: its simulation, none for the live one.</summary>
    public interface IInfluxContext
    {
        IInfluxSimulation? Simulation { get; }
    }
}

namespace FendaVia.Influx.Em2sExtensions.DataSources
{
    using System.Threading;

    /// <summary>Options of the query running in the current asynchronous flow.</summary>
    public static class InfluxAsyncQueryOptions
    {
        private static readonly AsyncLocal<int?> CurrentSimulationId = new AsyncLocal<int?>();

        public static int? SimulationId
        {
            get => CurrentSimulationId.Value;
            set => CurrentSimulationId.Value = value;
        }
    }
}

namespace FendaVia.Influx.EntitiesAssignment.Presentation
{
    using FendaVia.Influx.Execution;

    public interface IInfluxSimulationManager
    {
        IEnumerable<IInfluxSimulation> GetSimulations();
    }
}

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationManager
    {
        IntervalTime? GetSimulationPeriodWithInitialization(int simulationId);
    }
}

namespace FendaVia.Influx.Scenario.Services
{
    public interface IUserScenarioInfo
    {
        DateTime? StartTime { get; }

        DateTime? EndTime { get; }
    }

    public interface IUserScenarioInfoService
    {
        Task<IUserScenarioInfo?> GetUserScenarioInfoAsync(int simulationId);
    }
}

namespace FendaVia.Influx.Hierarchies
{
    public interface IHierarchyService
    {
        IEnumerable<EntityBase> GetDescendantsUsingDefaultHierarchyAndRightsFilter(Guid entityId);
    }
}

namespace FendaVia.Influx.Security
{
    using Lordetro.Em2s.Application.Authorization;

    public static class InfluxHierarchicalPermissions
    {
        public static readonly Permission EquipmentConstraintsView = new Permission("EquipmentConstraintsView");
    }
}

namespace FendaVia.Influx.Users
{
    public interface IUserPreferencesManager
    {
    }

    public class UserPreferencesManager : IUserPreferencesManager
    {
    }
}

namespace FendaVia.Influx.Tags
{
    /// <summary>What the tag and attribute providers of one entity at one time append to.</summary>
    public class EntityInformationsContext
    {
        public EntityInformationsContext(EntityBase entity, DateTime time, IServiceProvider services)
        {
            this.Entity = entity;
            this.Time = time;
            this.Services = services;
        }

        public EntityBase Entity { get; }

        public DateTime Time { get; }

        public IServiceProvider Services { get; }

        public List<string> Tags { get; } = new List<string>();

        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    }

    public interface IEntityExtraInformationsService
    {
        void RegisterTag<T>(Action<EntityInformationsContext> provider)
            where T : EntityBase;

        void RegisterAttribute<T>(Action<EntityInformationsContext> provider)
            where T : EntityBase;

        EntityInformationsContext GetInformations(EntityBase entity, DateTime time, IServiceProvider services);
    }

    public class EntityExtraInformationsService : IEntityExtraInformationsService
    {
        private readonly List<(Type EntityType, Action<EntityInformationsContext> Provider)> providers =
            new List<(Type EntityType, Action<EntityInformationsContext> Provider)>();

        public void RegisterTag<T>(Action<EntityInformationsContext> provider)
            where T : EntityBase
        {
            this.providers.Add((typeof(T), provider));
        }

        public void RegisterAttribute<T>(Action<EntityInformationsContext> provider)
            where T : EntityBase
        {
            this.providers.Add((typeof(T), provider));
        }

        public EntityInformationsContext GetInformations(EntityBase entity, DateTime time, IServiceProvider services)
        {
            EntityInformationsContext context = new EntityInformationsContext(entity, time, services);
            foreach ((Type entityType, Action<EntityInformationsContext> provider) in this.providers)
            {
                if (entityType.IsInstanceOfType(entity))
                {
                    provider(context);
                }
            }

            return context;
        }
    }
}
