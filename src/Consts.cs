/*
 * Shared constants for equipment constraints: comparison tolerances, the fixed values that valve
 * open, valve closed and pump stopped constraints take, and a factory for a trace source named
 * after this namespace.
 */
using FendaVia.Em2s;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.EquipmentConstraint;

[ExcludeFromCodeCoverage]
internal static class Consts
{
    public const string DataContractNamespace = "http://schemas.fendavia.com/influx/equipmentConstraint/1.0.0";
    public const double FlowToleranceThreshold = 0.001;
    public const double LevelToleranceThreshold = 0.01;
    public const double PositionToleranceThreshold = 0.01;
    /// <summary>
    /// Used by the client mapper to replace the stored number for these constraint types.
    /// </summary>
    public const double ValveOpenedConstraintValue = 1d;
    public const double ValveClosedConstraintValue = 0d;
    public const double PumpingStationStoppedConstraintValue = 0d;

    public static TraceSource CreateTraceSource()
    {
        return TraceSourceExtensions.Create(typeof(Consts).Namespace);
    }
}
