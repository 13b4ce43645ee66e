using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belrario.Driver.AiSupport;
using Xunit;

namespace ObviLix.AiSupport.Tests;

public class SupportApiTests
{
    /// <summary>
    /// Records every request and answers each with the next of the answers that the test set.
    /// </summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        internal readonly Queue<(HttpStatusCode Status, string Body)> Answers = new();
        internal readonly List<(HttpMethod Method, Uri Uri, string? Authorization, string? ContentType, string? Body)> Requests = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.Method, request.RequestUri, request.Headers.Authorization?.ToString(),
                request.Content?.Headers.ContentType?.MediaType, request.Content is null ? null : await request.Content.ReadAsStringAsync()));
            // Dequeue throws InvalidOperationException on an empty queue, so a test that makes
            // more calls than it queued answers fails here.
            var (status, body) = Answers.Dequeue();
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private static (SupportApi Api, RecordingHandler Handler) Create(params string[] answers)
    {
        var handler = new RecordingHandler();
        foreach (string answer in answers) handler.Answers.Enqueue((HttpStatusCode.OK, answer));
        return (new SupportApi(handler), handler);
    }

    [Fact]
    public async Task DiscoverWithABlankKeyAnswersNoRequestsWithoutACall()
    {
        var (api, handler) = Create();
        var result = await api.Discover("  ", CancellationToken.None);
        Assert.Empty((object[])result["requests"]);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task DiscoverSendsTheNormalizedKeyAndReusesTheAnswerWithinTheMinute()
    {
        var (api, handler) = Create("{\"requests\":[{\"task_id\":7}]}", "{\"requests\":[]}");
        // The second key differs only in spaces and case, so it is served from the first answer:
        // the same dictionary comes back, one request is recorded, and the second queued answer is
        // never used.
        var first = await api.Discover(" abcd-1234 ", CancellationToken.None);
        var again = await api.Discover("ABCD-1234", CancellationToken.None);
        Assert.Same(first, again);
        Assert.Single(handler.Requests);
        Assert.Equal("{\"license_key\":\"ABCD-1234\"}", handler.Requests[0].Body);
        Assert.Equal("https://service.example/api/ai-support/client/discover", handler.Requests[0].Uri.ToString());
        // Another key is a new discovery.
        await api.Discover("other", CancellationToken.None);
        // The new key is also upper-cased before it is sent, so "other" goes out as OTHER.
        Assert.Equal("{\"license_key\":\"OTHER\"}", handler.Requests[1].Body);
    }

    [Fact]
    public async Task PreviewPollsWhilePendingWithTheClampedDelay()
    {
        var (api, handler) = Create(
            "{\"translation\":{\"status\":\"pending\",\"retry_after_seconds\":1}}",
            "{\"translation\":{\"status\":\"pending\",\"retry_after_seconds\":30}}",
            "{\"translation\":{\"status\":\"pending\",\"retry_after_seconds\":\"soon\"}}",
            "{\"translation\":{\"status\":\"pending\",\"retry_after_seconds\":7}}",
            "{\"goal\":\"Fix it\",\"translation\":{\"status\":\"translated\",\"language\":\"de\"}}");
        var waits = new List<TimeSpan>();
        // The last argument replaces the wait between polls, so the test runs at once and records
        // every delay that Preview asks for.
        var result = await api.Preview(new { support_code = "c" }, CancellationToken.None, (delay, _) => { waits.Add(delay); return Task.CompletedTask; });
        Assert.Equal("Fix it", result["goal"]);
        Assert.Equal("translated", Json.Text(Json.Object(result, "translation"), "status"));
        // Traced from the answers: 1 second is raised to 3, 30 is cut to 10, the non-number "soon"
        // gives 3, and 7 passes unchanged. The fifth answer is no longer pending, so polling ends
        // after four waits and five requests.
        Assert.Equal(new[] { 3, 10, 3, 7 }, waits.Select(wait => (int)wait.TotalSeconds));
        Assert.Equal(5, handler.Requests.Count);
    }

    [Fact]
    public async Task PreviewMarksTheTranslationUnavailableAfterTheLastPoll()
    {
        // Here all 61 answers stay pending. Preview stops after exactly that many requests and
        // keeps the other fields. It cuts the translation down to status unavailable plus its
        // language, dropping the fields it carried.
        var (api, handler) = Create(Enumerable.Repeat(
            "{\"goal\":\"Fix it\",\"translation\":{\"status\":\"pending\",\"language\":\"de\",\"fields\":{\"goal\":\"x\"}}}", 61).ToArray());
        var result = await api.Preview(new { support_code = "c" }, CancellationToken.None, (_, _) => Task.CompletedTask);
        Assert.Equal(61, handler.Requests.Count);
        Assert.Equal("Fix it", result["goal"]);
        var translation = Json.Object(result, "translation");
        Assert.Equal(2, translation.Count);
        Assert.Equal("unavailable", translation["status"]);
        Assert.Equal("de", translation["language"]);
    }

    [Fact]
    public async Task SendPostsJsonWithTheBearerTokenAndUnwrapsData()
    {
        var (api, handler) = Create("{\"data\":{\"status\":\"requested\"},\"meta\":1}");
        api.Token = "token";
        var result = await api.Send("start", new { approved = true }, CancellationToken.None);
        Assert.Equal("requested", result["status"]);
        // Only the object under data is returned, so meta is dropped and the result holds a single
        // entry.
        Assert.Single(result);
        var request = handler.Requests[0];
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("Bearer token", request.Authorization);
        Assert.Equal("application/json", request.ContentType);
        Assert.Equal("{\"approved\":true}", request.Body);
    }

    [Fact]
    public async Task SendGetsWithoutABodyAndKeepsADataValueThatIsNoObject()
    {
        var (api, handler) = Create("{\"data\":\"text\",\"status\":\"ready\"}");
        // With a null body the call goes out as a GET with no content. Token was never set, so no
        // Authorization header is sent, and the query string stays on the URI as given.
        var result = await api.Send("session?after=3", null, CancellationToken.None);
        Assert.Equal("ready", result["status"]);
        // Here data is a string, not an object, so the whole answer comes back unchanged, with
        // data included.
        Assert.Equal("text", result["data"]);
        var request = handler.Requests[0];
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Null(request.Body);
        Assert.Null(request.Authorization);
        Assert.Equal("https://service.example/api/ai-support/client/session?after=3", request.Uri.ToString());
    }

    [Fact]
    public async Task SendThrowsTheStatusOfANonSuccessAnswer()
    {
        var (api, handler) = Create();
        // Create queued nothing, so this 409 is the only answer, and Send turns it into a
        // SupportApiException that carries the status.
        handler.Answers.Enqueue((HttpStatusCode.Conflict, "{}"));
        var error = await Assert.ThrowsAsync<SupportApiException>(() => api.Send("preview", new { }, CancellationToken.None));
        Assert.Equal(409, error.Status);
    }
}
