/*
 * Loads the license when the host starts and logs its expiration text. It then re-validates the
 * license each time its check interval elapses, so the first check runs only after one full
 * interval.
 */
using Service.License;

namespace Service.Services;

public class LicenseService : BackgroundService {
  private readonly ILogger<LicenseService> _logger;
  private readonly IHostApplicationLifetime _lifetime;
  private LicenseManager? _license;

  public LicenseService(ILogger<LicenseService> logger, IHostApplicationLifetime lifetime) {
    _logger = logger;
    _lifetime = lifetime;
  }

  protected override async Task ExecuteAsync(CancellationToken token) {
    if (!token.IsCancellationRequested) {
      try {
        _logger.LogInformation("LicenseService is running.");
        _license = LicenseManager.GetInstance();
        _logger.LogInformation("{expiration}", _license.GetExpirationText());
        using var timer = new PeriodicTimer(_license.CheckInterval);
        while (await timer.WaitForNextTickAsync(token)) {
          _license.Validate();
        }
      } catch (OperationCanceledException exception) {
        _lifetime.StopApplication();
      } catch (Exception exception) {
        _logger.LogError(exception, "LicenseService exception");
        _lifetime.StopApplication();
      }
    }
  }

  public override async Task StopAsync(CancellationToken token) {
    _logger.LogInformation("LicenseService is stopping.");
    await base.StopAsync(token);
  }
}
