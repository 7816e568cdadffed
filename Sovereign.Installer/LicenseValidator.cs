/*
 * A license key is checked by posting it as JSON to an HTTPS validation endpoint, and on
 * acceptance a license string is stored in the current user's registry, encrypted with DPAPI. Any
 * successful HTTP status counts as acceptance. The license string from the response is stored if
 * present; otherwise one is built and RSA-signed locally for the PRO sku and this machine's name.
 * Non-success responses are turned into a user message read from their JSON body. Network
 * failures, timeouts and other exceptions become distinct messages instead of throwing, and a
 * blocking wrapper exposes only the boolean result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Sovereign.Installer;

public static class LicenseValidator
{
    // PRIVATE RSA key for signing.
    private const string PrivateKeyXml = @"<RSAKeyValue>PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>";

    /// <summary>
    /// Encrypts the UTF-8 license with DPAPI for the current user, base64-encodes it and writes it
    /// as KeyData under HKCU\Software\Sovereign\License. Empty input writes nothing, and any
    /// failure is swallowed, so callers cannot tell whether it was stored.
    /// </summary>
    private static void SaveLicenseToRegistry(string license)
    {
        try
        {
            if (string.IsNullOrEmpty(license)) return;

            var encryptedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(license), null, DataProtectionScope.CurrentUser);
            var encryptedBase64 = Convert.ToBase64String(encryptedBytes);

            using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Sovereign\License"))
            {
                rk?.SetValue("KeyData", encryptedBase64);
            }
        }
        catch (Exception)
        {
            // Silent failure
        }
    }

    /// <summary>
    /// Builds a semicolon-separated payload holding a format version, the sku, an expiry one year
    /// ahead of the current UTC date as yyyy-MM-dd, the user and a random GUID. It signs the UTF-8
    /// bytes with RSA SHA-256 PKCS#1 v1.5 and returns base64(payload) + "." + base64(signature).
    /// Any failure, such as a key that cannot be loaded, returns an empty string, which the caller
    /// treats as failure.
    /// </summary>
    private static string GenerateSignedLicense(string sku, string user)
    {
        try
        {
            var exp = DateTime.UtcNow.AddYears(1).ToString("yyyy-MM-dd");
            // The GUID makes each generated payload unique even for the same sku, user and day.
            var payloadString = $"v=1;sku={sku};exp={exp};user={user};hash={Guid.NewGuid()}";

            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(PrivateKeyXml);
                var data = Encoding.UTF8.GetBytes(payloadString);
                var signatureBytes = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The payload is base64-encoded too, so a verifier can recover the exact signed
                // bytes. Splitting on the dot is unambiguous because base64 output never contains
                // a period.
                var payloadBase64 = Convert.ToBase64String(data);
                var sigBase64 = Convert.ToBase64String(signatureBytes);
                return payloadBase64 + "." + sigBase64;
            }
        }
        catch (Exception)
        {
            return "";
        }
    }

    // ── Online validation via HTTPS API ───────────────────────────────────────────

    private static readonly HttpClient HttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    // Used keys file path
    private static readonly string UsedKeysPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Sovereign", "UsedKeys.json");

    /// <summary>Validate license key via HTTPS API. Returns (isValid, message).</summary>
    public static async Task<(bool IsValid, string Message)> ValidateAsync(string userKey)
    {
        // Blank input is rejected before any network call is made.
        if (string.IsNullOrWhiteSpace(userKey))
        {
            return (false, "Please enter a license key.");
        }

        // Trimming keeps whitespace pasted along with the key out of the request.
        var key = userKey.Trim();

        try
        {
            // Call the validation API
            var requestBody = new { key = key };
            // Serializing an anonymous object produces {"key":"..."} with proper JSON escaping of
            // the key text.
            var json = JsonSerializer.Serialize(requestBody);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The shared client's 10-second timeout surfaces as a TaskCanceledException, which is
            // handled below.
            var response = await HttpClient.PostAsync("https://jallerix.example/api/keys/validate", content);

            // Any 2xx status counts as acceptance; the body only decides which license string gets
            // stored.
            if (response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseBody);
                
                // If valid, API returns a license string
                if (doc.RootElement.TryGetProperty("license", out var licenseElement))
                {
                    // A JSON null becomes empty and falls through to local generation. A
                    // non-string value makes GetString throw, which ends in the generic catch.
                    var licenseStr = licenseElement.GetString() ?? "";
                    if (!string.IsNullOrEmpty(licenseStr))
                    {
                        // Storage failures are silent, so success is reported even if nothing was
                        // written.
                        SaveLicenseToRegistry(licenseStr);
                        return (true, "License activated successfully.");
                    }
                }

                // If API doesn't return a license, generate one locally
                var generatedLicense = GenerateSignedLicense("PRO", Environment.MachineName);
                // An empty result means signing failed; this is the only way a 2xx response ends
                // in rejection.
                if (!string.IsNullOrEmpty(generatedLicense))
                {
                    SaveLicenseToRegistry(generatedLicense);
                    return (true, "License activated successfully.");
                }

                return (false, "Invalid license key.");
            }

            // Invalid key
            try
            {
                // Error bodies are parsed as JSON. A body that does not parse, such as an HTML
                // error page, lands in the inner catch and is reported as the server being
                // unavailable.
                using var errDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (errDoc.RootElement.TryGetProperty("message", out var msgElement))
                {
                    // A message property takes priority over status, and a null message falls back
                    // to the generic text.
                    return (false, msgElement.GetString() ?? "Invalid or already used license key.");
                }
                if (errDoc.RootElement.TryGetProperty("status", out var statusElement) &&
                    statusElement.GetString() == "error")
                {
                    return (false, "Invalid or already used license key.");
                }
            }
            catch
            {
                return (false, "Activation server is not available. Please contact support.");
            }

            // Reached when the error body is valid JSON but has neither a message nor a status
            // equal to "error".
            return (false, "Invalid license key.");
        }
        catch (HttpRequestException)
        {
            // Raised when the request cannot be sent or no response arrives, for example on DNS or
            // connection failures.
            return (false, "No internet connection. Please connect to the internet to activate your license.");
        }
        catch (TaskCanceledException)
        {
            return (false, "Activation server timed out. Please check your connection and try again.");
        }
        catch (Exception)
        {
            return (false, "Activation failed. Please check your connection and try again.");
        }
    }

    /// <summary>
    /// Synchronous wrapper that drops the message and returns only the flag. ValidateAsync already
    /// turns its own failures into results, so this catch guards only against unexpected throws.
    /// </summary>
    public static bool Validate(string userKey)
    {
        try
        {
            var task = ValidateAsync(userKey);
            var result = task.GetAwaiter().GetResult();
            return result.IsValid;
        }
        catch { return false; }
    }
}
