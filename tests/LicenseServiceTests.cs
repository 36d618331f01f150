/*
 * Checks that LicenseService rejects blank and malformed keys. It also checks that LoadLicense
 * rejects both a main file whose cipher text does not decrypt and a backup that decrypts to an
 * invalid key, leaving IsLicensed false and LicenseKey null.
 */
using Xunit;

namespace DeskPet.Tests;

public class LicenseServiceTests
{
    [Fact]
    public void RegisterLicense_RefusesEmptyAndInvalidKeys()
    {
        // Whitespace-only input gets the empty-key message, which differs from the failure message
        // a malformed key gets.
        var (emptySuccess, emptyMessage) = LicenseService.RegisterLicense("   ");
        Assert.False(emptySuccess);
        Assert.Equal(LocalizationHelper.GetString("LicenseEmptyKey"), emptyMessage);

        var (invalidSuccess, invalidMessage) = LicenseService.RegisterLicense("not a license key");
        Assert.False(invalidSuccess);
        Assert.Equal(LocalizationHelper.GetString("LicenseFailed"), invalidMessage);
        Assert.False(LicenseService.IsLicensed);
    }

    [Fact]
    public void LoadLicense_TakesNoFileWhoseCipherTextDoesNotDecrypt()
    {
        // Writes straight into the app's LocalApplicationData folder, which TestSetup points at a
        // temporary root on Linux through XDG_DATA_HOME.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeRia", "DeskPet");
        Directory.CreateDirectory(folder);
        string licenseFile = Path.Combine(folder, "license.dat");
        // license.dat: the cipher text is no cipher text at all.
        File.WriteAllText(licenseFile, "{\"CipherKey\":\"not cipher text\"}");
        // license.dat.bak: the machine layer decrypts, but what it holds is no valid key.
        string machineKey = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "DEFAULT";
        File.WriteAllText(licenseFile + ".bak", "{\"CipherKey\":\"" + ClassEncrypt.EncryptString("not a license key", machineKey) + "\"}");

        LicenseService.LoadLicense();

        Assert.False(LicenseService.IsLicensed);
        Assert.Null(LicenseService.LicenseKey);
    }
}
