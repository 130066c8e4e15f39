/*
 * Checks how the equipment constraint module rates a constraint against its sensor reading. Most
 * tests build an entity whose series hold one sample an hour before TestHost.Now. Evaluate wraps
 * that entity in a constraint starting and ending at TestHost.Now and passes it through
 * IEquipmentConstraintManager.GetWithSettings at that same time, and the test compares the
 * returned ConsistencyStatus. The theory and the single-entity facts share one ShippedDataHost
 * fixture for the whole class. The tolerance and validation tests instead write their own network
 * file with TestHost.WriteNetwork and start a separate TestHost on it, so they see its settings,
 * entities and logs rather than the shipped ones.
 */
using System;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.SpecializedRepositories;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.EquipmentConstraint.Tests;

/// <summary>Consistency of a constraint with its sensor reading, and the tolerances it is checked with.</summary>
public class ConsistencyTests : IClassFixture<ShippedDataHost>
{
    private readonly TestHost host;

    /// <summary>
    /// xUnit creates one ShippedDataHost for the whole class and hands it to every test instance,
    /// so these tests must not change its state; the field holds it as a TestHost so Evaluate can
    /// take either this host or one a test starts itself.
    /// </summary>
    public ConsistencyTests(ShippedDataHost host)
    {
        this.host = host;
    }

    // Shipped global gate tolerances: flow 0.05, position 0.01, level 0.02; pump tolerances keep their default 0.001.
    [Theory]
    [InlineData(nameof(Gate), ConstraintType.Valve_Close, null, 0, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Close, null, 0.001, ConsistencyStatus.INCONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Open, null, 1, ConsistencyStatus.CONSISTENT)]
    [InlineData("GateWithComputedPositionOnly", ConstraintType.Valve_Open, null, 1, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Fixed_Position, 50d, 50.01, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Fixed_Position, 50d, 50.02, ConsistencyStatus.INCONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Fixed_Position, null, 50, ConsistencyStatus.NO_CONSTRAINT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Flow_Regulation, 2d, 2.04, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Valve_Upstream_Level_Regulation, 10d, 10.015, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(Gate), ConstraintType.Pump_Stopped, null, 0, ConsistencyStatus.NotEnoughData)]
    [InlineData(nameof(PumpingStation), ConstraintType.Pump_Stopped, null, 0, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(PumpingStationOld), ConstraintType.Pump_Stopped, null, 0.001, ConsistencyStatus.INCONSISTENT)]
    [InlineData(nameof(PumpingStationOld), ConstraintType.Pump_Flow_Regulation, 200d, 215, ConsistencyStatus.INCONSISTENT)]
    [InlineData(nameof(PumpingStation), ConstraintType.Valve_Close, null, 0, ConsistencyStatus.NO_CONSTRAINT)]
    [InlineData(nameof(PumpGroup), ConstraintType.Pump_Flow_Regulation, 100d, 100.0005, ConsistencyStatus.CONSISTENT)]
    [InlineData(nameof(PumpGroup), ConstraintType.Pump_Flow_Regulation, 100d, 90, ConsistencyStatus.NO_CONSTRAINT)]
    [InlineData(nameof(PumpGroup), ConstraintType.Pump_Flow_Regulation, 100d, 106, ConsistencyStatus.INCONSISTENT)]
    [InlineData(nameof(PumpGroup), ConstraintType.Pump_Stopped, null, 0.5, ConsistencyStatus.INCONSISTENT)]
    public void Status_FollowsTheRuleOfTheEquipmentAndConstraintType(
        string equipment, ConstraintType type, double? value, double sensor, ConsistencyStatus expected)
    {
        // Every series of the plain gate carries the same reading, so whichever one the constraint
        // type reads sees the sensor value. The computed-only gate lacks the optional position
        // series, to show that a computed position alone is enough for the open check. Any name
        // not matched builds a pump group.
        EntityBase entity = equipment switch
            {
                nameof(Gate) => new Gate
                    {
                        OptionalGatePercentPositionTimeSeries = Series(sensor),
                        GatePositionTimeSeries = Series(sensor),
                        FlowTimeSeries = Series(sensor),
                        UpstreamHeightTimeSeries = Series(sensor)
                    },
                "GateWithComputedPositionOnly" => new Gate { ComputedGatePercentPositionTimeSeries = Series(sensor) },
                nameof(PumpingStation) => new PumpingStation { FlowTimeSeries = Series(sensor) },
                nameof(PumpingStationOld) => new PumpingStationOld { FlowTimeSeries = Series(sensor) },
                _ => new PumpGroup { FlowTimeSeries = Series(sensor) }
            };

        Assert.Equal(expected, Evaluate(this.host, entity, type, value).ConsistencyStatus);
    }

