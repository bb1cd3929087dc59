using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelvoLin.Cpm;

/// <summary>
/// เชื่อม MCP อย่างเดียว — plugin เป็น transmitter เท่านั้น
/// ยิง Streamable-HTTP ไปยังลิงก์ MCP ที่ตั้งไว้ในหน้าตั้งค่า
/// </summary>
public static class Mcp
{
    /// <summary>
    /// One shared client for every call; the 90-second timeout bounds how long the synchronous
    /// caller in Call can block.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    public static bool Ready => Settings.Link.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>เรียก MCP tool แล้วคืนข้อความผล — args คือ JSON ของ arguments</summary>
    public static string Call(string tool, string argsJson)
    {
        var link = Settings.Link;
        // The link is read once before this check, so the request goes to the same value that
        // passed it.
        if (!Ready) throw new InvalidOperationException("ยังไม่ได้ตั้งลิงก์ MCP — แท็บ WelvoLin → ตั้งค่า");
        // The tool name is JSON-escaped, but argsJson is spliced in raw and must already be a
        // valid JSON object; a blank value becomes an empty object.
        var body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\","
                 + "\"params\":{\"name\":" + JsonSerializer.Serialize(tool)
                 + ",\"arguments\":" + (string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson) + "}}";
        // Runs the async send on the thread pool and blocks on it, so the calling thread never has
        // to resume an awaited continuation itself.
        var (status, raw) = Task.Run(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, link)
            { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
            using var res = await Http.SendAsync(req).ConfigureAwait(false);
            return ((int)res.StatusCode, await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        }).GetAwaiter().GetResult();

        // บางเซิร์ฟเวอร์คืน SSE ("event: ...\ndata: {...}") — ดึง JSON จากบรรทัด data
        var payload = raw.TrimStart();
        // For an event-stream reply, the text after each event's "data:" lines is joined, so a JSON
        // body split over several data lines is put back together. The result comes in the last
        // event; notifications and progress events streamed before it are passed over.
        if (payload.StartsWith("event:") || payload.StartsWith("data:"))
            payload = payload.Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ev => string.Concat(ev.Split('\n').Where(l => l.StartsWith("data:")).Select(l => l[5..].Trim())))
                .LastOrDefault(d => d.Length > 0) ?? "";

        JsonDocument doc;
        // Any reply that isn't JSON, such as an HTML error page, is reported with its HTTP status
        // instead of a parse error.
        try { doc = JsonDocument.Parse(payload); }
        catch (JsonException)
        {
            throw new InvalidOperationException($"เซิร์ฟเวอร์ตอบ {status} — ตรวจลิงก์ MCP ในหน้าตั้งค่า");
        }
        using (doc)
        {
            var root = doc.RootElement;
            // A JSON-RPC error object wins over any result; without a message field a fixed text
            // is used.
            if (root.TryGetProperty("error", out var err))
                throw new InvalidOperationException(err.TryGetProperty("message", out var em) ? em.GetString() : "เซิร์ฟเวอร์ตอบผิดพลาด");
            if (!root.TryGetProperty("result", out var result))
                throw new InvalidOperationException($"เซิร์ฟเวอร์ตอบ {status}");
            var sb = new StringBuilder();
            if (result.TryGetProperty("content", out var content))
                foreach (var part in content.EnumerateArray())
                    if (part.TryGetProperty("text", out var t)) sb.Append(t.GetString());
            // A tool-level failure still arrives as a result, so isError is checked after the text
            // parts are gathered and that text becomes the exception message.
            if (result.TryGetProperty("isError", out var isErr) && isErr.ValueKind == JsonValueKind.True)
                throw new InvalidOperationException(sb.ToString());
            return sb.ToString();
        }
    }
}
