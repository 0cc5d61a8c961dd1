/*
 * Exposes read-only page tools that return text, HTML, link JSON, a PNG screenshot or a script
 * result. Each tool resolves the session id to its primary page through the session manager, and
 * each call looks the session up anew through RequireStoredSession, with nothing cached here.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using HeadlessBrowserMcp.Browser;
using Microsoft.Playwright;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace HeadlessBrowserMcp.Tools;

[McpServerToolType]
public sealed class ExtractionTools
{
    private readonly BrowserSessionManager _manager;

    public ExtractionTools(BrowserSessionManager manager)
    {
        _manager = manager;
    }

    private IPage PageSurface(string sessionId)
    {
        BrowserStoredSession session = _manager.RequireStoredSession(sessionId);
        return session.PrimaryPage;
    }

    [McpServerTool(Name = "browser_get_text")]
    public Task<string> GetText(string sessionId, string? selectorOrNull = null)
    {
        IPage page = PageSurface(sessionId);
        // A null, empty or whitespace-only selector falls back to the rendered text of the whole
        // body.
        if (!string.IsNullOrWhiteSpace(selectorOrNull))
        {
            return page.Locator(selectorOrNull).InnerTextAsync();
        }

        return page.InnerTextAsync("body");
    }

    [McpServerTool(Name = "browser_get_html")]
    public Task<string> GetHtml(string sessionId, string? selectorOrNull = null)
    {
        IPage page = PageSurface(sessionId);
        // With a selector, only the matched element's inner HTML is returned. Without one, the
        // full serialized document is returned.
        if (!string.IsNullOrWhiteSpace(selectorOrNull))
        {
            return page.InnerHTMLAsync(selectorOrNull);
        }

        return page.ContentAsync();
    }

    [McpServerTool(Name = "browser_list_links")]
    [Description("Return JSON anchors {href,text}.")]
    public Task<string> ListLinks(string sessionId)
    {
        // Runs in the page and serializes the result there, so the tool returns JSON text. Reading
        // href as the DOM property gives resolved absolute URLs, and a missing textContent becomes
        // an empty string.
        string harvestScript =
            "() => {\n" +
            "  const anchors = [...document.querySelectorAll('a')];\n" +
            "  const payload = anchors.map(node => ({\n" +
            "    href: node.href,\n" +
            "    text: (node.textContent ?? '').trim()\n" +
            "  }));\n" +
            "  return JSON.stringify(payload);\n" +
            "}";
        return PageSurface(sessionId).EvaluateAsync<string>(harvestScript);
    }

    [McpServerTool(Name = "browser_screenshot")]
    public async Task<CallToolResult> Screenshot(string sessionId, bool fullPage = false)
    {
        byte[] png = await PageSurface(sessionId).ScreenshotAsync(
                new PageScreenshotOptions
                {
                    Type = ScreenshotType.Png,
                    FullPage = fullPage
                })
            .ConfigureAwait(false);
        // The bytes go back as an image content block rather than as text.
        return new CallToolResult
        {
            Content =
            [
                ImageContentBlock.FromBytes(png, "image/png")
            ]
        };
    }

    [McpServerTool(Name = "browser_evaluate")]
    [Description("JS expression evaluated with Playwright.EvaluateAsync (wrap complex logic `(async ()=>{ ... })()`).")]
    public async Task<string> Evaluate(string sessionId, string javascriptExpressionSnippet)
    {
        JsonElement response = await PageSurface(sessionId)
            .EvaluateAsync<JsonElement>(javascriptExpressionSnippet)
            .ConfigureAwait(false);
        // Undefined and null results both become the string "null". Anything else is returned as
        // raw JSON, so "1+1" gives "2" and "document.title" gives a quoted string.
        return response.ValueKind == JsonValueKind.Undefined || response.ValueKind == JsonValueKind.Null
            ? "null"
            : response.GetRawText();
    }
}
