/*
 * Turns a constraint joined with its settings into the client view model. Identity, dates, a
 * localized type label, consistency status, sensor reading, location and entity type are copied
 * over, and a formatted constraint value is added when the constraint has one. For valve open,
 * valve closed and pump stopped constraints, the stored number is replaced by a fixed value, so
 * the client sees 1 or 0 whatever was saved. A constraint type with no label makes the mapping
 * throw.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.EquipmentConstraint.Client;
using FendaVia.Influx.SpecializedRepositories;
using System;

namespace FendaVia.Influx.EquipmentConstraint;

internal class EquipmentConstraintClientMapper
{
    /// <summary>
    /// Returns null when the wrapper, its entity wrapper or the constraint itself is missing; the
    /// array extension drops those nulls.
    /// </summary>
    public EquipmentConstraintClient? ToEquipmentConstraintClient(EquipmentConstraintWithSettings? equipmentConstraintWithSettings)
    {
        if (equipmentConstraintWithSettings?.EquipmentConstraintWithEntity?.EquipmentConstraint == null)
            return null;

        var equipmentConstraint = equipmentConstraintWithSettings.EquipmentConstraintWithEntity.EquipmentConstraint;

        var clientEquipment = new EquipmentConstraintClient
        {
            Id = equipmentConstraint.Id,
            Equipment = new ClientEntity(equipmentConstraint.Entity),
            StartDate = equipmentConstraint.StartDate,
            EndDate = equipmentConstraint.EndDate,
            ConstraintType = ToLocalizedString(equipmentConstraint.ConstraintType),
            ConsistencyStatus = equipmentConstraintWithSettings.ConsistencyStatus,
            SensorValue = equipmentConstraintWithSettings.SensorValue == null ? null : new ClientInstantValue(equipmentConstraintWithSettings.SensorValue!),
            Location = equipmentConstraintWithSettings.Location,
            EntityType = equipmentConstraintWithSettings.EntityType,
            TimeSeriesPath = equipmentConstraintWithSettings.TimeSeriesPath,
            Name = equipmentConstraint.Name,
            Label = equipmentConstraint.Label
        };
        // A constraint with no stored value gets no ConstraintValue, even for the types that have
        // fixed values in GetConstraintValue.
        if (equipmentConstraint.Value != null)
        {
            clientEquipment.ConstraintValue = GetEquipmentConstraintValue(equipmentConstraintWithSettings, equipmentConstraint);
        }
        return clientEquipment;
    }

    /// <summary>
    /// Formats the number with the settings' quantity and stamps it with the constraint's start
    /// date.
    /// </summary>
    private ClientInstantValue GetEquipmentConstraintValue(EquipmentConstraintWithSettings equipmentConstraintWithSettings, SpecializedRepositories.EquipmentConstraint equipmentConstraint)
    {
        var constraintValue = ClientFormattedDoubleValue.Create(GetConstraintValue(equipmentConstraint), equipmentConstraintWithSettings.Quantity);
        return new ClientInstantValue(equipmentConstraint.StartDate, constraintValue);
    }

    /// <summary>
    /// The caller ensures Value is not null. Example: a Valve_Open constraint stored as 0.4 yields
    /// 1, while a flow regulation constraint stored as 0.4 stays 0.4.
    /// </summary>
    private double GetConstraintValue(SpecializedRepositories.EquipmentConstraint equipmentConstraint)
    {
        var constraintValue = equipmentConstraint.Value!.Value;
        if (equipmentConstraint.ConstraintType == ConstraintType.Valve_Open)
        {
            constraintValue = Consts.ValveOpenedConstraintValue;
        }
        if (equipmentConstraint.ConstraintType == ConstraintType.Valve_Close)
        {
            constraintValue = Consts.ValveClosedConstraintValue;
        }
        if(equipmentConstraint.ConstraintType == ConstraintType.Pump_Stopped)
        {
            constraintValue = Consts.PumpingStationStoppedConstraintValue;
        }

        return constraintValue;
    }

    /// <summary>
    /// Any enum value not listed throws ArgumentOutOfRangeException with a formatted message, so a
    /// new constraint type needs an entry here.
    /// </summary>
    internal string ToLocalizedString(ConstraintType constraintType)
    {
        return constraintType switch
        {
            ConstraintType.Valve_Close => EquipmentConstraintResources.ConstraintType_Valve_Close,
            ConstraintType.Valve_Open => EquipmentConstraintResources.ConstraintType_Valve_Open,
            ConstraintType.Valve_Fixed_Position => EquipmentConstraintResources.ConstraintType_Valve_Fixed_Position,
            ConstraintType.Valve_Flow_Regulation => EquipmentConstraintResources.ConstraintType_Valve_Flow_Regulation,
            ConstraintType.Valve_Upstream_Level_Regulation => EquipmentConstraintResources.ConstraintType_Valve_Upstream_Level_Regulation,
            ConstraintType.Valve_Downstream_Level_Regulation => EquipmentConstraintResources.ConstraintType_Valve_Downstream_Level_Regulation,
            ConstraintType.Pump_Stopped => EquipmentConstraintResources.ConstraintType_Pump_Stopped,
            ConstraintType.Pump_Flow_Regulation => EquipmentConstraintResources.ConstraintType_Pump_Flow_Regulation,
            _ => throw new ArgumentOutOfRangeException(nameof(constraintType), StringHelper.FormatCurrentCulture(EquipmentConstraintResources.ConstraintType_Error, constraintType))
        };
    }
}
