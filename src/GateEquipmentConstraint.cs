/*
 * Evaluates a constraint placed on a gate. The constructor rejects entities that are not gates.
 * The constraint type then picks which gate time series is watched, which tolerance applies and
 * how a sensor reading is judged. Open and close constraints compare the reading exactly with
 * fixed constants. Fixed-position, flow and level constraints compare the reading with the
 * constraint's target value within a tolerance. That tolerance comes from the global gate settings
 * or, when the gate overrides them, from its attached settings.
 */
using FendaVia.Influx.EquipmentConstraint.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.SpecializedRepositories;
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.EquipmentConstraint
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    internal class GateEquipmentConstraint : EquipmentConstraintWithEntity
    {
        public GateEquipmentConstraint(GateEquipmentConstraintGlobalSettings globalSettings, SpecializedRepositories.EquipmentConstraint equipmentConstraint)
            : base(globalSettings, equipmentConstraint)
        {
            // Because this check runs in the constructor, the casts to Gate in the time-series and
            // threshold methods rely on it.
            if (equipmentConstraint.Entity is not Gate)
            {
                throw new NotSupportedException($"Equipment Constraint with id {equipmentConstraint.Id} doesnt have the expected type {typeof(Gate).Name}");
            }
        }

        public override ConsistencyStatus CalculateConsistencyStatus(double sensorValue)
        {
            // Constraint types not listed here, including the pump types, yield NO_CONSTRAINT.
            // Upstream and downstream level regulation share one check.
            return EquipmentConstraint.ConstraintType switch
            {
                ConstraintType.Valve_Close => CalculateConsistencyStatusValveClose(sensorValue),
                ConstraintType.Valve_Open => CalculateConsistencyStatusValveOpen(sensorValue),
                ConstraintType.Valve_Fixed_Position => CalculateConsistencyStatusValveFixedPosition(sensorValue),
                ConstraintType.Valve_Flow_Regulation => CalculateConsistencyStatusValveFlowRegulation(sensorValue),
                ConstraintType.Valve_Downstream_Level_Regulation or ConstraintType.Valve_Upstream_Level_Regulation => CalculateConsistencyStatusValveLevelRegulation(sensorValue),
                _ => ConsistencyStatus.NO_CONSTRAINT
            };
        }

        protected override Em2s.TimeSeries.ScalarTimeSeries GetConstraintTimeSeries()
        {
            Gate gate = (Gate)EquipmentConstraint.Entity;

            // Open and close prefer the optional percent-position series and fall back to the
            // computed one when it is null. Unknown types return null.
            return EquipmentConstraint.ConstraintType switch
            {
                ConstraintType.Valve_Close or ConstraintType.Valve_Open
                    => gate.OptionalGatePercentPositionTimeSeries ?? gate.ComputedGatePercentPositionTimeSeries,
                ConstraintType.Valve_Fixed_Position => gate.GatePositionTimeSeries,
                ConstraintType.Valve_Flow_Regulation => gate.FlowTimeSeries,
                ConstraintType.Valve_Upstream_Level_Regulation => gate.UpstreamHeightTimeSeries,
                ConstraintType.Valve_Downstream_Level_Regulation => gate.DownstreamHeightTimeSeries,
                _ => null
            };
        }

        protected override double? GetConstraintThreshold()
        {
            Gate gate = (Gate)EquipmentConstraint.Entity;
            GateEquipmentConstraintGlobalSettings globalSettings = (GateEquipmentConstraintGlobalSettings)GlobalSettings;
            double flowToleranceThreshold = globalSettings.FlowToleranceThreshold;
            double levelToleranceThreshold = globalSettings.LevelToleranceThreshold;
            double positionToleranceThreshold = globalSettings.PositionToleranceThreshold;

            // The attached settings may be absent. In that case, or when OverrideGlobalSettings is
            // false, all three global tolerances are kept.
            GateEquipmentConstraintSettings gateEquipmentConstraintSettings = gate.GetAttachedProperty<GateEquipmentConstraintSettings>();

            // An override replaces all three tolerances together, never just one of them.
            if (gateEquipmentConstraintSettings != null && gateEquipmentConstraintSettings.OverrideGlobalSettings)
            {
                flowToleranceThreshold = gateEquipmentConstraintSettings.FlowToleranceThreshold;
                levelToleranceThreshold = gateEquipmentConstraintSettings.LevelToleranceThreshold;
                positionToleranceThreshold = gateEquipmentConstraintSettings.PositionToleranceThreshold;
            }

            // Example: a Valve_Flow_Regulation constraint on a gate whose overriding settings give
            // FlowToleranceThreshold 3 yields 3. Without the override it yields the global flow
            // tolerance.
            return EquipmentConstraint.ConstraintType switch
            {
                ConstraintType.Valve_Close or ConstraintType.Valve_Open or ConstraintType.Valve_Fixed_Position
                    => positionToleranceThreshold,
                ConstraintType.Valve_Flow_Regulation
                    => flowToleranceThreshold,
                ConstraintType.Valve_Upstream_Level_Regulation or ConstraintType.Valve_Downstream_Level_Regulation
                    => levelToleranceThreshold,
                _ => null
            };
        }

        private ConsistencyStatus CalculateConsistencyStatusValveClose(double sensorValue)
        {
            // This is exact floating-point equality with no tolerance, so a reading even slightly
            // off the closed value counts as INCONSISTENT.
            if (sensorValue == Consts.ValveClosedConstraintValue)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }

        private ConsistencyStatus CalculateConsistencyStatusValveOpen(double sensorValue)
        {
            if (sensorValue == Consts.ValveOpenedConstraintValue)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }

        private ConsistencyStatus CalculateConsistencyStatusValveFixedPosition(double sensorValue)
        {
            // A missing target value leaves nothing to compare the reading against.
            if (EquipmentConstraint.Value is null)
            {
                return ConsistencyStatus.NO_CONSTRAINT;
            }

            // Example: with target 50 and threshold 2, a reading of 51.5 differs by 1.5 and is
            // CONSISTENT, while 53 is INCONSISTENT. If ConstraintThreshold is null, the lifted
            // comparison is false and the result is INCONSISTENT.
            if (Math.Abs(sensorValue - EquipmentConstraint.Value.Value) <= ConstraintThreshold)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }

        private ConsistencyStatus CalculateConsistencyStatusValveFlowRegulation(double sensorValue)
        {
            if (EquipmentConstraint.Value is null)
            {
                return ConsistencyStatus.NO_CONSTRAINT;
            }

            // This is the same tolerance test as the fixed-position case, applied to a reading
            // from the flow series.
            if (Math.Abs(sensorValue - EquipmentConstraint.Value.Value) <= ConstraintThreshold)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }

        private ConsistencyStatus CalculateConsistencyStatusValveLevelRegulation(double sensorValue)
        {
            if (EquipmentConstraint.Value is null)
            {
                return ConsistencyStatus.NO_CONSTRAINT;
            }

            // Serves both upstream and downstream level regulation; only the watched height series
            // differs between them.
            if (Math.Abs(sensorValue - EquipmentConstraint.Value.Value) <= ConstraintThreshold)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }
    }
}
