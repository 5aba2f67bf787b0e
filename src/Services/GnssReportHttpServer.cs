/*
 * Runs a small HTTP server on localhost that receives JSON posted from a browser page and passes
 * it to the WPF UI. Start creates the listener and launches ListenLoop on the thread pool, and
 * ListenLoop hands each accepted request to HandleRequest on its own task. HandleRequest checks
 * the Origin, answers CORS preflight and the status check, and for a reflect POST saves the body
 * to a file, reads FormType and invokes OnDataReceived on the UI dispatcher. Stop cancels the
 * token and stops the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BaselineSolver.Services
{
    /// <summary>
    /// GNSS測量計算書HTMLからのPOST受信用HTTPサーバー（ポート54320）
    /// 
    /// エンドポイント:
    ///   POST /api/reflect  - JSONデータを受信
    ///   GET  /api/status   - サーバー稼働確認
    /// </summary>
    public class GnssReportHttpServer : IDisposable
    {
        private const int PORT = 54320;
        /// <summary>
        /// The file sits in the application base directory and is overwritten by every reflect
        /// POST.
        /// </summary>
        private const string JSON_FILENAME = "gnss_report_input.json";

        private HttpListener? _listener;
        /// <summary>
        /// A fresh source is made on each Start, so a restart after Stop does not begin with a
        /// cancelled token.
        /// </summary>
        private CancellationTokenSource _cts = new();
        private Task? _task;

        /// <summary>受信時に呼ばれるコールバック (jsonString, formType)</summary>
        public Action<string, string>? OnDataReceived { get; set; }

        /// <summary>
        /// False before the first Start and after Stop, and Start uses it to avoid creating a
        /// second listener.
        /// </summary>
        public bool IsRunning => _listener?.IsListening == true;

        public void Start()
        {
            if (IsRunning) return;
            _listener = new HttpListener();
            // Only requests addressed to the localhost host on this port match the prefix.
            _listener.Prefixes.Add($"http://localhost:{PORT}/");
            _listener.Start();
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool so Start returns at once, and the token is captured
            // at this call.
            _task = Task.Run(() => ListenLoop(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling alone does not wake a pending GetContextAsync, so stopping the listener
            // makes that await fail with one of the exceptions the loop breaks on.
            _cts.Cancel();
            _listener?.Stop();
        }

        private async Task ListenLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener!.IsListening)
            {
                try
                {
                    var ctx = await _listener.GetContextAsync();
                    // Each request runs on its own task, so a slow handler does not hold up
                    // accepting the next connection.
                    _ = Task.Run(() => HandleRequest(ctx));
                }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                catch { /* continue */ }
            }
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            var req  = ctx.Request;
            var resp = ctx.Response;

            // CORS ヘッダー（ローカルHTML実行用）: only a local file page (Origin "null") or a
            // localhost page may post; a page of any other site is refused.
            string? origin = req.Headers["Origin"];
            if (origin != null && origin != "null" && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback))
            {
                Write(resp, 403, "{\"result\":\"forbidden\"}");
                return;
            }
            // Echoes the accepted origin, or "null" when the request sent none.
            resp.Headers.Add("Access-Control-Allow-Origin", origin ?? "null");
            resp.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            resp.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

            // Preflight gets 204 with no body, after the CORS headers are set and before any
            // routing.
            if (req.HttpMethod == "OPTIONS")
            {
                resp.StatusCode = 204;
                resp.Close();
                return;
            }

            // GET /api/status
            if (req.HttpMethod == "GET" && req.Url?.AbsolutePath == "/api/status")
            {
                Write(resp, 200, $"{{\"status\":\"ok\",\"port\":{PORT}}}");
                return;
            }

            // POST /api/reflect
            if (req.HttpMethod == "POST" && req.Url?.AbsolutePath == "/api/reflect")
            {
                try
                {
                    using var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
                    string body = reader.ReadToEnd();

                    // JSONファイルを一時保存
                    string tmpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, JSON_FILENAME);
                    // The body is saved before any parsing, so even text that is not JSON is
                    // written, and a write failure falls to the 500 branch.
                    File.WriteAllText(tmpPath, body, Encoding.UTF8);

                    // FormType取得（all / obs / det）
                    string formType = "all";
                    // A parse error, or a FormType that is not a string, is swallowed and leaves
                    // formType as "all".
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("FormType", out var ft))
                            formType = ft.GetString() ?? "all";
                    }
                    catch { }

                    // UIスレッドで受信処理を実行
                    Application.Current?.Dispatcher.Invoke(() =>
                        OnDataReceived?.Invoke(body, formType));

                    Write(resp, 200, "{\"result\":\"ok\",\"message\":\"データを受信しました\"}");
                }
                catch (Exception ex)
                {
                    // Encoding escapes quotes and control characters so the message stays a valid
                    // JSON string.
                    string message = JsonEncodedText.Encode(ex.Message ?? string.Empty).ToString();
                    Write(resp, 500, $"{{\"result\":\"error\",\"message\":\"{message}\"}}");
                }
                return;
            }

            // 404
            Write(resp, 404, "{\"result\":\"not found\"}");
        }

        private static void Write(HttpListenerResponse resp, int statusCode, string json)
        {
            resp.StatusCode    = statusCode;
            resp.ContentType   = "application/json; charset=utf-8";
            var bytes          = Encoding.UTF8.GetBytes(json);
            resp.ContentLength64 = bytes.Length;
            // The response is closed even if writing the body throws.
            try { resp.OutputStream.Write(bytes, 0, bytes.Length); }
            finally { resp.Close(); }
        }

        /// <summary>
        /// Disposing only stops the server.
        /// </summary>
        public void Dispose() => Stop();
    }
}
