using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FendaVia.Influx.EquipmentConstraint.Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.EquipmentConstraint.Tests;

/// <summary>The example host, started on a free loopback port, with its log kept.</summary>
public class TestHost : IDisposable
{
    public static readonly DateTime Now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    static TestHost()
    {
        // As the example program does: relative settings paths are read beside the program.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
    }

    public TestHost(params string[] args)
        : this(_ => { }, args)
    {
    }

    /// <summary>The host with <paramref name="configure"/> run on its builder, as the real host adds its own services.</summary>
    public TestHost(Action<WebApplicationBuilder> configure, params string[] args)
    {
        this.App = ExampleHost.Build(args.Append("--urls=http://127.0.0.1:0").ToArray(),
                                     builder =>
                                         {
                                             builder.Logging.AddProvider(new LogCapture(this.Logs));
                                             configure(builder);
                                         });
        this.App.Start();
        this.Client = new HttpClient { BaseAddress = new Uri(this.App.Urls.First()) };
    }

    public WebApplication App { get; }

    public HttpClient Client { get; }

    public ConcurrentQueue<string> Logs { get; } = new ConcurrentQueue<string>();

    /// <summary>Writes a data file of the user's and gives its path.</summary>
    public static string WriteFile(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), $"equipment-constraint-{Guid.NewGuid()}.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>The shipped network data file, changed by <paramref name="edit"/>, as a new file.</summary>
    public static string WriteNetwork(Action<JObject> edit)
    {
        JObject network = JObject.Parse(File.ReadAllText("data/network.json"));
        edit(network);
        return WriteFile(network.ToString());
    }

    public T Get<T>()
        where T : notnull
    {
        return this.App.Services.GetRequiredService<T>();
    }

    public async Task<HttpResponseMessage> PostAsync(string path, object body, string? simulationId = null)
    {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
        if (simulationId != null)
        {
            request.Headers.Add("simulationId", simulationId);
        }

        return await this.Client.SendAsync(request);
    }

    public async Task<JToken> GetJsonAsync(string path)
    {
        return JToken.Parse(await this.Client.GetStringAsync(path));
    }

    public void Dispose()
    {
        this.Client.Dispose();
        this.App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)this.App).Dispose();
    }

    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<string> logs;

        public LogCapture(ConcurrentQueue<string> logs)
        {
            this.logs = logs;
        }

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            this.logs.Enqueue($"{logLevel}: {formatter(state, exception)}");
        }

        public void Dispose()
        {
        }
    }
}

/// <summary>The host on the shipped data, shared by the tests of a class that only read it.</summary>
public sealed class ShippedDataHost : TestHost
{
}