    [Fact]
    public void Status_OfLevelRegulationReadsTheHeightOfItsOwnSide()
    {
        // The two sides differ, 10 upstream and 5 downstream. With a target of 5, upstream
        // compares 10 with 5 and is expected to be inconsistent, while downstream compares 5 with
        // 5 and is expected to be consistent.
        Gate gate = new Gate { UpstreamHeightTimeSeries = Series(10), DownstreamHeightTimeSeries = Series(5) };

        Assert.Equal(ConsistencyStatus.INCONSISTENT, Evaluate(this.host, gate, ConstraintType.Valve_Upstream_Level_Regulation, 5).ConsistencyStatus);
        Assert.Equal(ConsistencyStatus.CONSISTENT, Evaluate(this.host, gate, ConstraintType.Valve_Downstream_Level_Regulation, 5).ConsistencyStatus);
    }

    [Fact]
    public void Status_WithoutASampleIsNotEnoughDataAndOtherEntitiesAreNotSupported()
    {
        PumpGroup beforeFirstPoint = new PumpGroup { FlowTimeSeries = Series(0) };
        // Moving the single point an hour after TestHost.Now leaves no sample before the
        // evaluation time, so the sensor value comes back missing and no comparison can be made.
        beforeFirstPoint.FlowTimeSeries!.Points[0].Time = TestHost.Now.AddHours(1);

        EquipmentConstraintWithSettings result = Evaluate(this.host, beforeFirstPoint, ConstraintType.Pump_Stopped, null);

        Assert.Equal(ConsistencyStatus.NotEnoughData, result.ConsistencyStatus);
        Assert.True(result.SensorValue!.IsMissing);
        // A sector is not a kind of equipment the manager rates, so evaluating it is expected to
        // throw rather than return a status.
        Assert.Throws<NotSupportedException>(() => Evaluate(this.host, new Sector(), ConstraintType.Valve_Close, null));
    }

    [Fact]
    public void Tolerances_GlobalDefaultsAreAddedAndEntitySettingsReplaceThemWhenAsked()
    {
        // Both strings set a flow tolerance of 20 and a position tolerance of 0.5. They differ
        // only in whether the entity asks to replace the global values.
        const string NoOverride = "\"overrideGlobalSettings\": false, \"flowToleranceThreshold\": 20, \"positionToleranceThreshold\": 0.5";
        const string Override = "\"overrideGlobalSettings\": true, \"flowToleranceThreshold\": 20, \"positionToleranceThreshold\": 0.5";
        // One gate position sample of 0.8 and one pump flow sample of 110. The CONSISTENT results
        // expected below require Evaluate at TestHost.Now to find these samples.
        const string Position = "\"gatePositionTimeSeries\": { \"points\": [ { \"time\": \"2026-12-14T11:00:00Z\", \"value\": 0.8 } ] }";
        const string Flow = "\"flowTimeSeries\": { \"points\": [ { \"time\": \"2026-12-14T11:00:00Z\", \"value\": 110 } ] }";
        // WriteNetwork lets the callback edit the network data and returns what the new host is
        // given as its Network:DataFile.
        string network = TestHost.WriteNetwork(data =>
            {
                // This file defines a global settings object for the pump group alone. The
                // pumping-station and gate globals are left out so the assertions see the defaults
                // the module adds.
                data["settings"] = JArray.Parse("[ { \"type\": \"PumpGroupEquipmentConstraintGlobalSettings\", \"flowToleranceThreshold\": 3 } ]");
                // The final assertion expects statuses in this entity order: gate without
                // override, gate with override, pump group, old pumping station, then pumping
                // station without override.
                data["entities"] = JArray.Parse(
                    $$"""
                    [ { "type": "Gate", {{Position}}, "settings": [ { "type": "GateEquipmentConstraintSettings", {{NoOverride}} } ] },
                      { "type": "Gate", {{Position}}, "settings": [ { "type": "GateEquipmentConstraintSettings", {{Override}} } ] },
                      { "type": "PumpGroup", {{Flow}}, "settings": [ { "type": "PumpGroupEquipmentConstraintSettings", {{Override}} } ] },
                      { "type": "PumpingStationOld", {{Flow}}, "settings": [ { "type": "PumpingStationEquipmentConstraintSettings", {{Override}} } ] },
                      { "type": "PumpingStation", {{Flow}}, "settings": [ { "type": "PumpingStationEquipmentConstraintSettings", {{NoOverride}} } ] } ]
                    """);
            });
        using TestHost userHost = new TestHost($"--Network:DataFile={network}");
        // Traced with targets 0.5 against 0.8 and 100 against 110. The first gate ignores its own
        // 0.5 and uses the global 0.01, so a gap of 0.3 is inconsistent, while the second gate's
        // 0.5 covers it. The pump group and old station override with 20, which covers a gap of 10
        // even though the pump group global is 3. The last station keeps the global 0.001 and is
        // inconsistent.
        IExecutionEntityStore store = userHost.Get<IExecutionEntityStore>();

        // The file's 3 replaces the pump group default. The absent pumping-station and gate
        // globals come back as defaults: flow 0.001 for both, and 0.01 for gate position and
        // level, unlike the shipped gate values the theory uses.
        Assert.Equal(3, store.GetSingleton<PumpGroupEquipmentConstraintGlobalSettings>().FlowToleranceThreshold);
        Assert.Equal(0.001, store.GetSingleton<PumpingStationEquipmentConstraintGlobalSettings>().FlowToleranceThreshold);
        GateEquipmentConstraintGlobalSettings gate = store.GetSingleton<GateEquipmentConstraintGlobalSettings>();
        Assert.Equal((0.001, 0.01, 0.01), (gate.FlowToleranceThreshold, gate.PositionToleranceThreshold, gate.LevelToleranceThreshold));

        // Gates: position 0.5 read 0.8; pumps: flow 100 read 110.
        Assert.Equal(
            new[] { ConsistencyStatus.INCONSISTENT, ConsistencyStatus.CONSISTENT, ConsistencyStatus.CONSISTENT, ConsistencyStatus.CONSISTENT, ConsistencyStatus.INCONSISTENT },
            store.Entities.Select(entity => entity is Gate
                                                ? Evaluate(userHost, entity, ConstraintType.Valve_Fixed_Position, 0.5).ConsistencyStatus
                                                : Evaluate(userHost, entity, ConstraintType.Pump_Flow_Regulation, 100).ConsistencyStatus));
    }

