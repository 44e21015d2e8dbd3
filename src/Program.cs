/*
 * Starts the service. With the single argument gencid it only writes the computer identifier to
 * cid.txt and exits. Otherwise it sets up Serilog, loads and validates service.json, and serves
 * HTTPS on the configured port. It registers the license check, the shared upload queue and its
 * background sender, then runs the web host with request logging and header authorization in front
 * of the controllers.
 */
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using Serilog.Filters;
using Service.Ezdrp;
using Service.License;
using Service.Services;
using Service.Util;

namespace Service;

public class Program {
  public static void Main(string[] args) {
    // Relative paths used below (cid.txt, logs/, openssl/certs, service.json) resolve against the
    // executable's folder, not the directory the process was started from.
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
    // Any other argument count or value falls through to normal startup; errors while writing the
    // identifier are ignored and the process exits either way.
    if (args.Length == 1 && args[0].Equals("gencid")) {
      try {
        var filePath = Path.Combine(Directory.GetCurrentDirectory(), "cid.txt");
        var cid = ComputerId.GetComputerID();
        File.WriteAllText(filePath, cid);
      } catch (Exception exception) { }
      return;
    }

    // There are three sinks. The console gets everything. logs/app.log gets all events except the
    // per-request summaries, rolling at 20 MiB (20971520 bytes) and keeping 10 files.
    // logs/access.log gets only those summaries, rolling at 1 GiB and keeping 2 files.
    Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Override("Microsoft.AspNetCore.Hosting", LogEventLevel.Warning)
        .MinimumLevel.Override("Microsoft.AspNetCore.Mvc", LogEventLevel.Warning)
        .MinimumLevel.Override("Microsoft.AspNetCore.Routing", LogEventLevel.Warning)
        .WriteTo.Console(
            LogEventLevel.Verbose,
            "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}")
        .WriteTo.Logger(lc => lc
                             .Filter
                             .ByExcluding(Matching.FromSource(
                                              "Serilog.AspNetCore.RequestLoggingMiddleware"))
                             .WriteTo.File(
                                  "logs/app.log",
                                  LogEventLevel.Verbose,
                                  "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}",
                                  fileSizeLimitBytes: 20971520,
                                  shared: true,
                                  rollOnFileSizeLimit: true,
                                  retainedFileCountLimit: 10))
        .WriteTo.Logger(lc => lc
                             .Filter
                             .ByIncludingOnly(Matching.FromSource(
                                                  "Serilog.AspNetCore.RequestLoggingMiddleware"))
                             .WriteTo.File(
                                  "logs/access.log",
                                  LogEventLevel.Verbose,
                                  "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                  fileSizeLimitBytes: 1073741824,
                                  shared: true,
                                  rollOnFileSizeLimit: true,
                                  retainedFileCountLimit: 2))
        .CreateLogger();

    try {
      var builder = WebApplication.CreateBuilder(args);

      builder.WebHost.UseContentRoot(AppContext.BaseDirectory);

      builder.Services.AddWindowsService();

      builder.Services.AddControllers();
      builder.Services.AddSerilog();

      // service.json is required and is reloaded when it changes. Options are checked against
      // their data annotations when the host starts, so an invalid file surfaces as
      // OptionsValidationException and is reported by the first catch below.
      builder.Configuration.AddJsonFile("service.json", false, true);
      builder.Services
             .AddOptions<ServiceOptions>()
             .Bind(builder.Configuration.GetSection(ServiceOptions.Section))
             .ValidateDataAnnotations()
             .ValidateOnStart();
      builder.WebHost.UseKestrel(serverOptions => {
        // The port comes from the Port key of the same section, and the certificate path depends
        // on the working directory set at the start of Main.
        var port = builder.Configuration.GetSection(ServiceOptions.Section).GetValue<int>("Port");
        serverOptions.ListenAnyIP(
            port,
            listenOptions => {
              var certPath = Path.Combine(Directory.GetCurrentDirectory(), "openssl", "certs",
                                          "server.pfx");
              listenOptions.UseHttps(certPath);
            });
      });

      builder.Services.AddHostedService<LicenseService>();

      // These are singletons, so everything that receives ISendQueue adds to the same channel
      // SendService drains, and all share one EzdrpClient.
      builder.Services.AddSingleton<EzdrpClient>();
      builder.Services.AddSingleton<ISendQueue, SendQueue>();
      builder.Services.AddHostedService<SendService>();

      var app = builder.Build();

      // Registered before header authorization, so requests rejected there with 400 still reach
      // the access log.
      app.UseSerilogRequestLogging(opts => {
        opts.MessageTemplate = "[{ClientIp}][{ClientData}] HTTP {RequestMethod} {RequestPath} {StatusCode}";
        opts.EnrichDiagnosticContext = (diagnosticContext, httpContext) => {
          var computer = httpContext.Request.Headers[HeaderAuthorizationMiddleware.ComputerHeader].ToString().ToLower();
          var login = httpContext.Request.Headers[HeaderAuthorizationMiddleware.LoginHeader].ToString().ToLower();

          // ClientData is "-" only when both headers are absent; with only one, e.g. computer PC1
          // and no login, it becomes "pc1:".
          if (string.IsNullOrEmpty(computer) && string.IsNullOrEmpty(login))
            diagnosticContext.Set("ClientData", "-");
          else
            diagnosticContext.Set("ClientData", computer + ":" + login);

          diagnosticContext.Set("ClientIp", httpContext.Connection.RemoteIpAddress);
        };
      });
      app.UseHttpsRedirection();
      app.UseHeaderAuthorization();
      app.MapControllers();
      app.Run();
    } catch (OptionsValidationException exception) {
      Log.Fatal(exception, "Configuration file service.json is invalid");
    } catch (Exception exception) {
      Log.Fatal(exception, "Service cannot start");
    } finally {
      Log.CloseAndFlush();
    }
  }
}
