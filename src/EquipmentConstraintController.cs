/*
 * Two POST endpoints over equipment constraints. The list endpoint validates the body and expands
 * the requested entity through the hierarchy service. It builds a repository query for one instant
 * and those entities, fetches the constraints, attaches their settings as of that instant, maps
 * them for the client and counts them per entity type. The single endpoint checks a UTC time
 * window and returns the first constraint of one entity that overlaps it, or null.
 */
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Influx.EquipmentConstraint.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.SpecializedRepositories;
using FendaVia.Influx.Users;
using System;
using System.Linq;

namespace FendaVia.Influx.EquipmentConstraint;

[Route("api/equipmentConstraints")]
[NewtonsoftJsonConvention]
[ApiExplorerSettings(GroupName = "UrbanDrainage")]
public class EquipmentConstraintController : ControllerBase
{
    private readonly IEquipmentConstraintManager _equipmentConstraintManager;
    private readonly IHierarchyService _hierarchyService;
    private readonly IExecutionEntityMetadata _executionEntityMetadata;
    private readonly IUserPreferencesManager _userPreferencesManager;
    private readonly EquipmentConstraintClientMapper _mapper = new EquipmentConstraintClientMapper();

    public EquipmentConstraintController(
        IEquipmentConstraintManager equipmentConstraintManager,
        IHierarchyService hierarchyService,
        IExecutionEntityMetadata executionEntityMetadata,
        IUserPreferencesManager userPreferencesManager)
    {
        _equipmentConstraintManager = equipmentConstraintManager;
        _hierarchyService = hierarchyService;
        _executionEntityMetadata = executionEntityMetadata;
        _userPreferencesManager = userPreferencesManager;
    }

    [HttpPost]
    [Route("get")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public ActionResult<EquipmentConstraintViewResults> GetByQueries([FromBody] EquipmentConstraintApiQuery query)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The repository query's entity ids come only from this lookup, so query.EntityId matters
        // only through its descendants.
        var descendants = _hierarchyService.GetDescendantsUsingDefaultHierarchyAndRightsFilter(query.EntityId);

        var dbQuery = EquipmentConstraintApiQueryMapper.ToEquipmentConstraintDataQuery(query);
        dbQuery.EntityIds = descendants.Select(entity => entity.Id).ToList();

        return Ok(GetEquipmentConstraintViewResults(dbQuery));
    }

    [HttpPost]
    [Route("getequipmentconstraint")]
    [ProducesResponseType(200)]
    [ProducesResponseType(500)]
    public ActionResult<SpecializedRepositories.EquipmentConstraint> GetEquipmentConstraint([FromBody] GetEquipmentConstraintQuery query)
    {
        // Both bounds must be UTC and the start must not be later than the end.
        query.StartTime.IsUtcDateTime(nameof(query.StartTime));
        query.EndTime.IsUtcDateTime(nameof(query.EndTime));
        query.StartTime.IsLessOrEqualThan(query.EndTime);

        // This query filters by entity only; the time overlap is applied in memory below.
        var equipmentConstraintQuery = new EquipmentConstraintQuery();
        equipmentConstraintQuery.EntityIds.Add(query.EntityId);
        var equipmentConstraints = _equipmentConstraintManager.Get(equipmentConstraintQuery);

        // Open overlap test: a constraint from 10:00 to 12:00 matches a window from 11:00 to 13:00
        // but not one from 12:00 to 13:00, because touching ends do not count. With no match the
        // response is 200 with a null body.
        var equipmentConstraint = equipmentConstraints.FirstOrDefault(ec => ec.StartDate < query.EndTime && ec.EndDate > query.StartTime);
        return Ok(equipmentConstraint);
    }

    /// <summary>
    /// EndDate must be set because settings are resolved at that time; the API mapper sets it to
    /// the query time.
    /// </summary>
    internal EquipmentConstraintViewResults GetEquipmentConstraintViewResults(EquipmentConstraintQuery dbQuery)
    {
        var equipmentConstraints = _equipmentConstraintManager.Get(dbQuery).ToList();
        var equipmentConstraintsWithSettings = _equipmentConstraintManager.GetWithSettings(equipmentConstraints, dbQuery.EndDate!.Value);

        var equipmentConstraintClients = _mapper.ToEquipmentConstraintClient(equipmentConstraintsWithSettings?.ToArray()!);

        // One entry per entity type with its constraint count, ordered by display name. Example:
        // two constraints of one type and one of another give two entries, with counts 2 and 1.
        var equipmentTypes = equipmentConstraintClients
            .GroupBy(e => e.EntityType)
            .Select(groupedElements =>
            {
                var type = _executionEntityMetadata.GetTypeMetadata(groupedElements.Key);
                return new EquipmentConstraintViewEntityType(type.ClrType.FullName, type.DisplayName, groupedElements.Count());
            })
            .OrderBy(e => e.DisplayName);

        return new EquipmentConstraintViewResults(equipmentConstraintClients.ToArray(), equipmentTypes);
    }
}

/// <summary>
/// Body for the single-constraint endpoint: one entity and a time window.
/// </summary>
public class GetEquipmentConstraintQuery
{
    public Guid EntityId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}