    /// <summary>
    /// A threshold below zero is expected to log one warning naming its settings type, global
    /// objects first and then entity settings, each in file order. The pumping-station global of
    /// exactly 0 is expected to log nothing.
    /// </summary>
    [Fact]
    public void Validation_WarnsOfEachSettingsObjectWithANegativeThreshold()
    {
        string network = TestHost.WriteNetwork(data =>
            {
                data["settings"] = JArray.Parse(
                    """
                    [ { "type": "GateEquipmentConstraintGlobalSettings", "levelToleranceThreshold": -1 },
                      { "type": "PumpGroupEquipmentConstraintGlobalSettings", "flowToleranceThreshold": -1 },
                      { "type": "PumpingStationEquipmentConstraintGlobalSettings", "flowToleranceThreshold": 0 } ]
                    """);
                data["entities"] = JArray.Parse(
                    """
                    [ { "type": "Gate", "id": "40000000-0000-0000-0000-000000000001",
                        "settings": [ { "type": "GateEquipmentConstraintSettings", "positionToleranceThreshold": -0.1 } ] },
                      { "type": "PumpGroup", "id": "40000000-0000-0000-0000-000000000002",
                        "settings": [ { "type": "PumpGroupEquipmentConstraintSettings", "flowToleranceThreshold": -2 } ] },
                      { "type": "PumpingStation", "id": "40000000-0000-0000-0000-000000000003",
                        "settings": [ { "type": "PumpingStationEquipmentConstraintSettings", "flowToleranceThreshold": -3 } ] } ]
                    """);
            });
        using TestHost userHost = new TestHost($"--Network:DataFile={network}");

        // Keeps the log lines carrying the module's tolerance warning text. The third
        // space-separated word of each line, with its trailing colon removed, is read as the
        // settings type name, so this check depends on that message layout.
        string[] warnings = userHost.Logs.Where(log => log.Contains(EquipmentConstraintResources.ToleranceParameterWarningMessage)).ToArray();
        Assert.Equal(
            new[]
                {
                    "GateEquipmentConstraintGlobalSettings", "PumpGroupEquipmentConstraintGlobalSettings", "GateEquipmentConstraintSettings",
                    "PumpGroupEquipmentConstraintSettings", "PumpingStationEquipmentConstraintSettings"
                },
            warnings.Select(warning => warning.Split(' ')[2].TrimEnd(':')));
    }

    /// <summary>
    /// Gives one sample an hour before TestHost.Now, so an evaluation at TestHost.Now has a
    /// reading. The collection initializer adds the sample to the Points list the new series
    /// already holds.
    /// </summary>
    private static ScalarTimeSeries Series(double value)
    {
        return new ScalarTimeSeries { Points = { new DataSample<double> { Time = TestHost.Now.AddHours(-1), Value = value } } };
    }

    /// <summary>
    /// Single fails the test unless the manager returns exactly one result for the one constraint
    /// passed in.
    /// </summary>
    private static EquipmentConstraintWithSettings Evaluate(TestHost host, EntityBase entity, ConstraintType type, double? value)
    {
        // The type is named through SpecializedRepositories because, inside this test namespace,
        // the simple name EquipmentConstraint resolves to the enclosing namespace. The constraint
        // covers just TestHost.Now, the same time it is evaluated at.
        SpecializedRepositories.EquipmentConstraint constraint = new SpecializedRepositories.EquipmentConstraint
            {
                Entity = entity, ConstraintType = type, Value = value, StartDate = TestHost.Now, EndDate = TestHost.Now
            };
        return host.Get<IEquipmentConstraintManager>().GetWithSettings(new[] { constraint }, TestHost.Now).Single();
    }
}
