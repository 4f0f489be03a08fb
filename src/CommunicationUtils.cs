using System;
using System.Collections;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

/// <summary>
/// Waits for the game's server requests (TitanWWW) and knows where the server is.
/// </summary>
public class CommunicationUtils
{
    public static CommunicationUtils Instance { get; } = new CommunicationUtils();

    /// <summary>
    /// How the client writes JSON for the server: enums by name, dates in UTC ISO 8601.
    /// </summary>
    public static readonly JsonConverter[] converters =
    {
        new StringEnumConverter(),
        new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AdjustToUniversal }
    };

    /// <summary>
    /// The server's base address: the one forced in the PlayerPrefs (debug menu), else the one in
    /// the client's properties.
    /// </summary>
    public static string ServerAddress
    {
        get
        {
            string forced = PlayerPrefs.GetString("FORCE_SERVER_ADDRESS", string.Empty);
            return string.IsNullOrEmpty(forced) ? Properties.instance.serverAddress : forced;
        }
    }

    /// <summary>
    /// An absolute url stays as it is; a path is taken on the server.
    /// </summary>
    public static string GetFullUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return url;
        }
        return (ServerAddress ?? string.Empty).TrimEnd('/') + "/" + (url ?? string.Empty).TrimStart('/');
    }

    /// <summary>
    /// A coroutine that ends once the request has its answer. A failed answer is logged unless
    /// silent; the caller handles it.
    /// </summary>
    public IEnumerator WaitForRequest(TitanWWW request, bool silent = false)
    {
        yield return request.sending;
        if (!request.answer.isSuccess && !silent)
        {
            Debug.LogWarning("Request failed: " + request.url + " (" + request.answer.error + ")");
        }
    }

    /// <summary>
    /// Returns with the request finished, without a coroutine. A timeout (seconds, above 0) ends
    /// an unfinished request as failed.
    /// </summary>
    public static void WaitForAdminRequest(TitanWWW call, int timeoutSeconds = 0)
    {
        call.Wait(timeoutSeconds * 1000);
        if (!call.answer.isSuccess)
        {
            Debug.LogWarning("Admin request failed: " + call.url + " (" + call.answer.error + ")");
        }
    }
}
