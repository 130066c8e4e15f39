/*
 * Checks what the module registers when the example host starts: its client module name, the
 * configurator options, the menu provider, the service implementations, and the JSON that the
 * configurator, menu and information endpoints serve from them. Every test reads the shared host
 * on the shipped data. ModuleRegistrationMediator.ClientModuleNames is read statically, so a
 * module only needs to have started in the process to appear there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FendaVia.Influx.EquipmentConstraint.Menu;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Module;
using Lordetro.Aquadvanced.Worksites.Application.Management;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Menu;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.EquipmentConstraint.Tests;

/// <summary>What the module registers at start, seen through the running example host on the shipped data.</summary>
public class HostTests : IClassFixture<ShippedDataHost>
{
    /// <summary>
    /// A gate from the shipped data; the Informations rows below give it different constraints at
    /// different times.
    /// </summary>
    private const string Gate1 = "10000000-0000-0000-0000-000000000011";

    private readonly TestHost host;

    public HostTests(ShippedDataHost host)
    {
        this.host = host;
    }

    [Fact]
    public async Task ModuleStart_RegistersEverythingAndInjectsPatrimony()
    {
        // The client module name sits in a static list that is filled while the module starts.
        Assert.Contains("EquipmentConstraintModule", ModuleRegistrationMediator.ClientModuleNames);

        ConfiguratorOptions configurator = this.host.Get<ConfiguratorOptions>();
        Assert.Contains(typeof(EquipmentConstraintModule).Assembly, configurator.EntityAssemblies);
        // Assert.Equal on arrays checks exact contents and order, so any registration added here
        // or to the lists below fails the test.
        Assert.Equal(new[] { typeof(EquipmentConstraintGlobalSettingsAutoConfigurator) }, configurator.AutoConfigurators);
        Assert.Equal(
            new[] { typeof(GateEquipmentConstraintGlobalSettings), typeof(PumpingStationEquipmentConstraintGlobalSettings), typeof(PumpGroupEquipmentConstraintGlobalSettings) },
            configurator.SingletonEntities);
        // PumpingStationOld and PumpingStation both attach the same station settings type.
        Assert.Equal(
            new[]
                {
                    (typeof(Gate), typeof(GateEquipmentConstraintSettings)),
                    (typeof(PumpingStationOld), typeof(PumpingStationEquipmentConstraintSettings)),
                    (typeof(PumpGroup), typeof(PumpGroupEquipmentConstraintSettings)),
                    (typeof(PumpingStation), typeof(PumpingStationEquipmentConstraintSettings))
                },
            configurator.AttachedProperties);
        Assert.Equal(new[] { typeof(EquipmentConstraintConfigurationFormBuilder) }, configurator.FormMetadataBuilders);
        Assert.Equal(new[] { typeof(EquipmentConstraintMenuProvider) }, this.host.Get<MenusOptions>().MenuProviders);

        Assert.IsType<EquipmentConstraintManager>(this.host.Get<IEquipmentConstraintManager>());
        Assert.IsType<ReroutingManager>(this.host.Get<IReroutingManager>());
        // The context getter is resolved inside a scope, as a request would resolve it.
        using (IServiceScope scope = this.host.App.Services.CreateScope())
        {
            Assert.IsType<InfluxWorksiteContextGetter>(scope.ServiceProvider.GetRequiredService<IWorksiteContextGetter>());
        }

        // A call to the list endpoint on the gate must answer OK once everything above is
        // registered.
        HttpStatusCode status = (await this.host.PostAsync(
                                     "api/equipmentConstraints/get",
                                     new { entityId = Gate1, timeContext = new { queryTime = TestHost.Now } })).StatusCode;
        Assert.Equal(HttpStatusCode.OK, status);
        // Five assets show that the patrimony was handed to the worksite store at start.
        Assert.Equal(5, this.host.Get<WorksiteStore>().Assets.Length);
    }

    [Fact]
    public async Task ConfiguratorForms_ShowExactlyTheListedFields()
    {
        // The forms endpoint answers with a map from each settings type name to its field names.
        JToken forms = await this.host.GetJsonAsync("api/configurator/forms");

        Dictionary<string, string[]> expected = new Dictionary<string, string[]>
            {
                ["PumpGroupEquipmentConstraintSettings"] = new[] { "OverrideGlobalSettings", "FlowToleranceThreshold" },
                ["PumpingStationEquipmentConstraintSettings"] = new[] { "OverrideGlobalSettings", "FlowToleranceThreshold" },
                ["GateEquipmentConstraintSettings"] =
                    new[] { "OverrideGlobalSettings", "FlowToleranceThreshold", "LevelToleranceThreshold", "PositionToleranceThreshold" },
                ["PumpingStationEquipmentConstraintGlobalSettings"] = new[] { "FlowToleranceThreshold" },
                ["PumpGroupEquipmentConstraintGlobalSettings"] = new[] { "FlowToleranceThreshold" },
                ["GateEquipmentConstraintGlobalSettings"] = new[] { "FlowToleranceThreshold", "LevelToleranceThreshold", "PositionToleranceThreshold" }
            };
        // The whole map is compared, so an extra field or form fails the test; the global settings
        // have no OverrideGlobalSettings field.
        Assert.Equal(expected, forms.ToObject<Dictionary<string, string[]>>());
    }

    [Fact]
    public async Task Menu_HasTheEquipmentConstraintItem()
    {
        // Assert.Single means this module's item is the only menu item the host serves.
        JToken item = Assert.Single(await this.host.GetJsonAsync("api/menus"));

        Assert.Equal("Equipment Constraint", (string?)item["label"]);
        Assert.Equal("/equipmentconstraint", (string?)item["routerLink"]);
        Assert.Equal("Presentation", (string?)item["category"]);
        Assert.Equal(45, (int)item["order"]!);
        Assert.Equal("aqvz-event-icon equipment-constraint", (string?)item["iconCssClass"]);
        Assert.Equal("EquipmentConstraintsView", (string?)item["permissions"]![0]!["name"]);
    }

    /// <summary>
    /// The rows cover the gate while it is closed, later under upstream level regulation, between
    /// those two constraints with nothing active, and the sector, which gets no tag.
    /// </summary>
    [Theory]
    [InlineData(Gate1, "2026-12-14T12:00:00Z", "Fermée")]
    [InlineData(Gate1, "2026-12-25T12:00:00Z", "Régulation de côte amont")]
    [InlineData(Gate1, "2026-12-20T12:00:00Z", null)]
    [InlineData("10000000-0000-0000-0000-000000000001", "2026-12-14T12:00:00Z", null)]
    public async Task Informations_CarryTheActiveConstraintTypeAsTagAndAttribute(string entityId, string time, string? expected)
    {
        // The time is escaped because its colons are not allowed as raw characters in a query
        // value.
        JToken informations = await this.host.GetJsonAsync($"api/entities/{entityId}/informations?time={Uri.EscapeDataString(time)}");

        // The localized constraint type appears both as a tag and as the "Type de contrainte"
        // attribute; with no active constraint, both are empty.
        Assert.Equal(expected == null ? Array.Empty<string>() : new[] { expected }, informations["tags"]!.ToObject<string[]>());
        Assert.Equal(
            expected == null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["Type de contrainte"] = expected },
            informations["attributes"]!.ToObject<Dictionary<string, string>>());
    }
}
