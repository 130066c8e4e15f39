/*
 * Reads worksite data through a fresh WorksiteManagerScope for each call and blocks on its async
 * operations. Get turns worksite configurations into EquipmentConstraint objects: option-mapped
 * types, entities found in the execution entity store, custom-field extenders and a shared
 * validator. GetWithSettings pairs each constraint with the global settings singleton for its
 * entity kind and evaluates the sensor sample at a given time. The remaining methods create, clone
 * or delete worksite data containers and inject patrimony and configuration. For patrimony, a JSON
 * file maps entity class names to asset type codes. The mapping options are read both when
 * querying and when injecting.
 */
namespace FendaVia.Influx.EquipmentConstraint
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    using FendaVia.Em2s;
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Influx.Entities;
    using FendaVia.Influx.EquipmentConstraint.Client;
    using FendaVia.Influx.Execution;
    using FendaVia.Influx.SpecializedRepositories;
    using FendaVia.Influx.Users;

    using Lordetro.Aquadvanced.Worksites.Application.Management;
    using Lordetro.Aquadvanced.Worksites.Application.Ports;
    using Lordetro.Aquadvanced.Worksites.Domain;

    using EquipmentConstraint = FendaVia.Influx.SpecializedRepositories.EquipmentConstraint;

    internal class EquipmentConstraintManager : IEquipmentConstraintManager
    {
        /// <summary>
        /// Created once in the constructor and reused for every constraint that Get produces.
        /// </summary>
        private readonly EquipmentConstraintValidator validator;

        private readonly ILogger<EquipmentConstraintManager> logger;

        private readonly IOptions<EquipmentConstraintMappingOptions> mappingOptions;

        private readonly System.IServiceProvider serviceProvider;

        /// <summary>
        /// Injected extenders, taken as an array once; Get places them before any extenders passed
        /// to the call.
        /// </summary>
        private readonly IReadOnlyCollection<EquipmentConstraintExtender> extenders;

        public EquipmentConstraintManager(
            IOptions<EquipmentConstraintMappingOptions> mappingOptions,
            System.IServiceProvider serviceProvider,
            IEnumerable<EquipmentConstraintExtender> extenders,
            ILogger<EquipmentConstraintManager> logger)
        {
            this.logger = logger;
            this.mappingOptions = mappingOptions;
            this.serviceProvider = serviceProvider;
            // Materialising the sequence here means every Get call enumerates the same fixed set
            // of extenders.
            this.extenders = extenders.ToArray();

            this.validator = new EquipmentConstraintValidator();
        }

        public IEnumerable<EquipmentConstraint> Get(
            EquipmentConstraintQuery query,
            params EquipmentConstraintExtender[] extenders)
        {
            // A null query returns an empty sequence without contacting the worksite manager.
            if (query is null)
            {
                return Array.Empty<EquipmentConstraint>();
            }

            // No de-duplication takes place, so an extender given both by injection and by the
            // caller runs twice, injected ones first.
            extenders = this.extenders.Concat(extenders).ToArray();

            // Status names from the options are parsed with Enum.Parse<SystemStatus>, so a name
            // that matches no member throws ArgumentException. The extenders' field names become
            // the custom field ids requested from the worksite manager.
            WorksiteQueryCriteria queryCriteria = new WorksiteQueryCriteria
                                                      {
                                                          StartDate = query.StartDate,
                                                          EndDate = query.EndDate,
                                                          AssetIds = query.EntityIds,
                                                          SystemStatus =
                                                              mappingOptions.Value.Status.Select(Enum.Parse<SystemStatus>).ToList(),
                                                          WorksiteCustomFieldIds =
                                                              extenders.SelectNonNull(e => e.FieldName).ToList()
                                                      };

            List<EquipmentConstraint> equipmentConstraints = new List<EquipmentConstraint>();

            // Resolved once per call and shared by every configuration of every worksite.
            IExecutionEntityStore entityStore = this.serviceProvider.GetRequiredService<IExecutionEntityStore>();

            foreach (WorksiteDetails worksiteDetails in this.GetWorksites(queryCriteria))
            {
                // A code "W12" and name "North" give the label "W12 - North"; a null, empty or
                // whitespace code gives just "North".
                string worksiteLabel = !string.IsNullOrWhiteSpace(worksiteDetails.Code)
                                           ? $"{worksiteDetails.Code} - {worksiteDetails.Name}"
                                           : worksiteDetails.Name;

                // Keyed by custom field id for lookup by extender field name. A null list gives an
                // empty dictionary, and two fields with the same id make ToDictionary throw.
                Dictionary<string, CustomFieldDetails> worksiteFields =
                    worksiteDetails.CustomFields?.ToDictionary(cf => cf.Id) ?? new Dictionary<string, CustomFieldDetails>();

                foreach (ConfigurationDetails configurationDetails in worksiteDetails.Configurations)
                {
                    Dictionary<string, CustomFieldDetails> configurationFields =
                        configurationDetails.CustomFields?.ToDictionary(cf => cf.Id) ?? new Dictionary<string, CustomFieldDetails>();

                    // Each configuration yields zero or one constraint, so skipped configurations
                    // simply add nothing.
                    foreach (EquipmentConstraint equipmentConstraint in this.GenerateEquipmentConstraints(
                                                 configurationDetails,
                                                 entityStore,
                                                 worksiteFields,
                                                 configurationFields,
                                                 extenders,
                                                 worksiteLabel))
                    {
                        equipmentConstraints.Add(equipmentConstraint);
                    }
                }
            }

            // A non-empty list of constraint types keeps only the constraints of those types.
            return equipmentConstraints.Where(c => query.ConstraintTypes is not { Count: > 0 } || query.ConstraintTypes.Contains((int)c.ConstraintType))
                                       .ToList();
        }

        /// <summary>
        /// Lazy iterator that yields nothing when the configuration's constraint code has no entry
        /// in the Types option or its asset is not in the entity store. Otherwise it builds one
        /// constraint, applies extenders, validates it and yields it. The body runs only when Get's
        /// foreach enumerates it.
        /// </summary>
        private IEnumerable<EquipmentConstraint> GenerateEquipmentConstraints(
            ConfigurationDetails configuration,
            IExecutionEntityStore entityStore,
            Dictionary<string, CustomFieldDetails> worksiteFields,
            Dictionary<string, CustomFieldDetails> configurationFields,
            EquipmentConstraintExtender[] extenders,
            string label)
        {
            // The Types option maps the configuration's constraint code to the EquipmentConstraint
            // type value; unmapped codes are only logged.
            if (!mappingOptions.Value.Types.TryGetValue(configuration.Constraint, out var constraintType))
            {
                this.logger.LogInformation(
                    "Constraint {Constraint} (for patrimony entity {AssetId}) has a non matching constraint type for Aquadvanced > not transfered",
                    configuration.Constraint,
                    configuration.AssetId);
                yield break;
            }

            // A configuration whose asset id has no entity in the execution store is logged and
            // skipped rather than failing the whole query.
            EntityBase entity = entityStore.GetEntityIfExists(configuration.AssetId);
            if (entity is null)
            {
                this.logger.LogInformation(
                    "Constraint {Constraint} (for patrimony entity {AssetId}) has a non matching entity for Aquadvanced > not transfered",
                    configuration.Constraint,
                    configuration.AssetId);
                yield break;
            }

            EquipmentConstraint equipmentConstraint = new EquipmentConstraint
                                                          {
                                                              Entity = entity,
                                                              ConstraintType = constraintType,
                                                              StartDate = configuration.StartDate,
                                                              EndDate = configuration.EndDate,
                                                              Name = configuration.Label
                                                          };
            equipmentConstraint.Value = (double?)configuration.Value;
            equipmentConstraint.Id = configuration.Id;
            // Label carries the worksite label built in Get, while Name holds the configuration's
            // own label.
            equipmentConstraint.Label = label;

            // Extenders without a field name are skipped. For each remaining one, the worksite
            // field value is applied first and then the configuration field value. When both
            // exist, an Extend that overwrites leaves the configuration value in place.
            foreach (EquipmentConstraintExtender extender in extenders.Where(e => e.FieldName is not null))
            {
                if (worksiteFields.TryGetValue(extender.FieldName, out CustomFieldDetails worksiteFieldDetail))
                {
                    extender.Extend(worksiteFieldDetail.Value, equipmentConstraint);
                }

                if (configurationFields.TryGetValue(extender.FieldName, out CustomFieldDetails configurationFieldDetail))
                {
                    extender.Extend(configurationFieldDetail.Value, equipmentConstraint);
                }
            }

            // Validation runs after the extenders so it checks the values they set.
            this.validator.Validate(equipmentConstraint);

            yield return equipmentConstraint;
        }

        /// <summary>
        /// Wraps each constraint with the global settings matching its entity kind and evaluates
        /// the constraint time series at the given time. Sensor values are formatted and a
        /// consistency status is given only for valid, present samples.
        /// </summary>
        public IEnumerable<EquipmentConstraintWithSettings> GetWithSettings(
            IEnumerable<EquipmentConstraint> equipmentConstraints,
            DateTime time)
        {
            ValidationHelper.IsNotNull(equipmentConstraints);

            // The store is resolved once per call, so the three global settings singletons below
            // are read once and shared by every wrapper of the same kind.
            IExecutionEntityStore entityStore = this.serviceProvider.GetRequiredService<IExecutionEntityStore>();

            List<EquipmentConstraintWithSettings> equipmentConstraintModels = new List<EquipmentConstraintWithSettings>();

            PumpingStationEquipmentConstraintGlobalSettings pumpingEquipmentConstraintGlobalSettings =
                entityStore.GetSingleton<PumpingStationEquipmentConstraintGlobalSettings>();

            GateEquipmentConstraintGlobalSettings gateEquipmentConstraintGlobalSettings =
                entityStore.GetSingleton<GateEquipmentConstraintGlobalSettings>();

            PumpGroupEquipmentConstraintGlobalSettings pumpGroupEquipmentConstraintGlobalSettings =
                entityStore.GetSingleton<PumpGroupEquipmentConstraintGlobalSettings>();

            foreach (EquipmentConstraint equipmentConstraint in equipmentConstraints)
            {
                ValidationHelper.IsNotNull(equipmentConstraint);

                // Null when neither the entity nor any ancestor has a location.
                Location location = this.GetLocationOrParentLocation(equipmentConstraint.Entity);

                EquipmentConstraintWithEntity constraintWithEntity;
                // Type patterns are tried in order. Entities of any other type throw
                // NotSupportedException, which ends the whole call and discards the models built
                // so far.
                switch (equipmentConstraint.Entity)
                {
                    case IPumpingStation:
                        constraintWithEntity = new PumpingEquipmentConstraint(
                            pumpingEquipmentConstraintGlobalSettings,
                            equipmentConstraint);
                        break;
                    case Gate:
                        constraintWithEntity = new GateEquipmentConstraint(gateEquipmentConstraintGlobalSettings, equipmentConstraint);
                        break;
                    case PumpGroup:
                        constraintWithEntity = new PumpGroupEquipmentConstraint(
                            pumpGroupEquipmentConstraintGlobalSettings,
                            equipmentConstraint);
                        break;
                    default:
                        throw new NotSupportedException(
                            $"Entity of type {equipmentConstraint.Entity.GetType().Name} is not supported");
                }

                // The converter is looked up per constraint and is only used when a valid sample
                // exists.
                IExtendedFormattedDataSampleConverter converter =
                    entityStore.TryGetService<IExtendedFormattedDataSampleConverter>();
                // A constraint without a time series gives a null sample, so the defaults below
                // remain: NotEnoughData and a missing formatted sample stamped with the requested
                // time.
                DataSample<double>? dataSample = constraintWithEntity.ConstraintTimeSeries?.GetDataSample(time);
                ConsistencyStatus consistencyStatus = ConsistencyStatus.NotEnoughData;
                FormattedDataSample<double> formattedDataSample = FormattedDataSample<double>.CreateFormattedMissing(time);
                // Only a sample that is valid and not missing changes the consistency status and
                // the formatted sensor value.
                if (dataSample != null && dataSample.IsValidAndNotMissing())
                {
                    consistencyStatus = constraintWithEntity.CalculateConsistencyStatus(dataSample.Value);
                    formattedDataSample = converter.GetFormattedDataSample(constraintWithEntity.ConstraintTimeSeries, dataSample);
                }

                // TimeSeriesPath comes from the root of the entity and Quantity from the time
                // series, and Quantity is null when there is no series.
                EquipmentConstraintWithSettings equipmentConstraintWithSettings =
                    new EquipmentConstraintWithSettings(constraintWithEntity)
                        {
                            SensorValue = formattedDataSample,
                            ConsistencyStatus = consistencyStatus,
                            Location = location,
                            TimeSeriesPath = equipmentConstraint.Entity.GetRoot().ToString(),
                            EntityType = equipmentConstraint.Entity.GetType(),
                            Quantity = constraintWithEntity.ConstraintTimeSeries?.Quantity
                        };

                equipmentConstraintModels.Add(equipmentConstraintWithSettings);
            }

            return equipmentConstraintModels;
        }

        /// <summary>
        /// Each of these wrappers opens its own scope, which is disposed asynchronously when the
        /// lambda ends, and blocks until the worksite manager finishes. Unlike InjectPatrimony and
        /// InjectConfiguration, they have no catch of their own.
        /// </summary>
        public void CloneWorksiteDataContainer(int sourceSimulationId, int destSimulationId)
        {
            AsyncHelper.RunSynchronously(async () =>
                {
                    await using WorksiteManagerScope scope = new WorksiteManagerScope(this.serviceProvider);
                    await scope.WorksiteManager.CloneDataContainerAsync(sourceSimulationId, destSimulationId);
                });
        }

        public void DeleteWorksiteDataContainer(int simulationId)
        {
            AsyncHelper.RunSynchronously(async () =>
                {
                    await using WorksiteManagerScope scope = new WorksiteManagerScope(this.serviceProvider);
                    await scope.WorksiteManager.DeleteDataContainerAsync(simulationId);
                });
        }

        public void CreateWorksiteDataContainer(int simulationId, DateTime? minDate = null, DateTime? maxDate = null)
        {
            AsyncHelper.RunSynchronously(async () =>
                {
                    await using WorksiteManagerScope scope = new WorksiteManagerScope(this.serviceProvider);
                    await scope.WorksiteManager.CreateDataContainerAsync(simulationId, minDate, maxDate);
                });
        }

        /// <summary>
        /// Builds the asset list from the mapping file and the entity store and sends it to the
        /// worksite manager. Any exception, including a missing file or bad JSON, is logged instead
        /// of thrown.
        /// </summary>
        public void InjectPatrimony()
        {
            AsyncHelper.RunSynchronously(async () =>
                {
                    try
                    {
                        string mappingJsonFile =
                            await File.ReadAllTextAsync(this.mappingOptions.Value.EquipmentConstraintMappingFilePath);
                        // The camelCase policy maps JSON keys such as type, isSelectable and
                        // aqdvTypes onto the TypeMapping properties.
                        TypeMapping[] typeMap = JsonSerializer.Deserialize<TypeMapping[]>(
                            mappingJsonFile,
                            new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

                        HashSet<string> supportedTypes = new HashSet<string>(typeMap.SelectMany(m => m.AqdvTypes));
                        Dictionary<string, (string Type, bool IsSelectable)> mappingByType = new Dictionary<string, (string Type, bool IsSelectable)>();
                        // Flattens every mapping into (mapping, entity class name) pairs and
                        // groups them by class name. For example, mappings A with [Pump] and B
                        // with [Pump, Gate] give a Pump group holding A then B, plus a Gate group
                        // holding only B.
                        foreach (var mappingByAqdvType in typeMap.SelectMany(map => map.AqdvTypes.Select(type => (Map: map, Type: type)))
                                                            .GroupBy(m => m.Type, m => (m.Map.Type, m.Map.IsSelectable)))
                        {
                            // A class name listed under several asset type mappings is warned
                            // about. GroupBy keeps source order, so First picks the mapping that
                            // appears earliest in the file (A in the example).
                            if (mappingByAqdvType.Count() > 1)
                            {
                                // m.Type here is the asset type code of each competing mapping,
                                // giving for example "A,B".
                                string typeString = string.Join(",", mappingByAqdvType.Select(m => m.Type));

                                this.logger.LogWarning(
                                    "In the file {EquipmentConstraintMappingFilePath}, type name {TypeName} is present in more than one asset type mapping : {AssetTypeNames}",
                                    this.mappingOptions.Value.EquipmentConstraintMappingFilePath,
                                    mappingByAqdvType.Key,
                                    typeString);
                                this.logger.LogWarning("First one will be used : {Type}", mappingByAqdvType.Key);
                            }

                            mappingByType[mappingByAqdvType.Key] = mappingByAqdvType.First();
                        }

                        // Every entity in the store is translated, and entities whose class name
                        // has no mapping come back null and are dropped.
                        AssetModel[] assets = this.serviceProvider.GetRequiredService<IExecutionEntityStore>()
                                                  .Entities.Select(e => TranslatePatrimony(e, supportedTypes, mappingByType))
                                                  .Where(e => e != null)
                                                  .ToArray();

                        this.logger.LogInformation(
                            "Injecting {Length} entities into worksite patrimony",
                            assets.Length);
                        // The scope is opened only after the asset list is built, so mapping
                        // errors never reach the worksite manager.
                        await using WorksiteManagerScope scope = new WorksiteManagerScope(this.serviceProvider);
                        await scope.WorksiteManager.InjectPatrimony(assets);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex, "Error occured when injecting patrimony in worksite : {Message}", ex.Message);
                    }
                });
        }

        /// <summary>
        /// Hands the configuration unchanged to the worksite manager; failures are logged, not
        /// thrown.
        /// </summary>
        public void InjectConfiguration(WorksiteConfiguration moduleConfiguration)
        {
            AsyncHelper.RunSynchronously(async () =>
                {
                    try
                    {
                        await using WorksiteManagerScope scope = new WorksiteManagerScope(this.serviceProvider);
                        await scope.WorksiteManager.InjectConfiguration(moduleConfiguration);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex, "Error occured when injecting configuration in worksite : {Message}", ex.Message);
                    }
                });
        }

        /// <summary>
        /// Matches on the runtime class name without namespace, so subclasses need their own entry
        /// in the mapping file. Returns null for unmapped entities. ParentId stays null for
        /// entities without a parent.
        /// </summary>
        private static AssetModel? TranslatePatrimony(EntityBase entity, HashSet<string> supportedTypes, Dictionary<string, (string Type, bool IsSelectable)> mappingByType)
        {
            string entityType = entity.GetType().Name;

            if (!supportedTypes.Contains(entityType) || !mappingByType.TryGetValue(entityType, out var mapping))
            {
                return default(AssetModel);
            }

            return new AssetModel
                       {
                           Id = entity.Id,
                           AssetTypeCode = mapping.Type,
                           IsSelectable = mapping.IsSelectable,
                           Name = entity.Name,
                           ParentId = entity.Parent?.Id,
                       };
        }

        /// <summary>
        /// Blocks on the async query and returns the worksites once the scope has been disposed.
        /// </summary>
        private IReadOnlyCollection<WorksiteDetails> GetWorksites(WorksiteQueryCriteria request)
        {
            return AsyncHelper.RunSynchronously(async () =>
                {
                    await using WorksiteManagerScope scope = new WorksiteManagerScope(this.serviceProvider);
                    return await scope.WorksiteManager.GetWorksitesAsync(request);
                });
        }

        /// <summary>
        /// Walks up the Parent chain and returns the first non-null Location found on an
        /// ILocalizableEntity. For example, a gate without a location under a station with one gets
        /// the station's location. Returns null once the chain ends without a match.
        /// </summary>
        private Location? GetLocationOrParentLocation(EntityBase entity)
        {
            EntityBase? currentSearchEntity = entity;

            while (currentSearchEntity != null)
            {
                if (currentSearchEntity is ILocalizableEntity { Location: not null } localizableEntity)
                {
                    return localizableEntity.Location;
                }

                currentSearchEntity = currentSearchEntity.Parent;
            }

            return default(Location);
        }

        /// <summary>
        /// Shape of one entry in the mapping JSON file. Type becomes the asset type code,
        /// IsSelectable is copied to the asset, and AqdvTypes lists the entity class names matched
        /// against GetType().Name.
        /// </summary>
        private class TypeMapping
        {
            public string Type { get; init; }
            public bool IsSelectable { get; init; }
            public string[] AqdvTypes { get; init; }
        }
    }
}
