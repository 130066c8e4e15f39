/*
 * Exercises the two constraint endpoints, the client mapper and the validator. HTTP tests post
 * JSON through the host's PostAsync and read the answers as JToken trees, all against one host on
 * the shipped data that xUnit shares through the class fixture. GetViewAsync wraps the list
 * endpoint and fails the test on any non-success status. Two tests start their own host: one for a
 * sign-in policy and one for a user worksite file. Mapper and validator tests build constraints in
 * memory and never touch a host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.SpecializedRepositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaVia.Influx.EquipmentConstraint.Tests;

/// <summary>The constraint endpoints and the rules behind them, on the shipped data.</summary>
public class ConstraintQueryTests : IClassFixture<ShippedDataHost>
{
    /// <summary>
    /// Entity ids from the shipped data: Sector is a root above the other equipment, Station the
    /// pumping station, and Group the pump group beneath it.
    /// </summary>
    private const string Sector = "10000000-0000-0000-0000-000000000001";
    private const string Station = "10000000-0000-0000-0000-000000000021";
    private const string Group = "10000000-0000-0000-0000-000000000022";

    /// <summary>
    /// The fixture instance is created once for the class and shared by every test in it, so these
    /// tests only query it and never change its data.
    /// </summary>
    private readonly TestHost host;

    public ConstraintQueryTests(ShippedDataHost host)
    {
        this.host = host;
    }

    [Fact]
    public async Task ConstraintView_ListsTheActiveConstraintsOfTheEntityAndBelowIt()
    {
        // TestHost.Now is a UTC instant, so the view lists the constraints active at that moment.
        JToken result = await this.GetViewAsync(new { entityId = Station, timeContext = new { queryTime = TestHost.Now } });

        // Two constraints: the station's own and its pump group's, which shows that the view
        // reaches down from the asked entity.
        JToken[] constraints = result["equipmentConstraints"]!.ToArray();
        Assert.Equal(2, constraints.Length);
        JToken station = constraints.Single(c => (string?)c["equipment"]!["name"] == "Station de pompage Est");
        Assert.Equal("Régulation de débit", (string?)station["constraintType"]);
        Assert.Equal("200 m3/h", (string?)station["constraintValue"]!["value"]!["formattedValue"]);
        Assert.Equal("250 m3/h", (string?)station["sensorValue"]!["value"]!["formattedValue"]);
        // The sensor reads 250 m3/h against a set 200 m3/h, and the view marks that pair
        // INCONSISTENT.
        Assert.Equal("INCONSISTENT", (string?)station["consistencyStatus"]);
        Assert.Equal("Station de pompage Est", (string?)station["timeSeriesPath"]);
        Assert.Equal("Debit reduit station Est", (string?)station["name"]);
        // The label joins the worksite code and the worksite name with " - ".
        Assert.Equal("CH-2026-014 - Renouvellement conduite rue des Lilas", (string?)station["label"]);

        // The pump group has no location of its own: its station's is shown; its worksite has no code.
        JToken group = constraints.Single(c => (string?)c["equipment"]!["name"] == "Groupe de pompage G1");
        // The group's status differs from the station's, so the status is worked out per
        // constraint and not inherited.
        Assert.Equal("NO_CONSTRAINT", (string?)group["consistencyStatus"]);
        Assert.Equal(station["location"]!.ToString(), group["location"]!.ToString());
        // The path joins the names from the top entity down, separated by "/".
        Assert.Equal("Station de pompage Est/Groupe de pompage G1", (string?)group["timeSeriesPath"]);
        Assert.Equal("Maintenance groupe G1", (string?)group["label"]);

        // Assert.Equal on sequences also fixes the order, so the pump group type must come before
        // the station type; each string is type name, display name and entity count.
        Assert.Equal(
            new[] { "FendaVia.Influx.Entities.PumpGroup:PumpGroup:1", "FendaVia.Influx.Entities.PumpingStation:PumpingStation:1" },
            result["types"]!.Select(t => $"{t["typeName"]}:{t["displayName"]}:{t["entitiesCount"]}"));
    }

    [Fact]
    public async Task ConstraintView_KeepsOnlyTheAskedConstraintTypes()
    {
        // Asking from the sector with one type keeps only the constraint of that type, even though
        // other types are active below the sector.
        JToken result = await this.GetViewAsync(
                            new { entityId = Sector, timeContext = new { queryTime = TestHost.Now }, constraintTypes = new[] { "Valve_Fixed_Position" } });

        Assert.Equal(new[] { "Position V2" }, result["equipmentConstraints"]!.Select(c => (string?)c["name"]));
    }

    [Fact]
    public async Task ConstraintView_RefusesABodyThatDoesNotBind()
    {
        // The body is cut off before its closing brace, so binding fails and the endpoint answers
        // 400 instead of running.
        HttpResponseMessage response = await this.host.PostAsync("api/equipmentConstraints/get", "{\"entityId\": 12");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task OneConstraint_IsTheFirstOverlappingTheWindowOrNone()
    {
        // A one-day window that overlaps one of the group's constraints; the answer is that
        // constraint as JSON.
        HttpResponseMessage found = await this.host.PostAsync(
                                        "api/equipmentConstraints/getequipmentconstraint",
                                        new { entityId = Group, startTime = "2026-12-14T00:00:00Z", endTime = "2026-12-15T00:00:00Z" });
        // A one-day window that overlaps none of the group's constraints.
        HttpResponseMessage none = await this.host.PostAsync(
                                       "api/equipmentConstraints/getequipmentconstraint",
                                       new { entityId = Group, startTime = "2026-12-18T00:00:00Z", endTime = "2026-12-19T00:00:00Z" });

        Assert.Equal("20000000-0000-0000-0000-000000000005", (string?)JToken.Parse(await found.Content.ReadAsStringAsync())["id"]);
        // No overlapping constraint yields 204 with no body, not a JSON null.
        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
    }

    /// <summary>
    /// First row: the start has no Z, so it is not UTC. Second row: the start falls a day after the
    /// end.
    /// </summary>
    [Theory]
    [InlineData("2026-12-14T00:00:00", "2026-12-15T00:00:00Z")]
    [InlineData("2026-12-15T00:00:00Z", "2026-12-14T00:00:00Z")]
    public async Task OneConstraint_RefusesANonUtcTimeOrAStartAfterTheEnd(string startTime, string endTime)
    {
        HttpResponseMessage response = await this.host.PostAsync(
                                           "api/equipmentConstraints/getequipmentconstraint",
                                           new { entityId = Group, startTime, endTime });

        // Both refusals surface as 500, so they reach the caller as an unhandled exception and not
        // as a 400 from binding.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    [Fact]
    public async Task ConstraintEndpoints_FallUnderTheHostsSignInPolicy()
    {
        // A host that asks every caller to sign in, and answers 401 to one who has not.
        using TestHost signInHost = new TestHost(builder =>
            {
                // A cookie scheme would redirect to a login page; this event writes 401 in its
                // place, so the test can assert a status code.
                builder.Services.AddAuthentication("SignIn").AddCookie("SignIn", options => options.Events.OnRedirectToLogin = context =>
                    {
                        context.Response.StatusCode = 401;
                        return Task.CompletedTask;
                    });
                // The fallback policy covers endpoints that have no authorization metadata of
                // their own; a 401 on both endpoints shows neither opts out of it.
                builder.Services.AddAuthorization(options => options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());
            });

        // The bodies are the ones the open host accepts, so the 401 comes from the policy alone.
        Assert.Equal(HttpStatusCode.Unauthorized, (await signInHost.PostAsync("api/equipmentConstraints/get", new { entityId = Sector, timeContext = new { queryTime = TestHost.Now } })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await signInHost.PostAsync("api/equipmentConstraints/getequipmentconstraint", new { entityId = Group, startTime = TestHost.Now, endTime = TestHost.Now })).StatusCode);
    }

    [Fact]
    public void Mapper_LocalizesEachConstraintTypeAndRefusesAnUndefinedOne()
    {
        // The mapper is built directly, with no host or services.
        EquipmentConstraintClientMapper mapper = new EquipmentConstraintClientMapper();

        // Enum.GetValues returns the values in ascending numeric order, so this list follows the
        // enum's declared values; two different values share the flow-regulation text.
        Assert.Equal(
            new[] { "Fermée", "Ouverte", "Position Fixe", "Régulation de débit", "Régulation de côte amont", "Régulation de côte aval", "Arrété", "Régulation de débit" },
            Enum.GetValues<ConstraintType>().Select(mapper.ToLocalizedString));
        // Casting 99 gives a value with no defined member, which the mapper refuses with a message
        // that begins with "Erreur".
        ArgumentOutOfRangeException error = Assert.Throws<ArgumentOutOfRangeException>(() => mapper.ToLocalizedString((ConstraintType)99));
        Assert.StartsWith("Erreur", error.Message);
    }

    /// <summary>
    /// Open always becomes 1, and Close and Stopped become 0, whatever value is stored; Fixed
    /// Position keeps the stored 0.3.
    /// </summary>
    [Theory]
    [InlineData(ConstraintType.Valve_Open, 0.3, 1)]
    [InlineData(ConstraintType.Valve_Close, 0.3, 0)]
    [InlineData(ConstraintType.Pump_Stopped, 0.3, 0)]
    [InlineData(ConstraintType.Valve_Fixed_Position, 0.3, 0.3)]
    public void Mapper_GivesOpenClosedAndStoppedTheirFixedValue(ConstraintType type, double value, double expected)
    {
        // A Gate constraint with a start date and no end date is enough for the mapper.
        SpecializedRepositories.EquipmentConstraint constraint = new SpecializedRepositories.EquipmentConstraint
            {
                Entity = new Gate(), ConstraintType = type, Value = value, StartDate = TestHost.Now
            };
        // The sensor value is a missing sample stamped at Now, so the mapper has a sensor value to
        // read even though nothing was measured.
        EquipmentConstraintWithSettings withSettings =
            new EquipmentConstraintWithSettings(new GateEquipmentConstraint(new GateEquipmentConstraintGlobalSettings(), constraint))
                {
                    SensorValue = FormattedDataSample<double>.CreateFormattedMissing(TestHost.Now)
                };

        // The chain reads the numeric value of the mapped constraint value, which is the value the
        // test checks.
        Assert.Equal(expected, new EquipmentConstraintClientMapper().ToEquipmentConstraintClient(withSettings)!.ConstraintValue!.Value!.Value);
    }

    /// <summary>
    /// Each row breaks one rule: a Local start, an end one day before the start, or an undefined
    /// type.
    /// </summary>
    [Theory]
    [InlineData(DateTimeKind.Local, 1, ConstraintType.Valve_Open)]
    [InlineData(DateTimeKind.Utc, -1, ConstraintType.Valve_Open)]
    [InlineData(DateTimeKind.Utc, 1, (ConstraintType)99)]
    public void Validator_RefusesNonUtcDatesAnEndBeforeTheStartAndAnUndefinedType(DateTimeKind kind, int days, ConstraintType type)
    {
        // SpecifyKind changes only the Kind flag and keeps the ticks, so the first row differs
        // from the valid case by Kind alone.
        DateTime start = DateTime.SpecifyKind(TestHost.Now, kind);
        EquipmentConstraintValidator validator = new EquipmentConstraintValidator();
        SpecializedRepositories.EquipmentConstraint valid = new SpecializedRepositories.EquipmentConstraint
            {
                Entity = new Gate(), StartDate = TestHost.Now, EndDate = TestHost.Now, ConstraintType = ConstraintType.Valve_Open
            };

        // The baseline has equal start and end dates and must pass, so only an end strictly before
        // the start is refused; a throw here fails the test directly.
        validator.Validate(valid);
        // ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException, so each rule may
        // throw its own ArgumentException type.
        Assert.ThrowsAny<ArgumentException>(
            () => validator.Validate(new SpecializedRepositories.EquipmentConstraint
                {
                    Entity = new Gate(), StartDate = start, EndDate = start.AddDays(days), ConstraintType = type
                }));
    }

    [Fact]
    public void Extenders_ApplyTheWorksiteFieldThenTheConfigurationField()
    {
        // The worksite sets Consigne to 1. The first configuration sets its own Consigne to 2. The
        // second has no fields of its own. The third names an asset absent from the network, and
        // the fourth uses a constraint type that matches nothing.
        string worksites = TestHost.WriteFile(
            """
            [ { "name": "W", "status": "InProgress", "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-31T00:00:00Z",
                "customFields": [ { "id": "Consigne", "value": 1 } ],
                "configurations": [
                  { "id": "30000000-0000-0000-0000-000000000001", "assetId": "10000000-0000-0000-0000-000000000022",
                    "constraint": "PumpFlowRegulation", "value": 5, "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-31T00:00:00Z",
                    "customFields": [ { "id": "Consigne", "value": 2 } ] },
                  { "id": "30000000-0000-0000-0000-000000000002", "assetId": "10000000-0000-0000-0000-000000000011",
                    "constraint": "ValveClosed", "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-31T00:00:00Z" },
                  { "id": "30000000-0000-0000-0000-000000000003", "assetId": "10000000-0000-0000-0000-000000000099",
                    "constraint": "ValveClosed", "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-31T00:00:00Z" },
                  { "id": "30000000-0000-0000-0000-000000000004", "assetId": "10000000-0000-0000-0000-000000000011",
                    "constraint": "ValveHalfOpen", "startDate": "2026-12-01T00:00:00Z", "endDate": "2026-12-31T00:00:00Z" } ] } ]
            """);
        using TestHost userHost = new TestHost($"--Worksites:DataFile={worksites}");
        List<string> seen = new List<string>();

        // Two extenders are passed to Get: one with a null field, which must never run, and one on
        // Consigne that records the last character of the id with the value it receives.
        SpecializedRepositories.EquipmentConstraint[] constraints = userHost.Get<IEquipmentConstraintManager>()
            .Get(
                new EquipmentConstraintQuery(),
                new EquipmentConstraintExtender(null!, (value, constraint) => seen.Add("no field")),
                new EquipmentConstraintExtender("Consigne", (value, constraint) => seen.Add($"{constraint.Id.ToString()[^1]}:{value}")))
            .ToArray();

        // The host's extender (Consigne gives the value) runs before the ones passed to Get; one without a field is skipped.
        Assert.Equal(new double?[] { 2, 1 }, constraints.Select(c => c.Value));
        // Configuration 1 gets the worksite's 1 and then its own 2, so its value ends at 2.
        // Configuration 2 gets only the worksite's 1. "no field" never appears.
        Assert.Equal(new[] { "1:1", "1:2", "2:1" }, seen);
        // The configuration with an unknown type is dropped from the results and logged by its
        // type name.
        Assert.Contains(userHost.Logs, log => log.Contains("ValveHalfOpen") && log.Contains("non matching constraint type"));
        // The configuration whose asset is unknown is dropped from the results and logged by the
        // asset id.
        Assert.Contains(userHost.Logs, log => log.Contains("10000000-0000-0000-0000-000000000099") && log.Contains("non matching entity"));
    }

    /// <summary>
    /// Posts to the list endpoint, throws on any non-success status, and parses the body.
    /// </summary>
    private async Task<JToken> GetViewAsync(object body)
    {
        HttpResponseMessage response = await this.host.PostAsync("api/equipmentConstraints/get", body);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }
}
