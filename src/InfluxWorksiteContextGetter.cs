/*
 * Tells the worksite layer which data container to use, whether it is read-only and which date
 * bounds apply. The answer comes from the scoped Influx context and the simulation id held in
 * InfluxAsyncQueryOptions. When a simulation manager resolves, the simulation is loaded lazily,
 * and for user scenarios so is its scenario info. Otherwise the offline simulation period is
 * looked up lazily. Each property checks these sources in a fixed order.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Influx.Em2sExtensions.DataSources;
using FendaVia.Influx.EntitiesAssignment.Presentation;
using FendaVia.Influx.Execution;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Scenario.Services;
using Lordetro.Aquadvanced.Worksites.Application.Management;
using System;
using System.Linq;

namespace FendaVia.Influx.EquipmentConstraint;

internal class InfluxWorksiteContextGetter : IWorksiteContextGetter
{
    private readonly IInfluxContext _influxContext;
    private readonly Lazy<IInfluxSimulation?> _simulation;
    private readonly Lazy<IntervalTime?> _simulationPeriod;
    private readonly Lazy<IUserScenarioInfo?> _userScenarioInfo;

    public InfluxWorksiteContextGetter(IServiceProvider serviceProvider)
    {
        _influxContext = serviceProvider.TryGetScopedService<IInfluxContext>();

        // Without a simulation id the lazy fields stay null, so every property falls back to the
        // Influx context or to null.
        if (InfluxAsyncQueryOptions.SimulationId == null)
            return;

        var simulationManager = serviceProvider.TryGetScopedService<IInfluxSimulationManager>();
        if (simulationManager != null)
        {
            // Loads all simulations and picks the one with the id, on first access only.
            _simulation = new Lazy<IInfluxSimulation?>(() => simulationManager.GetSimulations().ToList().FirstOrDefault(x => x.Id == InfluxAsyncQueryOptions.SimulationId.Value));
            var userScenarioInfoService = serviceProvider.TryGetScopedService<IUserScenarioInfoService>();
            _userScenarioInfo = new Lazy<IUserScenarioInfo?>(() =>
            {
                var simulation = _simulation?.Value;
                if (simulation == null || simulation.SimulationType != InfluxSimulationType.UserScenario || userScenarioInfoService == null)
                    return null;

                // Blocks on the async lookup; the Lazy caches the result, so it runs at most once
                // per instance.
                return AsyncHelper.RunSynchronously(() => userScenarioInfoService.GetUserScenarioInfoAsync(_simulation!.Value!.Id));
            });
        }
        else
        {
            var offlineSimulationManager = serviceProvider.GetService<IOfflineSimulationManager>();
            _simulationPeriod = new Lazy<IntervalTime?>(() => offlineSimulationManager?.GetSimulationPeriodWithInitialization(InfluxAsyncQueryOptions.SimulationId!.Value));
        }
    }

    public int? DataContainerId
    {
        get
        {
            // The simulation id is the container when an offline period with a start exists or
            // when the simulation is a user scenario; otherwise the context's simulation id is
            // used.
            if (_simulationPeriod?.Value is { Start: not null })
                return InfluxAsyncQueryOptions.SimulationId;

            if (_simulation?.Value is { SimulationType: InfluxSimulationType.UserScenario })
                return InfluxAsyncQueryOptions.SimulationId;

            return _influxContext?.Simulation?.Id;
        }
    }

    /// <summary>
    /// True only for user scenario and historical simulations; an id that matches no simulation
    /// gives false.
    /// </summary>
    private static readonly InfluxSimulationType[] ReadOnlySimulationTypes = [InfluxSimulationType.UserScenario, InfluxSimulationType.Historical];
    public bool IsReadonly => 
        InfluxAsyncQueryOptions.SimulationId.HasValue
            && _simulation?.Value != null
            && ReadOnlySimulationTypes.Contains(_simulation.Value.SimulationType);

    /// <summary>
    /// The offline period start comes first, then the start of a non-online context simulation,
    /// then the user scenario's start; MaxDate uses the same order with end values.
    /// </summary>
    public DateTime? MinDate
    {
        get
        {
            if (_simulationPeriod?.Value is { Start: not null })
                return _simulationPeriod.Value.Start;

            if (_influxContext is { Simulation: { IsOnline: false } })
                return _influxContext.Simulation.StartTime;

            return _userScenarioInfo?.Value?.StartTime;
        }
    }

    public DateTime? MaxDate
    {
        get
        {
            if (_simulationPeriod?.Value is { End: not null })
                return _simulationPeriod.Value.End;

            if (_influxContext is { Simulation: { IsOnline: false } })
                return _influxContext.Simulation.EndTime;

            return _userScenarioInfo?.Value?.EndTime;
        }
    }
}
