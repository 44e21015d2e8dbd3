/*
 * Hosts the service in memory for the tests, using a fresh temp upload folder unless one is given.
 * The in-memory Settings are layered onto configuration, and every Serilog event is rendered into
 * Logs. CreateClient signs each request with the Ezd-* headers that the service checks, and
 * WaitFor polls a condition for tests that wait on background jobs.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Service.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Service.Tests;

/// <summary>
/// Hosts the real Program. The hosted services named in Without are left out; by default that is
/// LicenseService, so the tests of the jobs behind the licence check begin behind it.
/// </summary>
public class ServiceFactory : WebApplicationFactory<Program>, ILogEventSink {
  public readonly ConcurrentQueue<string> Logs = new();
  public readonly Dictionary<string, string?> Settings = new();
  /// <summary>
  /// Matched against each service descriptor's ImplementationType, so only services registered by
  /// type can be left out.
  /// </summary>
  public Type[] Without = [typeof(LicenseService)];

  public ServiceFactory(string? uploadPath = null) {
    Settings["Config:UploadPath"] = uploadPath ?? Directory.CreateTempSubdirectory("upload").FullName;
  }

  public string UploadPath => Settings["Config:UploadPath"]!;

  public void Emit(LogEvent logEvent) {
    // The exception's message is appended so tests can search for failure text. With no exception,
    // a trailing space remains.
    Logs.Enqueue(logEvent.RenderMessage() + " " + logEvent.Exception?.Message);
  }

  protected override void ConfigureWebHost(IWebHostBuilder builder) {
    builder.UseContentRoot(AppContext.BaseDirectory);
    // Read when the host is built, so Settings changed after the first Services or client call
    // have no effect.
    builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(Settings));
    builder.ConfigureTestServices(services => {
      services.AddSerilog(new LoggerConfiguration().WriteTo.Sink(this).CreateLogger());
      foreach (var hosted in services.Where(x => Without.Contains(x.ImplementationType)).ToList())
        services.Remove(hosted);
    });
  }

  public HttpClient CreateClient(string computer, string login) {
    var client = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
    var date = DateTime.Now.ToString("O");
    client.DefaultRequestHeaders.Add("Ezd-Computer", computer);
    client.DefaultRequestHeaders.Add("Ezd-Login", login);
    client.DefaultRequestHeaders.Add("Ezd-Date", date);
    // The hash covers the same date string sent in Ezd-Date plus the lowercased computer and
    // login, so PC1/Jan and pc1/jan sign alike.
    client.DefaultRequestHeaders.Add("Ezd-Hash", Util.Cryptography.Hash("auth" + computer.ToLower() + login.ToLower() + date));
    return client;
  }

  public static async Task WaitFor(Func<bool> condition) {
    // Polls up to 150 times, every 100 ms, for about 15 seconds in all. It then asserts once more,
    // so a condition that never holds fails the test.
    for (var i = 0; i < 150 && !condition(); i++)
      await Task.Delay(100);
    Assert.True(condition());
  }
}
