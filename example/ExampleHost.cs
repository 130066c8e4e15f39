using System;
using System.Globalization;
using System.IO;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Em2sExtensions.DataSources;
using FendaVia.Influx.EntitiesAssignment.Presentation;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Module;
using FendaVia.Influx.SpecializedRepositories;
using Lordetro.Aquadvanced.Worksites.Module;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Converters;

namespace FendaVia.Influx.EquipmentConstraint.Example;

/// <summary>
/// The short host program: builds the configuration, creates the modules in their ModuleDependency
/// order, runs Setup, Initialize, ConfigureMvc and Starting, and serves the API on the "Urls" setting.
/// </summary>
public static class ExampleHost
{
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(
            new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // The module's own settings section ships beside it; the command line still has the last word.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "EquipmentConstraintSettings.json")).AddCommandLine(args);
        // A worksite custom field "Consigne" gives the constraint its value, a configuration's own field first.
        builder.Services.AddSingleton(new EquipmentConstraintExtender(
            "Consigne", (value, constraint) => constraint.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture)));
        configure?.Invoke(builder);

        InfluxModule[] modules = { new InfluxCoreModule(), new WorkSiteModule(), new EquipmentConstraintModule() };
        RuntimeInitializationContext initialization = new RuntimeInitializationContext(builder.Services, builder.Configuration);
        IMvcBuilder mvc = builder.Services.AddControllers()
                                 .AddNewtonsoftJson(options => options.SerializerSettings.Converters.Add(new StringEnumConverter()));
        Array.ForEach(modules, module => module.Setup(new ExecutionApplicationModuleSetup()));
        Array.ForEach(modules, module => module.Initialize(initialization));
        Array.ForEach(modules, module => module.ConfigureMvc(mvc));

        WebApplication app = builder.Build();
        // The simulationId header names the simulation that a request works in; without it, the live one.
        app.Use((context, next) =>
            {
                InfluxAsyncQueryOptions.SimulationId = int.TryParse(context.Request.Headers["simulationId"], out int id) ? id : null;
                return next(context);
            });
        app.MapControllers();

        ExecutionApplicationModuleStartingContext starting = new ExecutionApplicationModuleStartingContext(app.Services);
        Array.ForEach(modules, module => module.Starting(starting));

        IEquipmentConstraintManager manager = app.Services.GetRequiredService<IEquipmentConstraintManager>();
        foreach (IInfluxSimulation simulation in app.Services.GetRequiredService<IInfluxSimulationManager>().GetSimulations())
        {
            manager.CreateWorksiteDataContainer(simulation.Id, simulation.StartTime, simulation.EndTime);
        }

        return app;
    }
}
