using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Talrivo.Desktop.License;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.Services;

/// <summary>Sunucudaki Windows sürümü bu sürümden yeniyse duyurulur.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public int Build { get; set; }
    public bool Mandatory { get; set; }
    public string? Notes { get; set; }
    public string Url { get; set; } = "";
    /// <summary>SHA-256 of the installer (hex), signed by the maker's key in Signature.</summary>
    public string Sha256 { get; set; } = "";
    public string? Signature { get; set; }
}

/// <summary>Güncelleme denetimi, kurulum dosyasının indirilmesi ve başlatılması. Bağlantı
/// hataları null döner; TalrivoApi ile aynı sunucu adresi kullanılır.</summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new HttpClient
    {
        BaseAddress = new Uri(TalrivoApi.BaseUrl),
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static readonly HttpClient BigHttp = new HttpClient
    {
        BaseAddress = new Uri(TalrivoApi.BaseUrl),
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>Raised, possibly off the UI thread, when a newer build is found.</summary>
    public static event Action<UpdateInfo>? Found;

    public static UpdateInfo? Pending { get; private set; }

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"update?platform=windows&version={Uri.EscapeDataString(TalrivoApi.AppVersion)}");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            string? token = LicenseManager.Current?.Token;
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var obj = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var info = new UpdateInfo
            {
                Version = obj.Value<string>("version") ?? "",
                Build = obj.Value<int?>("build") ?? 0,
                Mandatory = obj.Value<bool?>("mandatory") ?? false,
                Notes = obj.Value<string>("notes"),
                Url = obj.Value<string>("url") ?? "",
                Sha256 = obj.Value<string>("sha256") ?? "",
                Signature = obj.Value<string>("signature"),
            };
            // Only a strictly newer version with a download address counts as an update.
            if (!System.Version.TryParse(info.Version, out var offered) || info.Url.Length == 0
                || offered <= System.Version.Parse(TalrivoApi.AppVersion)) return null;

            Pending = info;
            Found?.Invoke(info);
            return info;
        }
        catch (Exception exception) when (
            exception is HttpRequestException ||
            exception is TaskCanceledException ||
            exception is Newtonsoft.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Saves the installer to the temp folder, reporting progress as a 0..1 fraction. A file
    /// whose SHA-256 differs from the announced one, or whose signature does not verify, is deleted
    /// and never run.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
    {
        using HttpResponseMessage response = await BigHttp.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? 0;
        var path = Path.Combine(Path.GetTempPath(), $"talrivo-setup-{info.Version}.exe");

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report((double)done / total);
            }
        }
        progress.Report(1);

        await using (var file = File.OpenRead(path))
        {
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
            if (string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase)
                && LicenseToken.VerifyDetached(info.Sha256, info.Signature!))
            {
                return path;
            }
        }
        File.Delete(path);
        throw new InvalidDataException("İndirilen kurulum dosyası doğrulanamadı.");
    }

    /// <summary>Runs the installer with elevation; a refused prompt throws Win32Exception.</summary>
    public static void StartInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
    }
}
