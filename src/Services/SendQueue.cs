/*
 * Holds pending upload jobs in a bounded channel as deferred work: each job is wrapped in a
 * closure around SendToApi that runs when a consumer takes it with Get and invokes it. Reload
 * rebuilds jobs from folders left under the upload path, one job per subdirectory per configured
 * user. Running a job uploads each file to EZD-RP, deletes the files that succeeded, then removes
 * the folder if it is empty, so failed files stay on disk for a later reload.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Options;
using Service.Ezdrp;
using Service.Models;

namespace Service.Services;

/// <summary>
/// Interfejs kolejki wysyłania
/// </summary>
public interface ISendQueue {
  /// <summary>
  /// Dodawanie zadania do kolejki
  /// </summary>
  /// <param name="workItem">Zadanie roboczne</param>
  public ValueTask Add(UploadJob workItem);

  /// <summary>
  /// Pobieranie zadania z kolejki
  /// </summary>
  public ValueTask<Func<CancellationToken, ValueTask>> Get(CancellationToken cancellationToken);

  /// <summary>
  /// Przeładuj kolejkę z folderu upload
  /// </summary>
  public Task Reload(CancellationToken cancellationToken);
}

/// <summary>
/// Kolejka wysyłania zdań
/// </summary>
public class SendQueue : ISendQueue {
  private readonly Channel<Func<CancellationToken, ValueTask>> _queue;
  private readonly ILogger<SendQueue> _logger;
  private readonly ServiceOptions _options;
  private readonly EzdrpClient _client;

  public SendQueue(ILogger<SendQueue> logger, IOptions<ServiceOptions> options, EzdrpClient client) {
    _logger = logger;
    _options = options.Value;
    _client = client;
    // Capacity is 20 in Wait mode, so a 21st Add waits until a consumer takes a job; producers,
    // Reload included, are throttled rather than jobs dropped.
    _queue = Channel.CreateBounded<Func<CancellationToken, ValueTask>>(
        new BoundedChannelOptions(20) { FullMode = BoundedChannelFullMode.Wait });
  }

  private async ValueTask Add(Func<CancellationToken, ValueTask> workItem) {
    ArgumentNullException.ThrowIfNull(workItem);
    await _queue.Writer.WriteAsync(workItem);
  }

  /// <summary>
  /// Dodaj zadanie wysyłania do kolejki
  /// </summary>
  /// <param name="job">Zadanie robocze</param>
  public async ValueTask Add(UploadJob job) {
    // A job with no files is never queued; its directory is removed right away if it is empty.
    if (job.Items.Count > 0) {

      await Add(ct => SendToApi(job, ct));
      _logger.LogInformation("[{guid}] Job sent by {user} containing {count} files has been added to queue",
                             job.Id, job.User, job.Items.Count);
    } else {
      job.CleanUploadDirectory();
    }
  }

  /// <summary>
  /// Pobierz zadanie z kolejki
  /// </summary>
  public async ValueTask<Func<CancellationToken, ValueTask>> Get(CancellationToken cancellationToken) {
    return await _queue.Reader.ReadAsync(cancellationToken);
  }

  /// <summary>
  /// Przeskanuj zawartość podkatalogów z folderu upload i załaduj je do kolejki
  /// </summary>
  public async Task Reload(CancellationToken cancellationToken) {
    _logger.LogInformation("Trying to reload queue from upload directory...");
    foreach (var user in _options.GetUsers()) {
      try {
        var path = Path.Combine(_options.UploadPath, user.Computer, user.Login);
        if (!Directory.Exists(path))
          continue;
        var dirs = Directory.GetDirectories(path);
        foreach (var job in dirs.Select(dir => new UploadJob(user, dir))) {
          var files = Directory.GetFiles(job.UploadDir);
          foreach (var file in files) {
            // Only files whose extension, without the dot, appears in Extensions are taken; e.g.
            // ABC123.pdf gives extension pdf and barcode ABC123.
            var extension = Path.GetExtension(file).Replace(".", "");
            if (_options.Extensions.Contains(extension)) {
              var item = new UploadItem(
                  Path.GetFileNameWithoutExtension(file), file);
              job.Items.Add(item);
            }
          }

          await Add(job);
        }
      } catch (Exception exception) {
        _logger.LogError(exception, "Cannot reload jobs for {user}", user);
      }
    }
    _logger.LogInformation("Queue was reloaded!");
  }

  private async ValueTask SendToApi(UploadJob job, CancellationToken ct) {
    _logger.LogInformation("[{guid}] Job has been started", job.Id);
    try {
      // One access token is fetched per job before the items upload in parallel; if that call
      // fails, nothing is uploaded and the outer catch logs the job as failed.
      await _client.GetAccessToken();
      await Parallel.ForEachAsync(job.Items, ct, async (item, _) => {
        try {
          var upload = await _client.UploadTokenPobierz();
          var result = await _client.UploadFile(upload, item.FilePath);
          await _client.DokumentSkanAktualizuj(item.Barcode, result);
          // The file is deleted only after the scan update succeeds; a failed item keeps its file,
          // so the directory survives cleanup and a later Reload picks it up again.
          File.Delete(item.FilePath);
          _logger.LogInformation("[{guid}] Uploading {barcode} to EZD-RP completed", job.Id, item.Barcode);
        } catch (Exception exception) {
          _logger.LogError(exception, "[{guid}] Uploading {barcode} to EZD-RP failed", job.Id, item.Barcode);
        }
      });
      _logger.LogInformation("[{guid}] Job has been completed", job.Id);
    } catch (Exception exception) {
      _logger.LogError(exception, "[{guid}] Job cannot be completed", job.Id);
    } finally {
      job.CleanUploadDirectory();
    }
  }
}
