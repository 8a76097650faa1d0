/*
 * Tests user login, password hashing and the encrypted licence setting on a database whose tables
 * are added one by one: the constructor passes makeDB: false and adds only the users, permissions
 * and settings tables these tests use. Login is checked against the seeded Admin user, and the
 * licence is checked for surviving a save and read, for matching this machine's serial and for
 * giving null when its stored text cannot be decrypted.
 */
using DatabaseLayer.Helpers;
using DatabaseLayer.Models;

namespace BackEnd.Tests;

public class LoginAndLicenseTests : TestDatabase
{
    public LoginAndLicenseTests() : base(makeDB: false)
    {
        User.AddUsersTable();
        UserPermission.AddUserPermissionsTable();
        Setting.AddSettingsTable();
    }

    [Fact]
    public void CheckUserLogin_AcceptsSeededAdminOnlyWithItsPassword()
    {
        // Looking up "admin" finds the user stored as "Admin", so user names match without regard
        // to case.
        var admin = User.GetUserByUserName("admin");
        Assert.Equal("Admin", admin.UserName);
        Assert.True(User.CheckUserLogin("<ADMIN_PASSWORD>", admin.Password));
        Assert.False(User.CheckUserLogin("<USER_PASSWORD>", admin.Password));
        // An unknown user name still yields a user whose Password is rejected, so callers need not
        // check the lookup before the login test.
        Assert.False(User.CheckUserLogin("", User.GetUserByUserName("nobody").Password));
    }

    [Fact]
    public void PasswordHash_IsSaltedAndRejectsMalformedHashes()
    {
        string first = PasswordHash.CreateHash("secret"), second = PasswordHash.CreateHash("secret");
        // Two hashes of one password differ because each gets its own random salt, yet either one
        // validates.
        Assert.NotEqual(first, second);
        Assert.True(PasswordHash.ValidatePassword("secret", second));
        Assert.False(PasswordHash.ValidatePassword("secret", "not a hash"));
        // A fourth colon-separated part fails the three-part check in ValidatePassword.
        Assert.False(PasswordHash.ValidatePassword("secret", first + ":extra"));
    }

    [Fact]
    public void License_RoundTripsEncryptedAndChecksThisMachinesSerial()
    {
        var devices = new List<SupportedDevice> { new SupportedDevice { ID = 4, Name = "Cobas", Class = "Roche", Count = 3 } };
        License.SaveLicenseInfo(new License { ServerID = DeviceSerial.GetDeviceSerial(), LicenseKey = "K-9", ExpirationDate = new DateOnly(2030, 1, 2), Devices = devices });

        // The stored setting differs from the plain key because the licence is saved encrypted.
        Assert.NotEqual("K-9", Setting.GetSettingsByName("LicenseInfo").Value);
        var license = License.GetCurrentLicense();
        Assert.Equal("K-9", license.LicenseKey);
        Assert.Equal(new DateOnly(2030, 1, 2), license.ExpirationDate);
        Assert.Equal("Cobas", Assert.Single(license.Devices).Name);
        Assert.Equal(3, License.GetLicenseDeviceCount(4));
        Assert.Equal(0, License.GetLicenseDeviceCount(5));
        Assert.True(license.IsServerKeyValid());
        Assert.False(new License { ServerID = "another machine" }.IsServerKeyValid());
        Assert.False(new License().IsServerKeyValid());

        var setting = Setting.GetSettingsByName("LicenseInfo");
        setting.Value = Encrypter.EncryptString("another key", "{}");
        Setting.SaveSettings(setting);
        // Cipher text made with another key and text that is not Base64 both make GetLicenseInfo
        // return null, although DecryptString itself throws in both cases.
        Assert.Null(License.GetLicenseInfo());
        setting.Value = "not cipher text";
        Setting.SaveSettings(setting);
        Assert.Null(License.GetLicenseInfo());
    }
}
