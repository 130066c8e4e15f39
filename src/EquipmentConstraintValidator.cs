/*
 * Checks equipment constraints, either singly or as a collection, by running a fixed sequence of
 * ValidationHelper assertions on each one.
 */
using FendaVia.Em2s;
using FendaVia.Influx.SpecializedRepositories;
using System.Collections.Generic;

namespace FendaVia.Influx.EquipmentConstraint
{
    public class EquipmentConstraintValidator
    {
        public void Validate(SpecializedRepositories.EquipmentConstraint equipmentConstraint)
        {
            // The constraint is checked for null before its Entity, so the second check never
            // dereferences a null constraint.
            ValidationHelper.IsNotNull(equipmentConstraint, nameof(equipmentConstraint));
            ValidationHelper.IsNotNull(equipmentConstraint.Entity, nameof(equipmentConstraint.Entity));
            ValidationHelper.IsUtcDateTime(equipmentConstraint.StartDate);
            ValidationHelper.IsUtcDateTime(equipmentConstraint.EndDate);
            // An EndDate equal to StartDate passes, so a zero-length interval is accepted.
            ValidationHelper.IsGreaterOrEqualThan(equipmentConstraint.EndDate, equipmentConstraint.StartDate);
            ValidationHelper.IsDefined<ConstraintType>(equipmentConstraint.ConstraintType);
        }

        public void Validate(IEnumerable<SpecializedRepositories.EquipmentConstraint> equipmentConstraints)
        {
            ValidationHelper.IsNotNull(equipmentConstraints, nameof(equipmentConstraints));

            // Each element is passed in turn through the single-constraint overload.
            equipmentConstraints.ForEach(this.Validate);
        }
    }
}
