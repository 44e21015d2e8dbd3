/*
 * Groups one user's scanned files from a single upload directory under a fresh identifier, and
 * removes that directory once no files remain in it.
 */
using Service.Ezdrp;

namespace Service.Models;

public class UploadJob {
  public Guid Id { get; } = Guid.NewGuid();
  public EzdrpUser User { get; init; }
  public string UploadDir { get; init; }
  public readonly List<UploadItem> Items = new();

  public UploadJob(EzdrpUser user, string uploadDir) {
    User = user;
    UploadDir = uploadDir;
  }

  public void CleanUploadDirectory() {
    try {
      var files = Directory.GetFiles(UploadDir);
      if (files.Length == 0)
        Directory.Delete(UploadDir, true);
    } catch (Exception) { }
  }
}
