using FendaVia.Influx.SpecializedRepositories;
using System.Collections.Generic;

namespace FendaVia.Influx.EquipmentConstraint;

/// <summary>
/// The "EquipmentConstraints" settings section: the worksite statuses whose configurations become
/// constraints, the constraint type of each worksite constraint name, and the patrimony mapping file.
/// </summary>
public class EquipmentConstraintMappingOptions
{
    public List<string> Status { get; set; } = new List<string>();

    public Dictionary<string, ConstraintType> Types { get; set; } = new Dictionary<string, ConstraintType>();

    public string EquipmentConstraintMappingFilePath { get; set; }
}
