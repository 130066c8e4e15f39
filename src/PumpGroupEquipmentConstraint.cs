/*
 * Evaluates a constraint placed on a pump group against the group's flow series. Stopped
 * constraints require the reading to equal a fixed stopped value. Flow-regulation constraints
 * compare the reading with the target within a flow tolerance. That tolerance comes from the
 * group's attached settings when they override the globals, and otherwise from the global
 * pump-group settings.
 */
using System;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.EquipmentConstraint.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.EquipmentConstraint
{
    internal class PumpGroupEquipmentConstraint : EquipmentConstraintWithEntity
    {
        public PumpGroupEquipmentConstraint(PumpGroupEquipmentConstraintGlobalSettings globalSettings, SpecializedRepositories.EquipmentConstraint equipmentConstraint) : base(globalSettings, equipmentConstraint)
        {
            // This check backs the PumpGroup casts in the time-series and threshold methods.
            if (equipmentConstraint.Entity is not PumpGroup)
            {
                throw new NotSupportedException($"EquipmentConstraint with id {equipmentConstraint.Id} doesnt have the expected type {nameof(PumpGroup)}");
            }
        }

        public override ConsistencyStatus CalculateConsistencyStatus(double sensorValue)
        {
            // Constraint types other than the two pump types yield NO_CONSTRAINT.
            return EquipmentConstraint.ConstraintType switch
            {
                ConstraintType.Pump_Stopped => CalculateConsistencyStatusPumpStopped(sensorValue),
                ConstraintType.Pump_Flow_Regulation => CalculateConsistencyStatusPumpGroupFlowRegulation(sensorValue),
                _ => ConsistencyStatus.NO_CONSTRAINT
            };
        }

        protected override ScalarTimeSeries GetConstraintTimeSeries()
        {
            // The flow series is watched for every constraint type, including Pump_Stopped.
            return ((PumpGroup)EquipmentConstraint.Entity).FlowTimeSeries;
        }

        protected override double? GetConstraintThreshold()
        {
            ValidationHelper.IsNotNull(EquipmentConstraint);
            ValidationHelper.IsNotNull(EquipmentConstraint.Entity);

            PumpGroupEquipmentConstraintSettings pumpGroupEquipmentConstraintSettings = ((PumpGroup)EquipmentConstraint.Entity).GetAttachedProperty<PumpGroupEquipmentConstraintSettings>();

            // If the attached settings are missing or do not override, the global flow tolerance
            // is returned.
            if (pumpGroupEquipmentConstraintSettings != null && pumpGroupEquipmentConstraintSettings.OverrideGlobalSettings)
            {
                return pumpGroupEquipmentConstraintSettings.FlowToleranceThreshold;
            }

            return ((PumpGroupEquipmentConstraintGlobalSettings)GlobalSettings).FlowToleranceThreshold;
        }

        private ConsistencyStatus CalculateConsistencyStatusPumpGroupFlowRegulation(double sensorValue)
        {
            // Readings within tolerance are CONSISTENT. Readings below the target by more than the
            // tolerance give NO_CONSTRAINT, and only readings above it are INCONSISTENT. Example:
            // with target 100 and tolerance 5, 103 is CONSISTENT, 90 is NO_CONSTRAINT and 110 is
            // INCONSISTENT.
            if (Math.Abs(sensorValue - EquipmentConstraint.Value.Value) <= ConstraintThreshold.Value)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            if (EquipmentConstraint.Value.Value > sensorValue)
            {
                return ConsistencyStatus.NO_CONSTRAINT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }

        /// <summary>
        /// The double argument converts implicitly to double?. The check is exact equality with the
        /// stopped constant, with no tolerance.
        /// </summary>
        private ConsistencyStatus CalculateConsistencyStatusPumpStopped(double? sensorValue)
        {
            if (sensorValue == Consts.PumpingStationStoppedConstraintValue)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }
    }
}
