using System.Net;
using DatabaseLayer.Helpers;
using DatabaseLayer.Models;
using LicenseServerLayer;
using LicenseServerLayer.Exceptions;
using LicenseServerLayer.Extensions;
using LicenseServerLayer.Models;
using SQLMigration.Models;

namespace BackEnd.Tests;

public sealed class LicenseServerTests : TestDatabase, IDisposable
{
    private readonly Stubs.LicenseServer server = new();

    /// <summary>
    /// Server.json in the working directory is where the library reads the licence server's
    /// address; xUnit makes a new instance for each test, so each test gets its own server on a
    /// free port.
    /// </summary>
    public LicenseServerTests() => File.WriteAllText("Server.json", $"{{\"Server\": \"{server.Url}\"}}");

    public void Dispose()
    {
        File.Delete("Server.json");
        server.Dispose();
    }

    /// <summary>
    /// ServerID is this machine's serial, so a licence stored from this passes IsServerKeyValid.
    /// </summary>
    static ServerLicense NewServerLicense(params ServerDevice[] devices) =>
        new ServerLicense { Key = "K-2", ServerID = DeviceSerial.GetDeviceSerial(), ExpirationDate = new DateOnly(2031, 5, 6), LabDataStructure = "{\"lab\":1}", Devices = devices.ToList() };

    [Fact]
    public async Task GetServerLicenceAsync_SurfacesTheRefusal_AndStoresNothing()
    {
        License.SaveLicenseInfo(new License { LicenseKey = "OLD" });
        var refusal = await Assert.ThrowsAsync<SimpleHttpResponseException>(() => LicenseServerService.GetServerLicenceAsync("K-1"));
        Assert.Equal(HttpStatusCode.Forbidden, refusal.StatusCode);
        Assert.Contains("'K-1'", refusal.Message);
        Assert.Contains(DeviceSerial.GetDeviceSerial(), refusal.Message);
        // The licence saved before the refused request is unchanged, so nothing is stored on a
        // refusal.
        Assert.Equal("OLD", License.GetLicenseInfo().LicenseKey);
    }

    [Fact]
    public async Task GetLicenseFromServerAsync_IsRefused_AndNeedsAToken()
    {
        var license = NewServerLicense(new ServerDevice { ID = 1, Name = "Cobas", Class = "C", Version = "1.0" });
        var refusal = await Assert.ThrowsAsync<SimpleHttpResponseException>(() => MigrationDatabase.GetLicenseFromServerAsync(license, "token"));
        Assert.Equal((HttpStatusCode.Forbidden, "Licence key 'K-2' is refused"), (refusal.StatusCode, refusal.Message));
        refusal = await Assert.ThrowsAsync<SimpleHttpResponseException>(() => MigrationDatabase.GetLicenseFromServerAsync(license, null));
        Assert.Equal(HttpStatusCode.Unauthorized, refusal.StatusCode);
    }

    [Fact]
    public void SaveServerLicenseInfo_StoresDevicesLayoutAndLicence()
    {
        SupportedDevice.SaveDevice(new SupportedDevice { ID = 9, Name = "Old", Class = "OldDriver" });
        LicenseServerService.SaveServerLicenseInfo(NewServerLicense(
            new ServerDevice { ID = 1, Name = "Cobas", Class = "C", Count = 2, Version = "1.2" },
            new ServerDevice { ID = 2, Name = "Sysmex", Class = "S", Count = 1, Version = "1.10" }));

        // Device 9, saved before, is gone, so saving a server licence replaces the device list
        // instead of adding to it.
        Assert.Equal(new[] { 1, 2 }, SupportedDevice.GetAllDevices().Select(d => d.ID));
        Assert.Equal("{\"lab\":1}", Setting.GetSettingsByName("LabDataStructure").Value);
        var license = License.GetCurrentLicense();
        // MinimumAllowedVersion is 1.10, not 1.2: the highest device version is taken, compared as
        // a version (10 above 2), not as a string.
        Assert.Equal(("K-2", "1.10", new DateOnly(2031, 5, 6)), (license.LicenseKey, license.MinimumAllowedVersion, license.ExpirationDate.Value));
        Assert.Equal(2, License.GetLicenseDeviceCount(1));
        Assert.Equal(1, License.GetLicenseDeviceCount(2));
        Assert.True(license.IsServerKeyValid());
    }

    [Theory]
    [InlineData("{\"message\":\"Key expired\",\"errors\":[\"e1\",\"e2\"]}", "Key expired", 2)]
    [InlineData("<html>Bad gateway</html>", "no response error message", 0)]
    [InlineData("null", "Unknown Error", 0)]
    public void EnsureIsSuccessStatusCode_TurnsErrorBodiesIntoExceptions(string body, string message, int errors)
    {
        new HttpResponseMessage(HttpStatusCode.OK).EnsureIsSuccessStatusCode();
        // A JSON body gives its message and errors; a body that is not JSON gives the fixed
        // message "no response error message", and JSON null gives "Unknown Error", both with no
        // errors.
        var error = Assert.Throws<SimpleHttpResponseException>(() =>
            new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent(body) }.EnsureIsSuccessStatusCode());
        Assert.Equal((HttpStatusCode.BadGateway, message, errors), (error.StatusCode, error.Message, error.FullMessage.Errors.Length));
    }
}
