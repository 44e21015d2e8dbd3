// Stand-in for the EZD RP servers: the sign-in (sso-idp.), the integrator (integrator-api.) and the
// file repository (filerepo-api.), with only the calls that Service.Ezdrp.EzdrpClient makes. It keeps
// its tokens in memory and the files it receives under the storage folder given on its command line.
// Usage: EzdrpStub <storage folder> <port> <certificate.pfx>
using System.Collections.Concurrent;
using System.Security.Cryptography;

if (args.Length != 3) {
  Console.Error.WriteLine("Usage: EzdrpStub <storage folder> <port> <certificate.pfx>");
  return 1;
}

var storage = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Path.Combine(storage, "files"));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.ListenLocalhost(int.Parse(args[1]), listen => listen.UseHttps(args[2])));
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();

const int ExpiresIn = 3600;
// access token -> signed-in identity (pid/aki) and expiry; identity -> workstation id;
// upload token -> identity, removed when spent; file index -> stored file.
var tokens = new ConcurrentDictionary<string, (string Identity, DateTime Expires)>();
var workstations = new ConcurrentDictionary<string, string>();
var uploadTokens = new ConcurrentDictionary<string, string>();
var files = new ConcurrentDictionary<string, StoredFile>();

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

IResult Error(string error, int status = 400) => Results.Json(new { error }, statusCode: status);

// The identity behind a valid bearer token, or null.
string? Identity(HttpRequest request) {
  var header = request.Headers.Authorization.ToString();
  return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var token) &&
         token.Expires > DateTime.UtcNow
             ? token.Identity
             : null;
}

bool HasWorkstation(HttpRequest request, string identity) =>
    workstations.TryGetValue(identity, out var sid) && request.Headers["sid"] == sid;

app.MapPost("/connect/token", async (HttpRequest request) => {
  var form = await request.ReadFormAsync();
  var missing = new[] { "client_id", "grant_type", "scope", "pid", "aki", "rt", "akh" }
      .FirstOrDefault(name => string.IsNullOrEmpty(form[name]));
  if (missing != null)
    return Results.Json(new { error = "invalid_request", error_description = missing + " is missing" });

  var accessToken = NewToken();
  tokens[accessToken] = (form["pid"] + "/" + form["aki"], DateTime.UtcNow.AddSeconds(ExpiresIn));
  return Results.Json(new { access_token = accessToken, expires_in = ExpiresIn, token_type = "Bearer" });
});

app.MapPost("/ezdrp/integrator/v1/uzytkownik/pobierz", (HttpRequest request) => {
  var identity = Identity(request);
  if (identity == null)
    return Results.Unauthorized();
  return Results.Json(new { idStanowiska = workstations.GetOrAdd(identity, _ => Guid.NewGuid().ToString()) });
});

app.MapPost("/ezdrp/integrator/v1/upload-token/pobierz", (HttpRequest request) => {
  var identity = Identity(request);
  if (identity == null)
    return Results.Unauthorized();
  if (!HasWorkstation(request, identity))
    return Error("invalid sid", 403);

  var uploadToken = NewToken();
  uploadTokens[uploadToken] = identity;
  return Results.Json(new { uploadToken });
});

app.MapPost("/api/Upload/file-upload", async (HttpRequest request) => {
  if (Identity(request) == null)
    return Results.Unauthorized();
  if (!uploadTokens.TryRemove(request.Headers["ftoken"].ToString(), out _))
    return Error("invalid or spent ftoken", 403);
  var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("files") : null;
  if (file == null)
    return Error("missing files");

  var index = Guid.NewGuid().ToString("N");
  var path = Path.Combine(storage, "files", index);
  await using (var stream = File.Create(path))
    await file.CopyToAsync(stream);
  var stored = new StoredFile(Path.GetFileName(file.FileName),
                              Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))),
                              (int)file.Length);
  files[index] = stored;
  return Results.Json(new[] { new { index, name = stored.Name, checksum = stored.Checksum, size = stored.Size } });
});

app.MapPost("/ezdrp/integrator/v1/dokument-skan/aktualizuj", (HttpRequest request, ScanUpdate body) => {
  var identity = Identity(request);
  if (identity == null)
    return Results.Unauthorized();
  if (!HasWorkstation(request, identity))
    return Error("invalid sid", 403);

  // A barcode or file name is used as a folder or file name, so it must be a plain one.
  static bool IsPlainName(string name) =>
      !string.IsNullOrEmpty(name) && name != "." && name != ".." && Path.GetFileName(name) == name;
  foreach (var document in body.DokumentyKoduKreskowego) {
    if (!IsPlainName(document.KodKreskowy) || !IsPlainName(document.NazwaPliku))
      return Error("invalid kodKreskowy or nazwaPliku");
    if (!files.TryGetValue(document.IdPlikStorage, out var stored))
      return Error("unknown idPlikStorage " + document.IdPlikStorage);
    if (stored.Checksum != document.CheckSum || stored.Size != document.Size)
      return Error("checkSum or size does not match idPlikStorage " + document.IdPlikStorage);
  }

  foreach (var document in body.DokumentyKoduKreskowego) {
    var folder = Path.Combine(storage, "documents", document.KodKreskowy);
    Directory.CreateDirectory(folder);
    File.Copy(Path.Combine(storage, "files", document.IdPlikStorage),
              Path.Combine(folder, document.NazwaPliku), true);
    app.Logger.LogInformation("{file} ({index}) attached to document {barcode} from {source}",
                              document.NazwaPliku, document.IdPlikStorage, document.KodKreskowy, body.Zrodlo);
  }
  return Results.Json(new { count = body.DokumentyKoduKreskowego.Count });
});

app.Run();
return 0;

record StoredFile(string Name, string Checksum, int Size);

record ScanDocument(string KodKreskowy, string IdPlikStorage, string CheckSum, int Size, string NazwaPliku);

record ScanUpdate(string Zrodlo, List<ScanDocument> DokumentyKoduKreskowego);
