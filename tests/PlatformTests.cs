/*
 * Tests for two platform pieces: SingleInstance, where a second copy under the same name hands a
 * command string to the first, and Telemetry, which queues tracked events and posts them in one
 * batch. Telemetry gets an HttpClient over RecordingHandler, so requests are captured and answered
 * with 200 instead of being sent. Closures over a local flag act as the usage-sharing switch, so
 * it can be flipped between calls.
 */
using System.Net;
using System.Text.Json.Nodes;
using LorraVia.Platform;
using Xunit;

namespace LorraVia.Tests;

public class PlatformTests
{
    [Fact]
    public async Task ASecondCopyHandsItsCommandToTheFirstAndTheClaimEndsWithIt()
    {
        // A unique name keeps concurrent runs from competing for the same claim.
        var name = "lorravia-test-" + Guid.NewGuid().ToString("N");
        var received = new TaskCompletionSource<string>();
        using (var first = new SingleInstance(name))
        using (var second = new SingleInstance(name))
        {
            // TrySetResult tolerates a command that arrives more than once. WaitAsync below caps
            // the wait at ten seconds, so a lost command fails the test instead of hanging it.
            first.CommandReceived += c => received.TrySetResult(c);
            second.Send("toggle");

            Assert.Equal((true, false), (first.IsFirst, second.IsFirst));
            Assert.Equal("toggle", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        // --selftest and --disable rely on it: once the running copy is gone, the next one is first.
        using var next = new SingleInstance(name);
        Assert.True(next.IsFirst);
    }

    [Fact]
    public async Task TrackQueuesOnlyAllowListedEventsAndPropertiesAndFlushPostsThemWithTheKey()
    {
        var on = true;
        var handler = new RecordingHandler();
        // After the client come the switch, a user-id source that returns null, the install id and
        // the key; with no user id, distinct_id falls back to the install id, as asserted below.
        using var telemetry = new Telemetry(new HttpClient(handler), () => on, () => null, "install-1", postHogKey: "phc_test");

        telemetry.Track("dictation_completed", new Dictionary<string, object?>
        {
            ["duration_ms"] = 1200, ["outcome"] = new string('x', 41), ["text"] = "what I said",
        });
        // keystrokes is not an allowed event, and app_opened is tracked while the switch is off,
        // so neither reaches the batch.
        telemetry.Track("keystrokes");
        on = false;
        telemetry.Track("app_opened");
        on = true;
        await telemetry.FlushAsync();

        var (uri, body) = Assert.Single(handler.Requests);
        Assert.Equal(new Uri(Telemetry.PostHogHost, "batch/"), uri);
        Assert.Equal("phc_test", (string?)body["api_key"]);
        var e = Assert.Single(body["batch"]!.AsArray())!;
        Assert.Equal(("dictation_completed", "install-1"), ((string?)e["event"], (string?)e["distinct_id"]));
        var props = e["properties"]!.AsObject();
        // The fixed properties come first, followed by the allowed ones in the order they were
        // tracked.
        Assert.Equal(new[] { "app", "platform", "app_version", "$lib", "duration_ms", "outcome" }, props.Select(p => p.Key));
        Assert.Equal((1200, null), ((int)props["duration_ms"]!, props["outcome"]));
    }

    [Theory]
    [InlineData(null, false)]      // a build without a key: nothing is even queued
    [InlineData("phc_test", true)] // switched off before the batch went out: it is dropped
    public async Task NothingLeavesWithoutAKeyOrOnceTheSwitchIsOff(string? key, bool offBeforeFlush)
    {
        var on = true;
        var handler = new RecordingHandler();
        using var telemetry = new Telemetry(new HttpClient(handler), () => on, () => "user-1", "install-1", postHogKey: key);

        telemetry.Track("app_opened");
        on = !offBeforeFlush;
        await telemetry.FlushAsync();

        Assert.Empty(handler.Requests);
        // The queue ends up empty both ways: without a key nothing was queued, and turning the
        // switch off before the flush discards what was queued.
        Assert.Empty(telemetry.Pending);
    }

    /// <summary>Answers every request itself, so nothing leaves the machine, and keeps what was posted.</summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<(Uri, JsonNode)> Requests { get; } = [];

        /// <summary>
        /// Parses every body as JSON, so only JSON posts can go through this handler.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add((request.RequestUri!, JsonNode.Parse(await request.Content!.ReadAsStringAsync(token))!));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
