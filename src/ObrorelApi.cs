/*
 * Fetches release metadata and plugin archives over HTTP from a host read from
 * OBROREL_RELEASE_HOST, or from a fixed default. Both metadata readers fetch a release.txt through
 * SendGetRequest and read its first lines. Request failures come back as non-success responses, so
 * the readers only test the status and return nulls. DownloadFile streams a response body straight
 * to disk and reports the result as a bool.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoTor;

public static class ObrorelApi
{
    /// <summary>
    /// The client-wide timeout is disabled. SendGetRequest applies its own limit to each request,
    /// and DownloadFile runs with no time limit.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    private const int RequestTimeout = 10;
    private static readonly string ReleaseHost = Environment.GetEnvironmentVariable("OBROREL_RELEASE_HOST") ?? "https://releases.example";
    private static readonly string ReleaseBucketUrl = ReleaseHost + "/release/navisworks-plugin";
    private static readonly string InstallerReleaseBucketUrl = ReleaseHost + "/release/navisworks-plugin-installer";

    public static async Task<string> GetPluginUrl()
    {
        var response = await SendGetRequest(ReleaseBucketUrl + "/release.txt");

        if (!response.IsSuccessStatusCode)
        {
            Console.WriteLine("Failed downloading version text file. Error; " + response.ReasonPhrase);
            return null;
        }

        try
        {
            using var sr = new StringReader(await response.Content.ReadAsStringAsync());
            // The first line is skipped and the second is returned as the plugin URL. If the text
            // has fewer than two lines, ReadLine yields null, which the caller treats as failure.
            sr.ReadLine();
            return sr.ReadLine();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return null;
        }
    }

    public static async Task<(string, string)> GetInstallerVersionData()
    {
        var response = await SendGetRequest(InstallerReleaseBucketUrl + "/release.txt");

        if (!response.IsSuccessStatusCode)
        {
            Console.WriteLine("Failed downloading installer version text file. Error; " + response.ReasonPhrase);
            return (null, null);
        }

        try
        {
            using var sr = new StringReader(await response.Content.ReadAsStringAsync());
            // Line one is the installer version and line two is its download URL; either one is
            // null if the text is that short.
            var installerVersion = sr.ReadLine();
            var installerDownloadUrl = sr.ReadLine();

            return (installerVersion, installerDownloadUrl);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return (null, null);
        }
    }

    public static async Task<bool> DownloadFile(string url, string outputFilePath)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is copied as a
            // stream rather than buffered whole. EnsureSuccessStatusCode throws on an error
            // status, which lands in the catch.
            using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            using (var streamToReadFrom = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (Stream streamToWriteTo = File.Open(outputFilePath, FileMode.Create))
                await streamToReadFrom.CopyToAsync(streamToWriteTo);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return false;
        }

        return true;
    }

    private static async Task<HttpResponseMessage> SendGetRequest(string url)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        {
            try
            {
                using var cancelTokenSource = new CancellationTokenSource();
                // The request is cancelled after RequestTimeout seconds (10), and the resulting
                // exception is caught below.
                cancelTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeout));
                return await _httpClient.SendAsync(request, cancelTokenSource.Token);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // A synthetic 500 response stands for timeouts and network errors, so callers only
                // need to check IsSuccessStatusCode.
                return new HttpResponseMessage
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }
        }
    }
}
