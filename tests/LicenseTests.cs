/*
 * Checks licence handling. With LicenseService kept, a start without a licence logs the refusal
 * and the service stops. The gencid command writes the computer id to cid.txt beside the program.
 */
using Service.License;

namespace Service.Tests;

public class LicenseTests {
  [Fact]
  public async Task StartWithoutLicenseLogsRefusalAndStops() {
    using var factory = new ServiceFactory { Without = [] };
    // The host may stop and be disposed before the factory hands its services over.
    try { _ = factory.Services; } catch (ObjectDisposedException) { }

    await ServiceFactory.WaitFor(() => factory.Logs.Any(x => x.Contains("LicenseService is stopping")));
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
