// Stand-in for the host platform (FendaVia.Em2s): plain helpers, entities, settings contracts and
// time series, with only the members that the equipment constraint module calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s
{
    /// <summary>Argument checks; each throws an <see cref="ArgumentException"/> (or a subclass) when it fails.</summary>
    public static class ValidationHelper
    {
        public static void IsNotNull(object? value, string? name = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(name ?? "value");
            }
        }

        public static void IsNotNullOrWhiteSpace(string? value, string? name = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        public static void IsUtcDateTime(this DateTime value, string? name = null)
        {
            if (value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException($"{value:o} is not a UTC date.", name);
            }
        }

        public static void IsGreaterOrEqualThan<T>(this T value, T other, string? name = null)
            where T : IComparable<T>
        {
            if (value.CompareTo(other) < 0)
            {
                throw new ArgumentOutOfRangeException(name, value, $"The value must be greater than or equal to {other}.");
            }
        }

        public static void IsLessOrEqualThan<T>(this T value, T other, string? name = null)
            where T : IComparable<T>
        {
            if (value.CompareTo(other) > 0)
            {
                throw new ArgumentOutOfRangeException(name, value, $"The value must be less than or equal to {other}.");
            }
        }

        public static void IsDefined<T>(T value, string? name = null)
            where T : struct, Enum
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(name, value, $"The value is not a defined {typeof(T).Name}.");
            }
        }
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<TResult> SelectNonNull<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult?> selector)
            where TResult : class
        {
            return source.Select(selector).Where(result => result != null)!;
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }

    public static class ServiceProviderExtensions
    {
        public static T? TryGetScopedService<T>(this IServiceProvider serviceProvider)
            where T : class
        {
            return serviceProvider.GetService<T>();
        }
    }

    public static class AsyncHelper
    {
        public static void RunSynchronously(Func<Task> action)
        {
            Task.Run(action).GetAwaiter().GetResult();
        }

        public static T RunSynchronously<T>(Func<Task<T>> action)
        {
            return Task.Run(action).GetAwaiter().GetResult();
        }
    }

    public static class StringHelper
    {
        public static string FormatCurrentCulture(string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }

    public static class TraceSourceExtensions
    {
        public static TraceSource Create(string? name)
        {
            return new TraceSource(name ?? nameof(TraceSource));
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class LocalizableDisplayNameAttribute : Attribute
    {
        public LocalizableDisplayNameAttribute(Type resourceType, string resourceName)
        {
        }
    }

    /// <summary>A text read from a resource each time it is shown.</summary>
    public sealed class LocalizableString
    {
        private readonly Func<string> resource;

        private LocalizableString(Func<string> resource)
        {
            this.resource = resource;
        }

        public static LocalizableString FromResource(Func<string> resource)
        {
            return new LocalizableString(resource);
        }

        public override string ToString()
        {
            return this.resource();
        }
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public interface ILocalizableEntity
    {
        Location? Location { get; }
    }

    public class IntervalTime
    {
        public DateTime? Start { get; set; }

        public DateTime? End { get; set; }
    }

    public class Quantity
    {
        public string Unit { get; set; } = string.Empty;
    }

    public abstract class EntityBase
    {
        private readonly Dictionary<Type, object> attachedProperties = new Dictionary<Type, object>();

        public Guid Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public EntityBase? Parent { get; set; }

        internal IEnumerable<object> AttachedProperties => this.attachedProperties.Values;

        /// <summary>The entity's path from the top of its hierarchy, names joined by '/'.</summary>
        public string GetRoot()
        {
            return this.Parent == null ? this.Name : $"{this.Parent.GetRoot()}/{this.Name}";
        }

        public T? GetAttachedProperty<T>()
            where T : class
        {
            return this.attachedProperties.TryGetValue(typeof(T), out object? property) ? (T)property : null;
        }

        internal void Attach(object property)
        {
            this.attachedProperties[property.GetType()] = property;
        }
    }

    /// <summary>Settings attached to one entity of type <typeparamref name="TEntity"/>.</summary>
    public abstract class AttachedProperty<TEntity>
        where TEntity : EntityBase
    {
    }
}

namespace FendaVia.Em2s.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConfigurationPersistableAttribute : Attribute
    {
    }

    public interface IConfigurationVersionObjectValidationContext
    {
        void AddWarning(string message);
    }

    public interface IConfigurationVersionValidatableObject
    {
        void Validate(IConfigurationVersionObjectValidationContext context);
    }

    public interface IAutoConfigurationVersionContext
    {
        IEnumerable<object> Entities { get; }

        void AddEntity(object entity);
    }

    public interface IConfigurationVersionAutoConfigurator
    {
        void Configure(IAutoConfigurationVersionContext context);
    }
}

namespace FendaVia.Em2s.Execution
{
    public class ExecutionApplicationModuleSetup
    {
    }

    public interface IExecutionApplicationModuleStartingContext
    {
        T GetService<T>()
            where T : notnull;
    }

    /// <summary>The starting context that the host hands to each module: services of the built application.</summary>
    public class ExecutionApplicationModuleStartingContext : IExecutionApplicationModuleStartingContext
    {
        private readonly IServiceProvider services;

        public ExecutionApplicationModuleStartingContext(IServiceProvider services)
        {
            this.services = services;
        }

        public T GetService<T>()
            where T : notnull
        {
            return this.services.GetRequiredService<T>();
        }
    }
}

namespace FendaVia.Em2s.Runtime
{
    using Lordetro.Em2s.Application.Configurator;
    using Lordetro.Em2s.Application.Shell;
    using Microsoft.Extensions.Configuration;

    public class RuntimeInitializationContext
    {
        public RuntimeInitializationContext(IServiceCollection services, IConfiguration configuration)
        {
            this.Services = services;
            this.Configuration = configuration;
        }

        public IServiceCollection Services { get; }

        public IConfiguration Configuration { get; }

        public RuntimeFeatures Features { get; } = new RuntimeFeatures();
    }

    /// <summary>Keeps the options that modules fill in during initialization.</summary>
    public class RuntimeFeatures
    {
        public ConfiguratorOptions ConfiguratorOptions { get; } = new ConfiguratorOptions();

        public ShellOptions ShellOptions { get; } = new ShellOptions();

        public void Configurator(Action<ConfiguratorOptions> configure)
        {
            configure(this.ConfiguratorOptions);
        }

        public void Shell(Action<ShellOptions> configure)
        {
            configure(this.ShellOptions);
        }
    }
}

namespace FendaVia.Em2s.TimeSeries
{
    public class DataSample<T>
    {
        public DateTime Time { get; set; }

        public T Value { get; set; } = default!;

        public bool IsMissing { get; set; }

        public bool IsValidAndNotMissing()
        {
            return !this.IsMissing;
        }
    }

    public class FormattedDataSample<T>
    {
        public DateTime Time { get; set; }

        public T? Value { get; set; }

        public string? Unit { get; set; }

        public bool IsMissing { get; set; }

        public static FormattedDataSample<T> CreateFormattedMissing(DateTime time)
        {
            return new FormattedDataSample<T> { Time = time, IsMissing = true };
        }
    }

    public class ScalarTimeSeries
    {
        public Quantity? Quantity { get; set; }

        public List<DataSample<double>> Points { get; set; } = new List<DataSample<double>>();

        /// <summary>The last point at or before <paramref name="time"/>; none before the first.</summary>
        public DataSample<double>? GetDataSample(DateTime time)
        {
            return this.Points.Where(point => point.Time <= time).MaxBy(point => point.Time);
        }
    }

    public interface IExtendedFormattedDataSampleConverter
    {
        FormattedDataSample<double> GetFormattedDataSample(ScalarTimeSeries timeSeries, DataSample<double> dataSample);
    }

    /// <summary>Carries the sample's value with the unit of its time series.</summary>
    public class FormattedDataSampleConverter : IExtendedFormattedDataSampleConverter
    {
        public FormattedDataSample<double> GetFormattedDataSample(ScalarTimeSeries timeSeries, DataSample<double> dataSample)
        {
            return new FormattedDataSample<double>
                       {
                           Time = dataSample.Time,
                           Value = dataSample.Value,
                           Unit = timeSeries.Quantity?.Unit,
                           IsMissing = dataSample.IsMissing
                       };
        }
    }
}
