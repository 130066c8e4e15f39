using FendaVia.Em2s;
using FendaVia.Influx.Client;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

#nullable enable

namespace FendaVia.Influx.EquipmentConstraint.Client
{
    /// <summary>
    /// An influx equipment constraint common definition description optimized for client usage.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/equipmentConstraint/1.0.0")]
    public class EquipmentConstraintClient
    {
        /// <summary>
        /// Gets or sets the id of the <see cref="IEquipmentConstraint"/>.
        /// </summary>
        [DataMember]
        [Required]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="ClientEntity"/> describing the equipment of the constraint.
        /// </summary>
        [DataMember]
        [Required]
        public ClientEntity Equipment { get; set; } = null!;

        /// <summary>
        /// Gets or sets the beginning date of the equipment constraint.
        /// </summary>
        [DataMember]
        [Required]
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Gets or sets the ending date of the equipment constraint.
        /// </summary>
        [DataMember]
        [Required]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Gets or sets the type of the equipment constraint (open, close, gate, etc.).
        /// </summary>
        [DataMember]
        [Required]
        public string? ConstraintType { get; set; }

        /// <summary>
        /// Gets or sets the value applied to the equipment constraint.
        /// </summary>
        [DataMember]
        [Required]
        public ClientInstantValue? ConstraintValue { get; set; }

        /// <summary>
        /// Gets or sets the sensor value for the constraint (ex : for gate constraint sensor value is gate.Position).
        /// </summary>
        [DataMember]
        public ClientInstantValue? SensorValue { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="ConsistencyStatus"/> of the constraint.
        /// </summary>
        [DataMember]
        public ConsistencyStatus ConsistencyStatus { get; set; }

        /// <summary>
        /// Gets or sets the location of the equipment.
        /// </summary>
        [DataMember]
        public Location? Location { get; set; }

        /// <inheritdoc cref="ClientEntity.EntityType"/>
        [DataMember]
        public Type? EntityType { get; set; }

        /// <summary>
        /// Gets or sets the time series path of the equipment.
        /// </summary>
        [DataMember]
        public string? TimeSeriesPath { get; set; }

        /// <inheritdoc cref="ClientEntity.Name"/>
        [DataMember]
        public string? Name { get; set; }

        /// <inheritdoc cref="ClientEntity.Label"/>
        [DataMember]
        public string? Label { get; set; }
    }
}
