// Stand-in for the cell and its identity service, so that ClientGate runs end to end on one
// machine. It is not the cell: everything is kept in memory for as long as it runs, one person is
// signed in at once, and only the routes the program's readers and writers call are answered.
using System.Security.Cryptography;
using System.Text;
using Stubs;

var app = WebApplication.CreateBuilder(args).Build();
Cell.TenantId = Guid.Parse(app.Configuration["Tenant:Id"]!);
Cell.TenantKey = app.Configuration["Tenant:Key"]!;
Identity.Map(app);
app.Use(Cell.Gate);
Context.Map(app);
Ledger.Map(app);
Masters.Map(app);
Inventory.Map(app);
Purchases.Map(app);
Sales.Map(app);
Arap.Map(app);
Files.Map(app);
People.Map(app);
Boms.Map(app);
app.Run();

namespace Stubs
{
    /// <summary>A refusal: the gate answers it as problem+json with its code.</summary>
    public sealed class Refusal(int status, string code) : Exception(code)
    {
        public int Status => status;
    }

    /// <summary>Stand-in: what every cell route shares — the bearer and tenant check, one request
    /// at a time, the first successful answer kept for each idempotency key, and refusals as
    /// problem+json (a refused request leaves no stock movement behind).</summary>
    public static class Cell
    {
        public static Guid TenantId;
        public static string TenantKey = "";
        /// <summary>The signed-in person's tenant subject, set for the request being answered.</summary>
        public static string Actor = "";
        static readonly SemaphoreSlim Turn = new(1, 1);
        static readonly Dictionary<string, (int Status, string? Type, byte[] Body)> Replies = [];

        public static DateTimeOffset Now => DateTimeOffset.Now;
        public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

        public static string ActorOf(string subject, string kind = "tenant") =>
            kind + ":oidc-sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(subject)));

        public static IResult Fail(int status, string code) =>
            Results.Problem(code.Replace('_', ' '), statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });

        public static T Need<T>(T? value, string code, int status = 404) where T : class => value ?? throw new Refusal(status, code);

        public static T Need<T>(T? value, string code, int status = 404) where T : struct => value ?? throw new Refusal(status, code);

        public static void Check(bool holds, string code, int status = 422)
        {
            if (!holds) throw new Refusal(status, code);
        }

        public static async Task Gate(HttpContext http, RequestDelegate next)
        {
            if (!http.Request.Path.StartsWithSegments("/api")) { await next(http); return; }
            var bearer = http.Request.Headers.Authorization.ToString();
            var actor = bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? Identity.ActorOf(bearer[7..]) : null;
            if (actor is null) { await Fail(401, "token_invalid").ExecuteAsync(http); return; }
            if (http.Request.Headers["X-Tenant-Id"] != TenantId.ToString("D"))
            { await Fail(403, "tenant_access_denied").ExecuteAsync(http); return; }
            await Turn.WaitAsync();
            try
            {
                Actor = actor;
                var key = http.Request.Headers["Idempotency-Key"].ToString();
                if (Replies.TryGetValue(key, out var first))
                {
                    http.Response.StatusCode = first.Status;
                    http.Response.ContentType = first.Type;
                    await http.Response.Body.WriteAsync(first.Body);
                    return;
                }
                var real = http.Response.Body;
                using var buffer = new MemoryStream();
                http.Response.Body = buffer;
                var mark = Inventory.Movements.Count;
                try { await next(http); }
                catch (Refusal refusal)
                {
                    Inventory.Undo(mark);
                    await Fail(refusal.Status, refusal.Message).ExecuteAsync(http);
                }
                finally { http.Response.Body = real; }
                if (key.Length > 0 && http.Response.StatusCode < 300) Replies[key] = (http.Response.StatusCode, http.Response.ContentType, buffer.ToArray());
                await real.WriteAsync(buffer.ToArray());
            }
            finally { Turn.Release(); }
        }

        /// <summary>One page of rows after the row whose id is the cursor.</summary>
        public static (List<T> Rows, string? Next) Page<T>(IEnumerable<T> rows, int limit, string? after, Func<T, Guid> id)
        {
            var all = rows.ToList();
            var start = after is null ? 0 : all.FindIndex(row => id(row).ToString("D") == after) + 1;
            var page = all.Skip(start).Take(limit <= 0 ? 50 : limit).ToList();
            return (page, start + page.Count < all.Count && page.Count > 0 ? id(page[^1]).ToString("D") : null);
        }

        /// <summary>GST on a taxable value: half each CGST and SGST within the state, IGST to another.</summary>
        public static (long Cgst, long Sgst, long Igst) Gst(long taxable, int rateBp, string? split)
        {
            var tax = (long)Math.Round(taxable * rateBp / 10000m, MidpointRounding.AwayFromZero);
            return split switch
            {
                "intra" => (tax / 2, tax - tax / 2, 0),
                "inter" => (0, 0, tax),
                _ => (0, 0, 0),
            };
        }

        public static long Minor(decimal value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);
    }
}
