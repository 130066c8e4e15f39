/*
 * Turns worksite reroutings into validated Rerouting records for callers of IReroutingManager. Get
 * builds a query from a start time, and GetWorksites fetches the matching worksites through a
 * short-lived service scope. Each rerouting of each worksite is then copied field by field,
 * validated and yielded. Because Get is an iterator, no worksites are fetched until the caller
 * starts enumerating.
 */
using FendaVia.Em2s;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Aquadvanced.Worksites.Application.Ports;
using System;
using System.Collections.Generic;

namespace FendaVia.Influx.EquipmentConstraint
{
    /// <summary>
    /// Manager for Worksites <see cref="Rerouting"/>.
    /// </summary>
    internal class ReroutingManager : IReroutingManager
    {
        private readonly IServiceProvider serviceProvider;
        public ReroutingManager(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <inheritdoc />
        public IEnumerable<Rerouting> Get(DateTime startTime)
        {
            var request = new WorksiteQueryCriteria()
            {
                StartDate = startTime,
            };
            IEnumerable<Lordetro.Aquadvanced.Worksites.Application.Management.WorksiteDetails> worksites = GetWorksites(request);
            foreach (var worksite in worksites)
            {
                foreach (var rerouting in worksite.Reroutings)
                {
                    var toReturn = new Rerouting()
                    {
                        StartDate = rerouting.StartDate,
                        EndDate = rerouting.EndDate,
                        ReroutedSubModel = rerouting.ReroutedSubModel,
                        ReroutedNode = rerouting.ReroutedNode,
                        DestinationSubModel = rerouting.DestinationSubModel,
                        DestinationNode = rerouting.DestinationNode,
                        Mode = rerouting.Mode,
                        Value = rerouting.Value
                    };
                    // The copy is checked before it is handed out: it must be non-null, both dates
                    // must be UTC, the end must not precede the start, the rerouted sub-model and
                    // node must not be blank, and the mode must be a defined ReroutingModes value.
                    ReroutingValidator.Validate(toReturn);
                    yield return toReturn;
                }
            }
        }

        private IReadOnlyCollection<Lordetro.Aquadvanced.Worksites.Application.Management.WorksiteDetails> GetWorksites(WorksiteQueryCriteria request)
        {
            // AsyncHelper.RunSynchronously wraps the asynchronous fetch so that Get can stay a
            // plain synchronous iterator. The await using disposes the scope once the worksites
            // are returned.
            return AsyncHelper.RunSynchronously(async () =>
                                                {
                                                    await using var scope = new WorksiteManagerScope(serviceProvider);
                                                    return await scope.WorksiteManager.GetWorksitesAsync(request);
                                                });
        }
    }
}
