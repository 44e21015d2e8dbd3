/*
 * Starts the queue reload and then runs queued jobs one at a time until shutdown, logging failures
 * of individual jobs.
 */
namespace Service.Services;

public class SendService : BackgroundService {

  private readonly ILogger<SendService> _logger;
  private readonly ISendQueue _queue;

  public SendService(ILogger<SendService> logger, ISendQueue queue) {
    _logger = logger;
    _queue = queue;
  }

  protected override async Task ExecuteAsync(CancellationToken token) {
    if (!token.IsCancellationRequested) {
      _logger.LogInformation("SendService is running.");
      // Not awaited, because Reload can block on the full channel, so this loop must already be
      // draining it.
      _ = _queue.Reload(token);
      while (!token.IsCancellationRequested) {
        var workItem = await _queue.Get(token);
        try {
          await workItem(token);
        } catch (Exception ex) {
          _logger.LogError(ex, "Error occurred executing {WorkItem}.", nameof(workItem));
        }
      }
    }
  }

  public override async Task StopAsync(CancellationToken token) {
    _logger.LogInformation("SendService is stopping.");
    await base.StopAsync(token);
  }
}
