/*
 * Drives the hosted service over HTTP through ServiceFactory, covering three things: the Ezd-*
 * header check on /app/validate, the merging of configured users, and /app/upload. An upload
 * writes its files into a job folder under the computer and login, then queues one send job. The
 * upload tests remove LicenseService and SendService, so the queued job stays in ISendQueue where
 * it can be counted.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Service.Ezdrp;
using Service.Services;

namespace Service.Tests;

public class AppTests {
  [Fact]
  public async Task ValidateAnswersKnownClient() {
    using var factory = new ServiceFactory();

    var response = await factory.CreateClient("PC1", "Jan").GetAsync("/app/validate");

    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
  }

  [Fact]
  public async Task HeaderCheckRefusesClients() {
    using var factory = new ServiceFactory();
    // This adds a third user entry that repeats the known pair in another case. Settings must be
    // filled before the host is first built, and that happens at the first CreateClient below.
    factory.Settings["Config:Users:2"] = "PC1:Jan";

    // Replaces one default header with a new value, expects 400, and returns the body, which is
    // the refusal code.
    async Task<string> Refusal(HttpClient client, string? header = null, string? value = null) {
      if (header != null) {
        client.DefaultRequestHeaders.Remove(header);
        client.DefaultRequestHeaders.Add(header, value);
      }
      var response = await client.GetAsync("/app/validate");
      Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
      return await response.Content.ReadAsStringAsync();
    }

    Assert.Equal("NO_AUTH", await Refusal(factory.CreateClient()));
    Assert.Equal("BAD_AUTH", await Refusal(factory.CreateClient("pc9", "jan")));
    Assert.Equal("INVALID_DATE", await Refusal(factory.CreateClient("pc1", "jan"), "Ezd-Date", "13.12.2026"));
    // The replaced Ezd-Date no longer matches the date inside Ezd-Hash. INVALID_DATE and
    // INVALID_TIME can therefore only come back if the date is checked before the hash.
    Assert.Equal("INVALID_TIME", await Refusal(factory.CreateClient("pc1", "jan"), "Ezd-Date", DateTime.Now.AddHours(-13).ToString("O")));
    Assert.Equal("INVALID_AUTH", await Refusal(factory.CreateClient("pc1", "jan"), "Ezd-Hash", "x"));
    // A user listed twice, in any case, is one user.
    var users = factory.Services.GetRequiredService<IOptions<ServiceOptions>>().Value.GetUsers();
    Assert.Single(users, x => x.Computer == "pc1" && x.Login == "jan");
  }

  /// <summary>
  /// Each tuple becomes one multipart part with its own form field and file name. The field carries
  /// the barcode inside files[...].
  /// </summary>
  private static MultipartFormDataContent Form(params (string Field, string FileName, byte[] Content)[] files) {
    var form = new MultipartFormDataContent();
    foreach (var (field, fileName, content) in files)
      form.Add(new ByteArrayContent(content), field, fileName);
    return form;
  }

  [Fact]
  public async Task UploadStoresFilesAndQueuesOneJob() {
    using var factory = new ServiceFactory { Without = [typeof(LicenseService), typeof(SendService)] };
    byte[] pdf = [1, 2, 3], docx = [4, 5];

    var response = await factory.CreateClient("pc1", "jan").PostAsync("/app/upload",
        Form(("files[A1]", "scan.pdf", pdf), ("files[B2]", "scan.docx", docx)));

    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    // One upload of two files gives a single job folder named by its time in the form
    // yyyy_MM_dd_HH_mm_ss. Each file in it is saved as its barcode plus the uploaded extension.
    var jobDir = Assert.Single(Directory.GetDirectories(Path.Combine(factory.UploadPath, "pc1", "jan")));
    Assert.Matches(@"^\d{4}(_\d\d){5}$", Path.GetFileName(jobDir));
    Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(jobDir, "A1.pdf")));
    Assert.Equal(docx, File.ReadAllBytes(Path.Combine(jobDir, "B2.docx")));
    var queue = factory.Services.GetRequiredService<ISendQueue>();
    // Both Get calls share this one-second token. The first call takes the queued job and the
    // second finds the queue empty and is cancelled, which proves exactly one job was queued.
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
    Assert.NotNull(await queue.Get(timeout.Token));
    await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await queue.Get(timeout.Token));
  }

  [Fact]
  public async Task UploadRefusesBadFilesAndBarcodes() {
    using var factory = new ServiceFactory { Without = [typeof(LicenseService), typeof(SendService)] };
    var client = factory.CreateClient("pc1", "jan");

    // Refused in turn: a .txt file, an empty file, a field not named files[...], and a barcode
    // that would leave the job folder.
    foreach (var form in new[] {
        Form(("files[A1]", "scan.txt", [1])),
        Form(("files[A1]", "scan.pdf", [])),
        Form(("file[A1]", "scan.pdf", [1])),
        Form(("files[../x]", "scan.pdf", [1])),
    }) {
      var response = await client.PostAsync("/app/upload", form);
      Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
    // No refused upload leaves a file anywhere under the upload folder.
    Assert.Empty(Directory.GetFiles(factory.UploadPath, "*", SearchOption.AllDirectories));
  }
}
