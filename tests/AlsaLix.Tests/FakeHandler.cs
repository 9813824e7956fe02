/*
 * Lets HttpClient tests run without a network: each request is stored in Requests, then answered
 * by the given function.
 */
namespace AlsaLix.Tests;

/// <summary>Answers requests in place of the network and records each one.</summary>
internal sealed class FakeHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

    public FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        _answer = answer;
    }

    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Answers synchronously, so awaiting callers continue at once.
        return Task.FromResult(_answer(request));
    }
}
