// Stand-in for the servers that the library reaches, on 127.0.0.1 only (stubs/start points their names here):
// - the web service, HTTP on port 80: every request is recorded in received.log; its licence server always refuses;
// - the download server, HTTPS on port 443: the update is the library as built in src/;
// - the BattlEye master, UDP on ports 2344 and 2324: answers the reason that be-bans.txt lists for a GUID.
// Run it from its own folder, where bans.txt, be-bans.txt and the certificate are.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options =>
{
    options.Listen(IPAddress.Loopback, 80);
    options.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile("downloads.example.crt", "downloads.example.key")));
});
var app = builder.Build();

var receivedLock = new object();
app.Use(async (context, next) =>
{
    var request = context.Request;
    var line = new StringBuilder(string.Format("{0} {1}{2}", request.Method, request.Path, request.QueryString));
    foreach (var header in request.Headers)
    {
        line.AppendFormat(" {0}={1}", header.Key, header.Value);
    }
    if (request.HasFormContentType)
    {
        foreach (var field in await request.ReadFormAsync())
        {
            line.AppendFormat(" {0}={1}", field.Key, field.Value);
        }
    }
    lock (receivedLock)
    {
        File.AppendAllText("received.log", line.Append('\n').ToString());
    }
    await next();
});

app.MapPost("/starts.php", () => "License was not found");
app.MapGet("/bans.php", () => File.ReadAllText("bans.txt"));
app.MapPost("/RemoteLog.php", () => "");
app.MapPost("/report_log.php", () => "");
app.MapGet("/report_uid.php", () => "");
app.MapGet("/{file:regex(^updatearmalog(_x64)?\\.dll$)}", () => Results.File(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "BravoZa.dll")), "application/octet-stream"));

foreach (var port in new[] { 2344, 2324 })
{
    var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    _ = Task.Run(async () =>
    {
        while (true)
        {
            var received = await udpClient.ReceiveAsync();
            var request = received.Buffer;
            if (request.Length < 5 || request[4] != 1)
            {
                continue;
            }
            var guid = Encoding.ASCII.GetString(request, 5, request.Length - 5);
            var ban = File.ReadLines("be-bans.txt").Select(l => l.Trim().Split(' ', 2)).FirstOrDefault(p => p.Length == 2 && p[0] == guid);
            var answer = request.Take(4).Concat(Encoding.ASCII.GetBytes(ban == null ? "" : ban[1])).ToArray();
            await udpClient.SendAsync(answer, answer.Length, received.RemoteEndPoint);
        }
    });
}

app.Run();
