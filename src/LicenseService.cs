/*
 * Decides whether the app counts as licensed and keeps a registered key for later runs. Initialize
 * must run first: it flags a store install from the executable path, then calls LoadLicense, which
 * restores the key from the license file. RegisterLicense checks a typed key, holds it in the
 * shared static field and calls SaveLicense. SaveLicense writes the key re-encrypted under the
 * COMPUTERNAME value, or deletes the license files when no key is held. IsLicensed reads that
 * field, and a store install is always licensed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace DeskPet
{
    public static class LicenseService
    {
        private const string ProductName = "DeskPet";
        private const string LicenseFileName = "license.dat";

        private static readonly string LocalAppFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeRia", ProductName) + Path.DirectorySeparatorChar;

        private static readonly string _licenseFilePath = Path.Combine(LocalAppFolder, LicenseFileName);
        private static string? _licenseKey;
        /// <summary>
        /// Stays false until Initialize runs, so IsLicensed and the load and save early returns
        /// depend on Initialize being called first.
        /// </summary>
        public static bool IsStoreApp { get; private set; } = false;
        public static bool IsLicensed
        {
            get
            {
                if (IsStoreApp) return true;
                return !string.IsNullOrEmpty(_licenseKey);
            }
        }

        public static string? LicenseKey => _licenseKey;

        public static void Initialize()
        {
            // ストア版かどうかを検出する（WindowsApps配下で起動しているか）
            IsStoreApp = false;
            // Location can be empty, as in a single-file published app, so the process path is
            // tried next and an empty string last, which just gives a non-store result.
            string location = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(location))
            {
                location = Environment.ProcessPath ?? "";
            }

            if (location.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase))
            {
                IsStoreApp = true;
            }

            LoadLicense();
        }

        public static (bool Success, string Message) RegisterLicense(string licenseKey)
        {
            // Null, empty or whitespace-only input is rejected before any decryption or file
            // access, and the current key is left as it was.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return (false, LocalizationHelper.GetString("LicenseEmptyKey"));
            }

            // A key is accepted when ClassEncrypt.DecryptString, given the trimmed key and the
            // product name, returns without throwing; the trimmed text itself is what gets stored
            // and saved.
            try
            {
                // 文字列キーの妥当性チェック
                string decrypted = ClassEncrypt.DecryptString(licenseKey.Trim(), ProductName);
                _licenseKey = licenseKey.Trim();
                SaveLicense();
                return (true, LocalizationHelper.GetString("LicenseSuccess"));
            }
            catch (Exception)
            {
                // A rejected key also clears any key held before, so IsLicensed turns false for a
                // non-store install.
                _licenseKey = null;
                return (false, LocalizationHelper.GetString("LicenseFailed"));
            }
        }

        public static void LoadLicense()
        {
            if (IsStoreApp) return;

            // Each yielded string is parsed directly as JSON. The first candidate that passes both
            // decryptions sets the key and ends the loop, and any exception moves on to the next.
            // If none succeeds, the earlier key is kept unless the inner check failed, which
            // clears it.
            foreach (var candidatePath in AtomicFile.ReadCandidates(_licenseFilePath))
            {
                try
                {
                    string json = candidatePath;
                    LicenseData? data = JsonSerializer.Deserialize<LicenseData>(json);
                    if (data != null && !string.IsNullOrEmpty(data.CipherKey))
                    {
                        // Must match the value SaveLicense used as the password, or the stored
                        // cipher cannot be decrypted back to the key.
                        string password = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "DEFAULT";
                        string raw = ClassEncrypt.DecryptString(data.CipherKey, password);
                        try
                        {
                            // Repeats RegisterLicense's product-name check, so only a key that
                            // would be accepted now is restored.
                            string testDecrypt = ClassEncrypt.DecryptString(raw, ProductName);
                            _licenseKey = raw;
                            return;
                        }
                        catch
                        {
                            _licenseKey = null;
                        }
                    }
                }
                catch { }
            }
        }

        public static void SaveLicense()
        {
            if (IsStoreApp) return;

            // Serialization, write and delete errors are all swallowed, so callers get no signal
            // when nothing reaches disk.
            try
            {
                if (!string.IsNullOrEmpty(_licenseKey))
                {
                    string password = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "DEFAULT";
                    string encrypted = ClassEncrypt.EncryptString(_licenseKey, password);

                    var data = new LicenseData
                    {
                        CipherKey = encrypted,
                        ComputerName = password,
                        UserName = Environment.UserName
                    };

                    string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                    AtomicFile.WriteAllText(_licenseFilePath, json);
                }
                else
                {
                    // Having no key means unregistered, so the license file and the .bak and .tmp
                    // files beside it are removed.
                    string[] candidates = new[] { _licenseFilePath, _licenseFilePath + ".bak", _licenseFilePath + ".tmp" };
                    foreach (string candidate in candidates)
                    {
                        if (File.Exists(candidate))
                        {
                            try { File.Delete(candidate); } catch { }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The property names become the JSON keys, so renaming CipherKey stops existing files from
        /// loading. LoadLicense reads back only CipherKey.
        /// </summary>
        private class LicenseData
        {
            public string CipherKey { get; set; } = "";
            public string ComputerName { get; set; } = "";
            public string UserName { get; set; } = "";
        }
    }
}
