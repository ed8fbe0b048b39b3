// Stand-in for the outside servers FenviBex PDV talks to: one ASP.NET Core program on 127.0.0.1
// (PDV_STUB_URL, default http://127.0.0.1:5090) whose data are plain JSON files in PDV_STUB_DATA
// (default ./stub-data). Each area maps its own endpoints from its own file.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("PDV_STUB_URL") ?? "http://127.0.0.1:5090");
builder.Services.AddSignalR();
var app = builder.Build();
var dataFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("PDV_STUB_DATA") ?? "stub-data");
Directory.CreateDirectory(dataFolder);
app.MapBackOffice(dataFolder);
app.MapDelivery(dataFolder);

app.MapSefaz(dataFolder);
app.StartSmtp(dataFolder);
app.Run();
