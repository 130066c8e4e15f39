/*
 * Tests what the module hands to the worksite side and reads back from it: patrimony built from
 * the mapping file, a data container per simulation, configuration injection, reroutings and their
 * validator, and the context chosen for a simulation. Each test starts its own host, because
 * several change the worksite store. InSimulation sets the static
 * InfluxAsyncQueryOptions.SimulationId around a call and clears it in a finally block, the way the
 * simulationId header would during a request. The first test of the class that creates a TestHost
 * moves the current directory through TestHost's static constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FendaVia.Influx.Em2sExtensions.DataSources;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Aquadvanced.Worksites.Application.Management;
using Lordetro.Aquadvanced.Worksites.Domain;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.EquipmentConstraint.Tests;

/// <summary>What the module hands to the worksite side, and reads back from it.</summary>
public class WorksiteTests
{
    /// <summary>
    /// The start of December in UTC; the tests reach other days by adding days to it.
    /// </summary>
    private static readonly DateTime December = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Patrimony_KeepsMappedEntitiesAndTheFirstOfTwoAssetTypes()
    {
        // Gate is mapped under both VANNE and OUVRAGE, so one of the two must be chosen for it.
        string mapping = TestHost.WriteFile(
            """
            [ { "type": "VANNE", "isSelectable": true, "aqdvTypes": [ "Gate" ] },
              { "type": "OUVRAGE", "isSelectable": false, "aqdvTypes": [ "Gate", "PumpGroup" ] } ]
            """);
        using TestHost host = new TestHost($"--EquipmentConstraints:EquipmentConstraintMappingFilePath={mapping}");

        // Gates take the first type, VANNE, and only the pump group falls to OUVRAGE. IsSelectable
        // comes from the mapping, and each asset carries its parent's id.
        Assert.Equal(
            new[]
                {
                    "VANNE|True|Vanne V1|10000000-0000-0000-0000-000000000001",
                    "VANNE|True|Vanne V2|10000000-0000-0000-0000-000000000001",
                    "OUVRAGE|False|Groupe de pompage G1|10000000-0000-0000-0000-000000000021"
                },
            host.Get<WorksiteStore>().Assets.Select(a => $"{a.AssetTypeCode}|{a.IsSelectable}|{a.Name}|{a.ParentId}"));
        // The clash is logged as a warning naming the type and both codes, and the host still
        // starts.
        Assert.Contains(host.Logs, log => log.StartsWith("Warning") && log.Contains("type name Gate") && log.Contains("VANNE,OUVRAGE"));
    }

    [Fact]
    public void Patrimony_MissingMappingFileIsLoggedNotThrown()
    {
        using TestHost host = new TestHost($"--EquipmentConstraints:EquipmentConstraintMappingFilePath={Path.Combine(Path.GetTempPath(), "missing-mapping.json")}");

        // A missing mapping file leaves no assets, and the error is logged instead of stopping the
        // host.
        Assert.Empty(host.Get<WorksiteStore>().Assets);
        Assert.Contains(host.Logs, log => log.StartsWith("Error") && log.Contains("injecting patrimony"));
    }

    [Fact]
    public void DataContainers_AreCreatedClonedAndDeletedAndReadInTheirSimulation()
    {
        using TestHost host = new TestHost();
        WorksiteStore store = host.Get<WorksiteStore>();
        IEquipmentConstraintManager manager = host.Get<IEquipmentConstraintManager>();

        // Created at start for simulation 7 (10 to 20 December): all three shipped worksites overlap it.
        Assert.Equal(3, store.Containers[7].Count);
        // A container for simulation 8 over a later window; only the two worksites that overlap
        // that window are copied into it.
        manager.CreateWorksiteDataContainer(8, December.AddDays(18), December.AddDays(30));
        Assert.Equal(new[] { "CH-2026-014", "CH-2026-020" }, store.Containers[8].Select(w => w.Code));
        // The clone holds the same worksites as its source, compared element by element.
        manager.CloneWorksiteDataContainer(8, 9);
        Assert.Equal(store.Containers[8], store.Containers[9]);
        // Deleting removes the key itself, not only the worksites under it.
        manager.DeleteWorksiteDataContainer(8);
        Assert.False(store.Containers.ContainsKey(8));

        // With the live worksites cleared, the live query finds nothing, while simulation 7 still
        // reads its own container; so Get reads the container of the current simulation.
        store.Live.Clear();
        Assert.Empty(manager.Get(new EquipmentConstraintQuery()));
        Assert.Equal(5, InSimulation(7, () => manager.Get(new EquipmentConstraintQuery()).Count()));
    }

    [Fact]
    public void Configuration_IsHandedOnAndARefusalIsLoggedNotThrown()
    {
        using TestHost host = new TestHost();
        WorksiteStore store = host.Get<WorksiteStore>();
        // This configuration object is injected live, and the store must keep this same instance.
        WorksiteConfiguration live = new WorksiteConfiguration();

        host.Get<IEquipmentConstraintManager>().InjectConfiguration(live);
        // Simulation 7's context is read-only, so this second injection is refused; the refusal is
        // only logged, and the live configuration stays in place.
        InSimulation(7, () => host.Get<IEquipmentConstraintManager>().InjectConfiguration(new WorksiteConfiguration()));

        Assert.Same(live, store.Configuration);
        Assert.Contains(host.Logs, log => log.StartsWith("Error") && log.Contains("injecting configuration") && log.Contains("read-only"));
    }

    [Fact]
    public void Reroutings_AreCopiedFromTheWorksitesFromTheStartTime()
    {
        using TestHost host = new TestHost();
        IReroutingManager reroutings = host.Get<IReroutingManager>();

        // Counted from the December field, every rerouting in the shipped worksites is returned.
        Rerouting[] all = reroutings.Get(December).ToArray();

        Assert.Equal(new[] { "N-102", "O-4" }, all.Select(r => r.ReroutedNode));
        // The second rerouting is partial; the tuple checks each field copied from the worksite.
        Rerouting partial = all[1];
        Assert.Equal(
            ("Reseau Ouest", "Reseau Nord", "N-9", ReroutingModes.Partial, (double?)0.4, December.AddDays(9), December.AddDays(17)),
            (partial.ReroutedSubModel, partial.DestinationSubModel, partial.DestinationNode, partial.Mode, partial.Value, partial.StartDate, partial.EndDate));
        // From day 18 on, the partial rerouting, which ends on day 17, is left out.
        Assert.Equal(new[] { "N-102" }, reroutings.Get(December.AddDays(18)).Select(r => r.ReroutedNode));
    }

    [Fact]
    public void Reroutings_AnInvalidOneThrowsWhenReached()
    {
        // The second rerouting has a blank node, which the validator refuses.
        string worksites = TestHost.WriteFile(
            """
            [ { "name": "W", "status": "Planned", "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-31T00:00:00Z",
                "reroutings": [
                  { "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-02T00:00:00Z", "reroutedSubModel": "A", "reroutedNode": "1", "mode": "Total" },
                  { "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-02T00:00:00Z", "reroutedSubModel": "A", "reroutedNode": " ", "mode": "Total" } ] } ]
            """);
        using TestHost host = new TestHost($"--Worksites:DataFile={worksites}");

        using IEnumerator<Rerouting> reroutings = host.Get<IReroutingManager>().Get(December).GetEnumerator();

        // Reroutings are validated only as the enumeration reaches them, so the first comes back
        // before the second one throws.
        Assert.True(reroutings.MoveNext());
        Assert.ThrowsAny<ArgumentException>(() => reroutings.MoveNext());
    }

    /// <summary>
    /// The first row is valid; each other row breaks one rule: an Unspecified kind, an end before
    /// the start, an empty sub-model, a null node, or an undefined mode.
    /// </summary>
    [Theory]
    [InlineData(DateTimeKind.Utc, 1, "A", "1", ReroutingModes.Total, true)]
    [InlineData(DateTimeKind.Unspecified, 1, "A", "1", ReroutingModes.Total, false)]
    [InlineData(DateTimeKind.Utc, -1, "A", "1", ReroutingModes.Total, false)]
    [InlineData(DateTimeKind.Utc, 1, "", "1", ReroutingModes.Total, false)]
    [InlineData(DateTimeKind.Utc, 1, "A", null, ReroutingModes.Total, false)]
    [InlineData(DateTimeKind.Utc, 1, "A", "1", (ReroutingModes)9, false)]
    public void Reroutings_ValidatorRules(DateTimeKind kind, int days, string subModel, string? node, ReroutingModes mode, bool valid)
    {
        DateTime start = DateTime.SpecifyKind(December, kind);
        Rerouting rerouting = new Rerouting
            {
                StartDate = start, EndDate = start.AddDays(days), ReroutedSubModel = subModel, ReroutedNode = node, Mode = mode
            };

        // Record.Exception captures any exception instead of letting it fail the test.
        Exception? error = Record.Exception(() => ReroutingValidator.Validate(rerouting));

        Assert.Equal(valid, error == null);
        // Any refusal must be an ArgumentException or one of its subclasses.
        Assert.True(error is null or ArgumentException);
    }

    [Fact]
    public async Task Context_IsTheSimulationOfTheRequestOrTheLiveOne()
    {
        // Adds simulation 9 to a copy of the shipped network, so the shipped file stays unchanged.
        string network = TestHost.WriteNetwork(data => ((JArray)data["simulations"]!).Add(JObject.Parse(
            """{ "id": 9, "simulationType": "Historical", "isOnline": true, "startTime": "2026-12-01T00:00:00Z", "endTime": "2026-12-05T00:00:00Z" }""")));
        using TestHost host = new TestHost($"--Network:DataFile={network}");

        // With no simulation the context is live: it has no container, is writable, and has no
        // date bounds.
        Assert.Equal((null, false, null, null), Context(host, null));
        // Simulation 7 is read-only and bounded from day 10 to day 20 of December.
        Assert.Equal((7, true, December.AddDays(9), December.AddDays(19)), Context(host, 7));
        // Simulation 9 gets a container and is read-only, but gets no date bounds.
        Assert.Equal((9, true, null, null), Context(host, 9));

        // Through the header: the simulation's bounds leave out the level regulation that starts on 21 December.
        async Task<int> CountAsync(string? simulationId)
        {
            // A query at a time after the level regulation has started on the gate's sector.
            object query = new { entityId = "10000000-0000-0000-0000-000000000001", timeContext = new { queryTime = "2026-12-25T12:00:00Z" } };
            string answer = await (await host.PostAsync("api/equipmentConstraints/get", query, simulationId)).Content.ReadAsStringAsync();
            return JToken.Parse(answer)["equipmentConstraints"]!.Count();
        }

        // Live, both constraints active at that time are listed.
        Assert.Equal(2, await CountAsync(null));
        // Under simulation 7, its bounds drop the level regulation and leave one constraint.
        Assert.Equal(1, await CountAsync("7"));
    }

    /// <summary>
    /// Resolves the context inside a fresh scope while the simulation id is set, and returns its
    /// four values.
    /// </summary>
    private static (int?, bool, DateTime?, DateTime?) Context(TestHost host, int? simulationId)
    {
        return InSimulation(simulationId, () =>
            {
                using IServiceScope scope = host.App.Services.CreateScope();
                IWorksiteContextGetter context = scope.ServiceProvider.GetRequiredService<IWorksiteContextGetter>();
                return (context.DataContainerId, context.IsReadonly, context.MinDate, context.MaxDate);
            });
    }

    /// <summary>Runs <paramref name="action"/> as a request with the simulationId header would.</summary>
    private static T InSimulation<T>(int? simulationId, Func<T> action)
    {
        // The id is a static value, so it applies to everything running until the finally block
        // clears it.
        InfluxAsyncQueryOptions.SimulationId = simulationId;
        try
        {
            return action();
        }
        finally
        {
            // Clearing it even when the action throws keeps the simulation from leaking into later
            // tests.
            InfluxAsyncQueryOptions.SimulationId = null;
        }
    }

    private static void InSimulation(int? simulationId, Action action)
    {
        // Wraps an action as a function so it can reuse the same set-and-clear logic.
        InSimulation(simulationId, () =>
            {
                action();
                return 0;
            });
    }
}
