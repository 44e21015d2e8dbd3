/*
 * Wraps the EZD RP HTTP API: it gets a bearer token from the SSO host, caches it in _token, and
 * builds a new RestClient for each call that carries that token. Uploading a scan runs
 * UploadTokenPobierz, then UploadFile against the file repository host, then
 * DokumentSkanAktualizuj to link the stored file to a barcode. Calls that need the "sid" header
 * get it from UzytkownikPobierz, which caches it on the current token, so a new token forces a new
 * lookup. ParseResponse turns a failed status, an empty body or a JSON "error" member into an
 * EzdrpException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using RestSharp;
using RestSharp.Authenticators;
using Service.Ezdrp.Models;

namespace Service.Ezdrp
{
    public class EzdrpClient
    {
        /// <summary>
        /// Host prefixes that GetBaseUrl puts in front of ApiUrl, one each for the integrator API,
        /// the SSO token endpoint and the file repository.
        /// </summary>
        private const string UrlApi = "integrator-api.";

        private const string UrlSso = "sso-idp.";

        private const string UrlFile = "filerepo-api.";
        private const string PrefixIntegratorV1 = "/ezdrp/integrator/v1";

        private readonly ServiceOptions _connection;
        private readonly ILogger<EzdrpClient> _logger;
        /// <summary>
        /// Shared token state, replaced on each reconnect; it also holds the cached Sid, so a
        /// reconnect drops that Sid.
        /// </summary>
        private EzdrpToken? _token;

        /// <summary>
        /// Initializes a new instance of the <see cref="EzdrpClient"/>.
        /// </summary>
        /// <param name="logger">The logger instance to use.</param>
        /// <param name="connection">The EZD RP connection configuration.</param>
        public EzdrpClient(ILogger<EzdrpClient> logger, IOptions<ServiceOptions> connection)
        {
            this._connection = connection.Value;
            this._logger = logger;
        }

        protected string GetBaseUrl(string prefix)
        {
            return "https://" + prefix + this._connection.ApiUrl;
        }

        /// <summary>
        /// Get access token to use for next requests
        /// </summary>
        /// <returns>the access token or an empty string</returns>
        public async ValueTask<string> GetAccessToken()
        {
            // Reconnects when there is no token or its early expiry has passed, and passes on the
            // previous Uid so the new token request reuses it.
            if (_token == null || _token.HasExpired())
            {
                await Connect(_token?.Uid);
            }
            // Connect either sets _token or throws, so after a reconnect this returns the new
            // token.
            return _token?.AccessToken ?? string.Empty;
        }

        private JsonNode ParseResponse(RestResponse response)
        {
            _logger.LogDebug("Response to {resource} status {code} {description}", response.Request?.Resource, response.StatusCode, response.StatusDescription);

            // IsSuccessful also fails on transport errors such as timeouts, where no usable status
            // exists, while IsSuccessStatusCode tests the HTTP status alone.
            if (!response.IsSuccessful || !response.IsSuccessStatusCode)
            {
                throw new EzdrpException($"Request to {response.Request?.Resource} was unsuccessful status: {response.StatusCode} {response.StatusDescription}");
            }

            if (string.IsNullOrEmpty(response.Content))
            {
                throw new EzdrpException($"Request to {response.Request?.Resource} has no content");
            }

            var result = JsonNode.Parse(response.Content);
            // A 2xx body can still carry an "error" member; only JSON objects are checked, so an
            // array body passes through.
            if (result is JsonObject && result["error"] != null)
            {
                throw new EzdrpException($"Response from {response.Request?.Resource} returned error: {result["error"]}");
            }

            // JsonNode.Parse returns null for a body that is the literal null, which is rejected
            // here; malformed JSON throws from Parse itself.
            return result ?? throw new EzdrpException($"Response from {response.Request?.Resource} returned invalid json");
        }

        /// <summary>
        /// Does the connection process to authenticate with the EZD RP endpoint using clientId/clientSecret.
        /// </summary>
        /// <param name="uid">The UID including by SSO or token endpoint.</param>
        /// <returns>The usable JWT content token.</returns>
        private async ValueTask<EzdrpToken> Connect(string? uid = null)
        {
            // Guards direct callers as well, so a still-valid token is never replaced.
            if (_token != null && !_token.HasExpired())
            {
                _logger.LogDebug("Returning previous token that is valid till {expire}", _token.TokenExpires);
                return _token;
            }

            var url = GetBaseUrl(UrlSso);
            _logger.LogDebug("Connecting to {baseUrl}, Uid {uid}", url, uid);

            var restOptions = new RestClientOptions(url);
            using var restClient = new RestClient(restOptions);
            var request = new RestRequest("/connect/token");
            // Form fields come from the options' Generate(uid), and AddParameter on a POST sends
            // them as form body fields.
            var fields = _connection.Generate(uid);
            foreach ((var name, var value) in fields)
            {
                request.AddParameter(name, value);
            }
            var tokenResponse = await restClient.PostAsync(request);
            var content = ParseResponse(tokenResponse);

            // Expiry is set 300 seconds early so the token is renewed before the server rejects
            // it: an expires_in of 3600 gives a local expiry 3300 seconds from now, and an
            // expires_in of 300 or less gives a token that is already expired.
            var tokenExpires = DateTime.Now.AddSeconds((int)content["expires_in"] - 300);
            // The new token starts with an empty Sid, so the next UzytkownikPobierz call fetches
            // it again.
            _token = new EzdrpToken((string)content["access_token"], tokenExpires, uid);

            _logger.LogDebug("Connected to {baseUrl}, Uid {uid}, expires {expires}, created at {created}",
                url, uid ?? "null", tokenExpires, DateTime.Now);
            return _token;
        }

        /// <summary>
        /// Pobierz UploadToken. Funkcja testowa
        /// Pobiera token uploadu, który należy wykorzystać do wysłania pliku do repozytorium plików. Funkcja testowa.
        /// </summary>
        /// <returns> String token path</returns>
        public async ValueTask<string> UploadTokenPobierz()
        {
            // Each call builds a client with the current token, and the using disposes it once the
            // request ends.
            using var client = await GetClient(GetBaseUrl(UrlApi));
            var request = new RestRequest(PrefixIntegratorV1 + "/upload-token/pobierz");
            // The sid header is fetched after GetClient has ensured a valid token, so the lookup
            // runs with that token.
            request.AddHeader("sid", await UzytkownikPobierz());

            var response = await client.PostAsync(request);
            var content = ParseResponse(response);

            return (string)content["uploadToken"]!;
        }

        /// <summary>
        /// Pobierz UzytkownikPobierz, loads uzytkownik based on token
        /// </summary>
        /// <returns>The workstation id</returns>
        public async ValueTask<string> UzytkownikPobierz()
        {
            // Returns the Sid cached on the current token, which saves one request per call for as
            // long as the token lives.
            if (!string.IsNullOrEmpty(_token?.Sid))
            {
                return _token.Sid;
            }

            using var client = await GetClient(GetBaseUrl(UrlApi));
            var request = new RestRequest(PrefixIntegratorV1 + "/uzytkownik/pobierz");
            var response = await client.PostAsync(request);
            var content = ParseResponse(response);

            if (content["idStanowiska"] == null)
            {
                throw new EzdrpException("UzytkownikPobierz does not contain idStanowiska");
            }

            var result = (string)content["idStanowiska"];
            // Stores the result on the token that GetClient just ensured, so later calls skip the
            // lookup until the token is replaced.
            _token?.SetSid(result);

            return result;
        }

        /// <summary>
        /// Uploads a file to the EZD RP file storage and return it's status.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The uploaded file info.</returns>
        public async ValueTask<FileUpload> UploadFile(string uploadToken, string filePath)
        {
            // The finally deletes the local file whether the upload succeeds or throws, so the
            // caller's file is consumed by this call.
            try
            {
                if (!File.Exists(filePath))
                {
                    throw new ArgumentException("Missing file to upload", nameof(filePath), new FileNotFoundException(filePath));
                }

                using var client = await GetClient(GetBaseUrl(UrlFile));
                var request = new RestRequest("/api/Upload/file-upload");
                request.AddHeader("ftoken", uploadToken);
                request.AddFile("files", filePath);

                // ExecuteAsync deserializes the JSON array into response.Data; ParseResponse still
                // runs for its status and error checks, and its result is discarded.
                var response = await client.ExecuteAsync<List<FileUpload>>(request, Method.Post);
                ParseResponse(response);

                // Exactly one entry is expected because one file is sent; a null Data gives a null
                // count, which also fails this check.
                if (response.Data?.Count != 1)
                {
                    throw new EzdrpException($"FileUpload response has invalid count: {response.Data?.Count}");
                }

                return response.Data[0];
            }
            finally {
                if(File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }

        }

        /// <summary>
        /// Links an uploaded file to a barcode; unlike the other calls it reports failure by
        /// returning false instead of throwing.
        /// </summary>
        public async ValueTask<bool> DokumentSkanAktualizuj(string kodKreskowy, FileUpload fileUpload)
        {
            using var client = await GetClient(GetBaseUrl(UrlApi));

            var request = new RestRequest(PrefixIntegratorV1 + "/dokument-skan/aktualizuj");
            // Copies the storage index, name, checksum and size from the FileUpload that
            // UploadFile returned.
            var item = new DokumentKoduKreskowego
            {
                KodKreskowy = kodKreskowy,
                IdPlikStorage = fileUpload.Index,
                NazwaPliku = fileUpload.Name,
                CheckSum = fileUpload.Checksum,
                Size = fileUpload.Size,
            };
            var body = new DokumentSkanAktualizujRequest();

            body.DokumentyKoduKreskowego.Add(item);
            request.AddJsonBody(body);
            request.AddHeader("sid", await UzytkownikPobierz());

            var response = await client.PostAsync(request);
            _logger.LogDebug("Response to {resource} status {code} {description}", response.Request?.Resource, response.StatusCode, response.StatusDescription);

            return response.IsSuccessful && response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Awaits GetAccessToken first, so every client built here carries a current token, and
        /// building one may trigger a reconnect.
        /// </summary>
        protected async ValueTask<RestClient> GetClient(string baseUrl)
        {
            var restOptions = new RestClientOptions(baseUrl);

            restOptions.Authenticator = new JwtAuthenticator(await GetAccessToken());

            return new RestClient(restOptions);
        }
    }
}
