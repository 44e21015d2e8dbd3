using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Service.License;

namespace Service.Tests;

public class LicenseTests {
  [Fact]
  public async Task StartWithoutLicenseLogsRefusalAndStops() {
    using var factory = new ServiceFactory { Without = [] };
    var lifetime = factory.Services.GetRequiredService<IHostApplicationLifetime>();

    await ServiceFactory.WaitFor(() => lifetime.ApplicationStopping.IsCancellationRequested);
    Assert.Contains(factory.Logs, x => x.Contains("License not found"));
  }

  [Fact]
  public void GencidWritesComputerIdBesideProgram() {
    var path = Path.Combine(AppContext.BaseDirectory, "cid.txt");
    File.Delete(path);

    Program.Main(["gencid"]);

    Assert.Equal(ComputerId.GetComputerID(), File.ReadAllText(path));
  }
}
