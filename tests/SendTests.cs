/*
 * Tests sending end to end against the EZD RP stub. Uploads through /app/upload, and job folders
 * already on disk, must end as files under the stub's documents/<barcode> folder, named barcode
 * plus extension, with the job folders emptied. Other cases check that a cancelled job keeps its
 * files and that refused calls raise EzdrpException or are logged as failed.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Service.Ezdrp;
using Service.Services;

namespace Service.Tests;

/// <summary>
/// Runs against the EZD RP stand-in that run.sh starts; EZDRP_STUB_STORAGE is its storage folder.
/// </summary>
public class SendTests {
  /// <summary>
  /// Read once when the type initialises. Without the variable, the exception surfaces as a
  /// TypeInitializationException in each test of this class.
  /// </summary>
  private static readonly string Storage = Environment.GetEnvironmentVariable("EZDRP_STUB_STORAGE")
                                           ?? throw new InvalidOperationException("Run the tests by run.sh");

  /// <summary>
  /// A T followed by 12 hex digits of a new GUID, so each test writes to its own document folders
  /// in the shared stub storage.
  /// </summary>
  private static string NewBarcode() => "T" + Guid.NewGuid().ToString("N")[..12];

  private static string Attached(string barcode, string name) => Path.Combine(Storage, "documents", barcode, name);

  [Fact]
  public async Task UploadedFilesAreAttachedToTheirBarcodes() {
    using var factory = new ServiceFactory();
    string a = NewBarcode(), b = NewBarcode();
    var form = new MultipartFormDataContent {
        { new ByteArrayContent([1, 2, 3]), $"files[{a}]", "scan.pdf" },
        { new ByteArrayContent([4, 5]), $"files[{b}]", "scan.docx" },
    };

    var response = await factory.CreateClient("pc1", "jan").PostAsync("/app/upload", form);

    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    var userDir = Path.Combine(factory.UploadPath, "pc1", "jan");
    // The sender empties the user folder once its jobs are sent, so an empty folder means both
    // files went through.
    await ServiceFactory.WaitFor(() => !Directory.EnumerateFileSystemEntries(userDir).Any());
    Assert.Equal([1, 2, 3], File.ReadAllBytes(Attached(a, a + ".pdf")));
    Assert.Equal([4, 5], File.ReadAllBytes(Attached(b, b + ".docx")));
  }

  [Fact]
  public async Task JobsLeftInUploadFolderAreSentAtStart() {
    var uploadPath = Directory.CreateTempSubdirectory("upload").FullName;
    var userDir = Path.Combine(uploadPath, "pc2", "anna");
    // One job more than the queue holds.
    var barcodes = Enumerable.Range(0, 21).Select(_ => NewBarcode()).ToList();
    // The folder names follow the job-folder time pattern and differ only in the seconds, so each
    // one is a separate job.
    for (var i = 0; i < barcodes.Count; i++) {
      var jobDir = Directory.CreateDirectory(Path.Combine(userDir, $"2026_01_02_03_04_{i:00}")).FullName;
      File.WriteAllBytes(Path.Combine(jobDir, barcodes[i] + ".pdf"), [7, 8]);
    }
    using var factory = new ServiceFactory(uploadPath);

    // Touching Services builds and starts the host, which begins the start-up scan without any
    // request being made.
    _ = factory.Services;

    // All 21 files arriving requires the start-up scan to wait for room in the queue rather than
    // drop the extra job.
    await ServiceFactory.WaitFor(() => !Directory.EnumerateDirectories(userDir).Any());
    Assert.All(barcodes, x => Assert.Equal([7, 8], File.ReadAllBytes(Attached(x, x + ".pdf"))));
  }

  [Fact]
  public async Task JobStoppedWithTheServiceLeavesItsFilesForTheNextStart() {
    using var factory = new ServiceFactory { Without = [typeof(LicenseService), typeof(SendService)] };
    var form = new MultipartFormDataContent { { new ByteArrayContent([1]), $"files[{NewBarcode()}]", "scan.pdf" } };
    await factory.CreateClient("pc1", "jan").PostAsync("/app/upload", form);
    var job = await factory.Services.GetRequiredService<ISendQueue>().Get(CancellationToken.None);

    // The sender runs its job with the token that the service's stop cancels.
    await job(new CancellationToken(true));

    var jobDir = Directory.GetDirectories(Path.Combine(factory.UploadPath, "pc1", "jan")).Single();
    // The cancelled job left its folder and its one file in place.
    Assert.Single(Directory.GetFiles(jobDir));
  }

  [Fact]
  public async Task RefusalsEndInExceptionsAndFailedFiles() {
    using var factory = new ServiceFactory();
    var options = factory.Services.GetRequiredService<IOptions<ServiceOptions>>().Value;
    var files = Enumerable.Range(0, 2).Select(_ => Path.GetTempFileName()).ToList();
    files.ForEach(x => File.WriteAllBytes(x, [1]));

    // A sign-in lacking a field is answered with an error object.
    var unsigned = new EzdrpClient(NullLogger<EzdrpClient>.Instance,
                                   Options.Create(new ServiceOptions { ApiUrl = options.ApiUrl }));
    // Only ApiUrl is copied, so this client reaches the same stub without the other configured
    // settings.
    await Assert.ThrowsAsync<EzdrpException>(async () => await unsigned.GetAccessToken());

    // An upload token is spent by its first upload.
    var client = factory.Services.GetRequiredService<EzdrpClient>();
    var uploadToken = await client.UploadTokenPobierz();
    var upload = await client.UploadFile(uploadToken, files[0]);
    // Size comes from the stub's answer and matches the single byte written.
    Assert.Equal(1, upload.Size);
    await Assert.ThrowsAsync<EzdrpException>(async () => await client.UploadFile(uploadToken, files[1]));

    // A file the integrator does not link to a document is logged as failed, not completed.
    var form = new MultipartFormDataContent { { new ByteArrayContent([1]), "files[]", "scan.pdf" } };
    // The field files[] gives an empty barcode, which the stub refuses as a document name. The job
    // still completes and logs that file as failed.
    await factory.CreateClient("pc1", "jan").PostAsync("/app/upload", form);
    await ServiceFactory.WaitFor(() => factory.Logs.Any(x => x.Contains("Job has been completed")));
    Assert.Contains(factory.Logs, x => x.Contains("Uploading \"\" to EZD-RP failed"));
  }
}
