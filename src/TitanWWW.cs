using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// One request to the game server, sent as soon as it is made: a GET, or a POST of postData as
/// JSON. A url without a scheme is a path on the server (CommunicationUtils.ServerAddress). A
/// coroutine waits for it with yield return; answer is set once it has finished.
/// </summary>
public class TitanWWW : CustomYieldInstruction
{
    /// <summary>
    /// What the server answered: isSuccess for a 2xx status, the body as text, and error
    /// (empty when there is none).
    /// </summary>
    public class Answer
    {
        public bool isSuccess;
        public string text = string.Empty;
        public int statusCode;
        public string error = string.Empty;
    }

    private static readonly HttpClient client = new HttpClient();

    public readonly string url;
    public readonly string requestKey;
    public Answer answer { get; private set; }

    private readonly Task task;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();

    /// <summary>
    /// The two flags are passed as false by every caller. requestKey names the request (e.g. the
    /// url template it was built from).
    /// </summary>
    public TitanWWW(string url, object postData = null, bool flag2 = false, bool flag3 = false, string requestKey = null)
    {
        this.url = CommunicationUtils.GetFullUrl(url);
        this.requestKey = requestKey;
        string body = postData == null ? null : JsonConvert.SerializeObject(postData, CommunicationUtils.converters);
        task = Send(body);
    }

    /// <summary>The request on its way; a coroutine that yields it goes on once it has an answer.</summary>
    public Task sending
    {
        get { return task; }
    }

    public bool isDone
    {
        get { return task.IsCompleted; }
    }

    public override bool keepWaiting
    {
        get { return !task.IsCompleted; }
    }

    /// <summary>
    /// Blocks until the request has finished. With a timeout (milliseconds, above 0) an unfinished
    /// request is cancelled and answers as failed.
    /// </summary>
    public void Wait(int timeoutMilliseconds = 0)
    {
        if (timeoutMilliseconds > 0 && !task.Wait(timeoutMilliseconds))
        {
            cancel.Cancel();
        }
        task.Wait();
    }

    private async Task Send(string body)
    {
        Answer result = new Answer();
        try
        {
            HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using (HttpResponseMessage response = await client.SendAsync(request, cancel.Token).ConfigureAwait(false))
            {
                result.statusCode = (int)response.StatusCode;
                result.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                result.isSuccess = response.IsSuccessStatusCode;
                if (!result.isSuccess)
                {
                    result.error = result.statusCode + " " + response.ReasonPhrase;
                }
            }
        }
        catch (OperationCanceledException)
        {
            result.isSuccess = false;
            result.error = "Request timed out: " + url;
        }
        catch (Exception e)
        {
            result.isSuccess = false;
            result.error = e.Message;
        }
        answer = result;
    }

    public override string ToString()
    {
        return "TitanWWW(" + url + ")";
    }
}
