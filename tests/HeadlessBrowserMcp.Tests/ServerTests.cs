/*
 * End-to-end tests that drive the built server through a real MCP client over stdio, call its
 * browser tools by name, and check the text, image or error each one returns. Most tests share the
 * one fixture server and open their own sessions, so sessions from other tests may also be listed.
 * Tests that need a fresh process or a different option start their own server with
 * StartServerAsync. Pages are local files the fixture writes, visited by their file URIs.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace HeadlessBrowserMcp.Tests;

public sealed class ServerTests : IClassFixture<McpServerFixture>
{
    private readonly McpServerFixture _server;

    public ServerTests(McpServerFixture server)
    {
        _server = server;
    }

    /// <summary>
    /// The text of the result is the new session id.
    /// </summary>
    private Task<string> OpenAsync() => _server.Client.TextAsync("browser_open_session", new { });

    private static async Task<string[]> ListAsync(McpClient client)
    {
        // The reply is a JSON object whose sessionIds property holds the ids as an array of
        // strings.
        string listed = await client.TextAsync("browser_list_sessions", new { });
        return JsonSerializer.Deserialize<string[]>(JsonDocument.Parse(listed).RootElement.GetProperty("sessionIds"))!;
    }

    [Fact]
    public async Task ServerListsItsToolsAndExitsCleanlyWhenTheClientLeaves()
    {
        // Uses its own server so that it can watch the process exit without affecting the shared
        // one.
        McpClient client = await McpServerFixture.StartServerAsync();

        // The names are sorted so the check does not depend on the order in which the server
        // registers its tools.
        var names = (await client.ListToolsAsync()).Select(tool => tool.Name).Order().ToArray();
        Assert.Equal(
        [
            "browser_back", "browser_click", "browser_close_session", "browser_evaluate", "browser_fill",
            "browser_forward", "browser_get_html", "browser_get_text", "browser_get_title", "browser_get_url",
            "browser_hover", "browser_list_links", "browser_list_sessions", "browser_navigate",
            "browser_open_session", "browser_press_key", "browser_reload", "browser_screenshot",
            "browser_select_option", "browser_wait_for_load_state", "browser_wait_for_selector",
            "browser_wait_for_url"
        ], names);

        await client.DisposeAsync();
        // Disposing the client ends the connection, and the server process must then exit by
        // itself with exit code 0.
        var completion = Assert.IsType<StdioClientCompletionDetails>(await client.Completion);
        Assert.Equal(0, completion.ExitCode);
    }

    [Fact]
    public async Task SessionsOpenWithTheirOwnViewportAndUserAgentAndClose()
    {
        string plain = await OpenAsync();
        string sized = await _server.Client.TextAsync("browser_open_session",
            new { viewportWidth = 400, viewportHeight = 300, userAgent = "HeadlessBrowserMcpTest/1.0" });

        // browser_evaluate returns the result as JSON, so this checks the user agent and the 400
        // by 300 viewport inside the page.
        Assert.Equal("[\"HeadlessBrowserMcpTest/1.0\",400,300]", await _server.Client.TextAsync("browser_evaluate",
            new { sessionId = sized, javascriptExpressionSnippet = "[navigator.userAgent, innerWidth, innerHeight]" }));
        Assert.Contains(plain, await ListAsync(_server.Client));
        Assert.Contains(sized, await ListAsync(_server.Client));

        Assert.Equal("closed", await _server.Client.TextAsync("browser_close_session", new { sessionId = plain }));
        Assert.DoesNotContain(plain, await ListAsync(_server.Client));

        // A closed id must produce an error result rather than throw, and closing one session must
        // leave the other open.
        CallToolResult unknown = await _server.Client.CallAsync("browser_get_url", new { sessionIdentifier = plain });
        Assert.True(unknown.IsError);
        Assert.Contains(sized, await ListAsync(_server.Client));
    }

    [Fact]
    public async Task ThirdSessionEvictsTheLeastRecentlyTouchedOne()
    {
        // The double underscore is the .NET configuration separator, so this sets
        // Browser:MaxSessions to 2 on a separate server, leaving the shared server's limit alone.
        await using McpClient client = await McpServerFixture.StartServerAsync(
            new Dictionary<string, string?> { ["Browser__MaxSessions"] = "2" });
        string first = await client.TextAsync("browser_open_session", new { });
        string second = await client.TextAsync("browser_open_session", new { });
        // Using the first session marks it as recently touched, which leaves the second session as
        // the least recently touched.
        await client.TextAsync("browser_get_url", new { sessionIdentifier = first });

        string third = await client.TextAsync("browser_open_session", new { });

        // The expected ids are sorted, so this passes only if the list comes back in that same
        // sorted order.
        Assert.Equal(new[] { first, third }.Order(), await ListAsync(client));
        // The evicted session is gone, so calls that use it return an error.
        Assert.True((await client.CallAsync("browser_get_url", new { sessionIdentifier = second })).IsError);
    }

    [Fact]
    public async Task NavigationFollowsLinksAndHistory()
    {
        // Both pages sit in the same temp directory, so the relative link on the first page
        // resolves to the second.
        string second = _server.Page("nav-second.html", "<title>Second</title><p>second</p>");
        string first = _server.Page("nav-first.html", "<title>First</title><a href=\"nav-second.html\">next</a>");
        string session = await OpenAsync();

        // browser_navigate returns the URL of the page it reached.
        Assert.Equal(first, await _server.Client.TextAsync("browser_navigate",
            new { sessionIdentifier = session, url = first, waitUntilKeyword = "domcontentloaded" }));
        Assert.Equal("First", await _server.Client.TextAsync("browser_get_title", new { sessionIdentifier = session }));
        // Clicking the link navigates the session, so browser_get_url then reports the second
        // page.
        await _server.Client.TextAsync("browser_click", new { sessionId = session, selector = "a" });
        Assert.Equal(second, await _server.Client.TextAsync("browser_get_url", new { sessionIdentifier = session }));
        Assert.Equal(first, await _server.Client.TextAsync("browser_back", new { sessionIdentifier = session }));
        Assert.Equal(second, await _server.Client.TextAsync("browser_forward", new { sessionIdentifier = session }));
        // Back, forward and reload each return the URL they end on, and reload stays on the second
        // page.
        Assert.Equal(second, await _server.Client.TextAsync("browser_reload", new { sessionIdentifier = session }));
    }

    [Fact]
    public async Task InteractionReachesThePageHandlers()
    {
        // Each element records its event in the page, so one evaluate call at the end can show
        // whether every handler ran.
        string page = _server.Page("interact.html", """
            <input id="name"><button id="greet" onclick="out.textContent = 'Hello ' + document.getElementById('name').value">greet</button>
            <p id="out"></p>
            <select id="pick"><option value="a">A</option><option value="b">B</option></select>
            <div id="hoverTarget" onmouseover="this.textContent = 'hovered'">hover me</div>
            <p id="keys"></p>
            <script>document.addEventListener('keydown', e => keys.textContent = e.key);</script>
            """);
        string session = await OpenAsync();
        await _server.Client.TextAsync("browser_navigate", new { sessionIdentifier = session, url = page });

        Assert.Equal("filled", await _server.Client.TextAsync("browser_fill",
            new { sessionId = session, selector = "#name", value = "Ada" }));
        // The click handler reads the input that was just filled, so the output becomes "Hello
        // Ada".
        await _server.Client.TextAsync("browser_click", new { sessionId = session, selector = "#greet" });
        Assert.Equal("selected", await _server.Client.TextAsync("browser_select_option",
            new { sessionId = session, selector = "#pick", literalValue = "b" }));
        Assert.Equal("hovered", await _server.Client.TextAsync("browser_hover",
            new { sessionId = session, selector = "#hoverTarget" }));
        // The keydown listener sits on the document, so a key press with no selector is enough to
        // reach it.
        Assert.Equal("pressed", await _server.Client.TextAsync("browser_press_key",
            new { sessionId = session, keyToken = "ArrowDown" }));

        Assert.Equal("[\"Hello Ada\",\"b\",\"hovered\",\"ArrowDown\"]", await _server.Client.TextAsync("browser_evaluate",
            new
            {
                sessionId = session,
                javascriptExpressionSnippet = "[out.textContent, pick.value, hoverTarget.textContent, keys.textContent]"
            }));
    }

    [Fact]
    public async Task ExtractionReadsTextHtmlLinksPixelsAndScripts()
    {
        string page = _server.Page("extract.html",
            "<html><head><title>Extract</title></head><body><p id=\"para\">Para <b>bold</b></p>" +
            "<a href=\"target.html\"> Target </a></body></html>");
        string session = await OpenAsync();
        await _server.Client.TextAsync("browser_navigate", new { sessionIdentifier = session, url = page });

        // With no selector, the text of the whole page is returned, the paragraph and the link are
        // separated by a blank line, and the spaces around the link text are dropped.
        Assert.Equal("Para bold\n\nTarget", await _server.Client.TextAsync("browser_get_text", new { sessionId = session }));
        Assert.Equal("Para bold", await _server.Client.TextAsync("browser_get_text",
            new { sessionId = session, selectorOrNull = "#para" }));
        Assert.Contains("<title>Extract</title>", await _server.Client.TextAsync("browser_get_html", new { sessionId = session }));
        // For a selector, the element's inner HTML is returned without its own tag.
        Assert.Equal("Para <b>bold</b>", await _server.Client.TextAsync("browser_get_html",
            new { sessionId = session, selectorOrNull = "#para" }));

        var link = Assert.Single(JsonDocument.Parse(
            await _server.Client.TextAsync("browser_list_links", new { sessionId = session })).RootElement.EnumerateArray());
        // The link's href comes back as an absolute URI resolved against the page's own URI.
        Assert.Equal(new Uri(new Uri(page), "target.html").AbsoluteUri, link.GetProperty("href").GetString());
        Assert.Equal("Target", link.GetProperty("text").GetString());

        CallToolResult shot = await _server.Client.CallAsync("browser_screenshot", new { sessionId = session });
        var image = Assert.IsType<ImageContentBlock>(Assert.Single(shot.Content));
        Assert.Equal("image/png", image.MimeType);
        // The image must start with the standard eight-byte PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A },
            image.DecodedData.ToArray().Take(8));

        // The title comes back as a JSON string, so it keeps its quotes.
        Assert.Equal("\"Extract\"", await _server.Client.TextAsync("browser_evaluate",
            new { sessionId = session, javascriptExpressionSnippet = "document.title" }));
    }

    [Fact]
    public async Task WaitsSeeLateElementsUrlsAndLoadStates()
    {
        // After 300 ms the script adds the #late element and sets the URL hash, so the waits below
        // must see changes that happen after navigation.
        string page = _server.Page("waits.html", """
            <p>waiting</p>
            <script>
              setTimeout(() => document.body.insertAdjacentHTML('beforeend', '<p id="late">late</p>'), 300);
              setTimeout(() => location.hash = 'done', 300);
            </script>
            """);
        string session = await OpenAsync();
        await _server.Client.TextAsync("browser_navigate", new { sessionIdentifier = session, url = page });

        Assert.Equal("visible", await _server.Client.TextAsync("browser_wait_for_selector",
            new { sessionId = session, cssSelector = "#late" }));
        // An element that never appears fails once its 300 ms timeout runs out, and the failure
        // comes back as an error result.
        CallToolResult missing = await _server.Client.CallAsync("browser_wait_for_selector",
            new { sessionId = session, cssSelector = "#never", timeoutMilliseconds = 300 });
        Assert.True(missing.IsError);

        // A plain substring match on the URL; this call succeeds only once the hash has been set
        // to done.
        Assert.Equal("url-seen", await _server.Client.TextAsync("browser_wait_for_url",
            new { sessionId = session, substringOrGlobPattern = "waits.html#done" }));
        // The temp directory's name is part of the file URL, so this substring matches too.
        Assert.Equal("url-seen", await _server.Client.TextAsync("browser_wait_for_url",
            new { sessionId = session, substringOrGlobPattern = Path.GetFileName(_server.Pages), timeoutMilliseconds = 2000 }));
        // A glob pattern, where the double star matches everything before the file name.
        Assert.Equal("url-seen", await _server.Client.TextAsync("browser_wait_for_url",
            new { sessionId = session, substringOrGlobPattern = "**/waits.html#done", timeoutMilliseconds = 2000 }));
        // browser_wait_for_load_state echoes back the state it waited for.
        Assert.Equal("networkidle", await _server.Client.TextAsync("browser_wait_for_load_state",
            new { sessionId = session, slug = "networkidle" }));
    }
}
