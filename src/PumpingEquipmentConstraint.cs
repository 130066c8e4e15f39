/*
 * Evaluates a constraint placed on any entity implementing IPumpingStation, using the station's
 * flow series and the same rules as the pump-group variant. Stopped constraints need an exact
 * match with the stopped value. For flow regulation, readings within tolerance of the target pass
 * and readings below the target are not judged. The tolerance comes from the station's attached
 * settings when they override the globals, and otherwise from the global pumping-station settings.
 */
using System;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.EquipmentConstraint.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.EquipmentConstraint
{
    internal class PumpingEquipmentConstraint : EquipmentConstraintWithEntity
    {
        public PumpingEquipmentConstraint(PumpingStationEquipmentConstraintGlobalSettings globalSettings, SpecializedRepositories.EquipmentConstraint equipmentConstraint) 
            : base(globalSettings, equipmentConstraint)
        {
            // Any IPumpingStation implementation is accepted. The exception message reports the
            // entity's actual type name, not the expected interface.
            if (equipmentConstraint.Entity is not IPumpingStation)
            {
                throw new NotSupportedException($"EquipmentConstraint with id {equipmentConstraint.Id} doesnt have the expected type {equipmentConstraint.Entity.GetType().Name}");
            }
        }

        public override ConsistencyStatus CalculateConsistencyStatus(double sensorValue)
        {
            // Constraint types other than the two pump types yield NO_CONSTRAINT.
            return EquipmentConstraint.ConstraintType switch
            {
                ConstraintType.Pump_Stopped => CalculateConsistencyStatusPumpStopped(sensorValue),
                ConstraintType.Pump_Flow_Regulation => CalculateConsistencyStatusPumpFlowRegulation(sensorValue),
                _ => ConsistencyStatus.NO_CONSTRAINT
            };
        }

        protected override ScalarTimeSeries GetConstraintTimeSeries()
        {
            // The flow series is watched for both stopped and flow-regulation constraints.
            return ((IPumpingStation)EquipmentConstraint.Entity).FlowTimeSeries;
        }

        protected override double? GetConstraintThreshold()
        {
            ValidationHelper.IsNotNull(EquipmentConstraint);
            ValidationHelper.IsNotNull(EquipmentConstraint.Entity);

            PumpingStationEquipmentConstraintSettings pumpEquipmentConstraintSettings = ((IPumpingStation)EquipmentConstraint.Entity).GetAttachedProperty<PumpingStationEquipmentConstraintSettings>();

            // Missing attached settings, or settings without OverrideGlobalSettings, fall back to
            // the global flow tolerance.
            if(pumpEquipmentConstraintSettings != null && pumpEquipmentConstraintSettings.OverrideGlobalSettings)
            {
                return pumpEquipmentConstraintSettings.FlowToleranceThreshold;
            }

            return ((PumpingStationEquipmentConstraintGlobalSettings)GlobalSettings).FlowToleranceThreshold;
        }

        private ConsistencyStatus CalculateConsistencyStatusPumpFlowRegulation(double sensorValue)
        {
            // Example: with target 40 and tolerance 2, a reading of 41 is CONSISTENT, 35 gives
            // NO_CONSTRAINT and 45 is INCONSISTENT, because only readings above the target count
            // against it.
            if(Math.Abs(sensorValue - EquipmentConstraint.Value.Value) <= ConstraintThreshold.Value)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            if(EquipmentConstraint.Value.Value > sensorValue)
            {
                return ConsistencyStatus.NO_CONSTRAINT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }

        private ConsistencyStatus CalculateConsistencyStatusPumpStopped(double? sensorValue)
        {
            // This is exact equality with the stopped constant, with no tolerance applied.
            if (sensorValue == Consts.PumpingStationStoppedConstraintValue)
            {
                return ConsistencyStatus.CONSISTENT;
            }

            return ConsistencyStatus.INCONSISTENT;
        }
    }
}
