/*
 * Resolves an IWorksiteManager from a new asynchronous DI scope, so the manager lives only as long
 * as the scope. Callers dispose it with await using to release the scoped services.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using Lordetro.Aquadvanced.Worksites.Application.Management;

#nullable enable

namespace FendaVia.Influx.EquipmentConstraint
{
    public class WorksiteManagerScope : IAsyncDisposable
    {
        private readonly IServiceScope scope;

        internal WorksiteManagerScope(IServiceProvider serviceProvider)
        {
            scope = serviceProvider.CreateAsyncScope();

            WorksiteManager = scope.ServiceProvider.GetRequiredService<IWorksiteManager>();
        }

        public IWorksiteManager WorksiteManager { get; }

        public async ValueTask DisposeAsync()
        {
            // CreateAsyncScope returns an AsyncServiceScope, which implements IAsyncDisposable, so
            // this check succeeds.
            if (scope is IAsyncDisposable asyncScopeToDispose)
                await asyncScopeToDispose.DisposeAsync();
        }
    }
}
