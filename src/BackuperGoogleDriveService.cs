/*
 * Connects a backup destination to Google Drive and carries out the Drive work a backup needs.
 * Sign-in opens the browser and waits on a loopback listener for the redirect. It then exchanges
 * the code with a PKCE verifier and stores the refresh token, protected, in one settings value
 * keyed by destination Id. Each public operation first turns that refresh token into a fresh
 * access token and then makes blocking REST calls through Send. Send turns every refused answer
 * into an InvalidOperationException with a message that can be shown. Uploads find or create a
 * folder per backup, then a new folder per run, and mirror the local run folder into it; rotation
 * deletes the oldest run folders.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Toolbox
{
    /// <summary>
    /// Google Drive destination: a loopback sign-in (code flow with PKCE) and the few Drive v3 REST
    /// calls a backup needs. Every call starts from the refresh token stored for the destination,
    /// so nothing but that token is kept between runs. Addresses come from settings, so runs and
    /// tests can point them at this machine.
    /// </summary>
    internal static class BackuperGoogleDriveService
    {
        /// <summary>
        /// Toolbox's own installed-app client. Such an id is public by design: PKCE, not a secret,
        /// protects the code exchange.
        /// </summary>
        private const string BuiltInClientId = "toolbox-backuper.apps.googleusercontent.com";
        /// <summary>
        /// Shared by validation and GetAccessToken, so both report a missing sign-in in the same
        /// words.
        /// </summary>
        private const string NotSignedInMessage = "Not signed in to Google Drive: click Connect in the destination.";
        private const string FolderMimeType = "application/vnd.google-apps.folder";
        /// <summary>
        /// WaitForRedirectAsync's timeout message names 5 minutes, so the two must change together.
        /// </summary>
        private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Long enough for one large file; a stalled server still ends the run eventually.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        /// <summary>
        /// Returned by both connect paths; the caller keeps the Id as the destination's folder and
        /// shows the Name.
        /// </summary>
        internal sealed class GoogleDriveFolderSelection
        {
            internal string Id { get; set; }
            internal string Name { get; set; }
        }

        /// <summary>
        /// Returns an empty string when nothing is wrong, or else only the first problem in this
        /// order: folder, credentials file, stored token. requireToken false lets a destination be
        /// checked before anyone has signed in.
        /// </summary>
        internal static string ValidateConfiguration(BackuperDestination destination, bool requireToken)
        {
            if (string.IsNullOrWhiteSpace(GetFolderId(destination)))
            {
                return "Click Connect to choose the Google Drive folder for this destination.";
            }

            if (IsAdvanced(destination) && ReadCredentials(destination.ClientPath) == null)
            {
                return "The OAuth credentials JSON could not be read (a Desktop app client is needed):\r\n" + destination.ClientPath;
            }

            if (requireToken && string.IsNullOrEmpty(LoadRefreshToken(destination.Id)))
            {
                return NotSignedInMessage;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uploads and deletes a probe in the folder, so a pass proves the token, the folder and
        /// write access together.
        /// </summary>
        internal static BackuperDestinationTestResult TestDestination(BackuperDestination destination, CancellationToken token)
        {
            // Same checks as a run, including the stored token, so an untested sign-in fails here
            // with the usual message.
            string problem = ValidateConfiguration(destination, true);
            if (problem.Length > 0)
            {
                return new BackuperDestinationTestResult { Message = problem };
            }

            try
            {
                string accessToken = GetAccessToken(destination, token);
                using (MemoryStream probe = new MemoryStream(Encoding.UTF8.GetBytes("Toolbox Backuper test")))
                {
                    // A random name keeps repeated or parallel tests from finding or deleting each
                    // other's probes.
                    string probeId = UploadFile(accessToken, GetFolderId(destination), ".toolbox-backuper-test-" + Guid.NewGuid().ToString("N"), probe, token);
                    Send(HttpMethod.Delete, DriveAddress("/drive/v3/files/" + Uri.EscapeDataString(probeId)), accessToken, null, false, token);
                }

                return new BackuperDestinationTestResult { Succeeded = true, Message = "Drive folder is writable." };
            }
            catch (Exception exception)
            {
                // Every failure, including a refused request or a lost connection, becomes a
                // failed result instead of an exception.
                return new BackuperDestinationTestResult { Message = exception.Message };
            }
        }

        /// <summary>
        /// The run folder is always created new, so a retried run never mixes into an older one.
        /// </summary>
        internal static string UploadRun(BackuperDestination destination, string localRunPath, string safeName, string runName, CancellationToken token)
        {
            string accessToken = GetAccessToken(destination, token);
            // The per-backup folder is reused across runs, and only the run folder below it is
            // created each time.
            string backupFolderId = FindOrCreateFolder(accessToken, GetFolderId(destination), safeName, token);
            UploadFolder(accessToken, localRunPath, CreateFolder(accessToken, backupFolderId, runName, token), token);
            // The returned text is a display path built from Endpoint and the names, not a Drive
            // address.
            return "Google Drive/" + destination.Endpoint + "/" + safeName + "/" + runName;
        }

        /// <summary>
        /// Run names sort by time (backup-yyyyMMdd-HHmmss), so the name order is the age order.
        /// Deleting a Drive folder deletes its contents too.
        /// </summary>
        internal static void RotateOldRuns(BackuperDestination destination, string safeName, int retentionCount, CancellationToken token)
        {
            string accessToken = GetAccessToken(destination, token);
            // If several folders have the same name, only the first one listed is rotated.
            DriveFile backupFolder = ListFolders(accessToken, GetFolderId(destination), safeName, token).FirstOrDefault();
            if (backupFolder == null)
            {
                return;
            }

            // Only folders whose names start with "backup-" are counted, so other folders in the
            // backup folder are never deleted.
            IEnumerable<DriveFile> oldRuns = ListFolders(accessToken, backupFolder.Id, null, token)
                .Where(delegate(DriveFile item) { return item.Name.StartsWith("backup-", StringComparison.OrdinalIgnoreCase); })
                .OrderByDescending(delegate(DriveFile item) { return item.Name; }, StringComparer.Ordinal)
                .Skip(Math.Max(1, Math.Min(999, retentionCount)));
            foreach (DriveFile oldRun in oldRuns)
            {
                Send(HttpMethod.Delete, DriveAddress("/drive/v3/files/" + Uri.EscapeDataString(oldRun.Id)), accessToken, null, false, token);
            }
        }

        /// <summary>
        /// Simple mode: the browser shows Google's sign-in and Drive folder picker, and the
        /// redirect brings back the picked folder with the code.
        /// </summary>
        internal static async Task<GoogleDriveFolderSelection> ConnectAndChooseFolderAsync(BackuperDestination destination, CancellationToken token)
        {
            OAuthClient client = GetClient(destination, false);
            NameValueCollection answer = await SignInAsync(destination, client, token).ConfigureAwait(false);
            // Missing query keys come back as null from NameValueCollection, so either value can
            // be null.
            return new GoogleDriveFolderSelection { Id = answer["folder_id"], Name = answer["folder_name"] };
        }

        /// <summary>
        /// Advanced mode: the user's own OAuth client, then the typed folder ID when it names a
        /// folder, else the folder named in Endpoint at the top of My Drive, found or created.
        /// </summary>
        internal static async Task<GoogleDriveFolderSelection> ConnectAdvancedAsync(BackuperDestination destination, CancellationToken token)
        {
            OAuthClient client = GetClient(destination, true);
            await SignInAsync(destination, client, token).ConfigureAwait(false);
            // Task.Run keeps the blocking Drive calls off the caller's thread.
            return await Task.Run(delegate
            {
                string accessToken = GetAccessToken(destination, token);
                string typedId = GetFolderId(destination);
                if (typedId.Length > 0)
                {
                    // allowNotFound makes an unknown ID give null, and a typed ID that is not a
                    // folder is also passed over, so both fall back to the name in Endpoint.
                    DriveFile folder = ParseDriveFile(Send(HttpMethod.Get, DriveAddress("/drive/v3/files/" + Uri.EscapeDataString(typedId) + "?fields=id,name,mimeType"), accessToken, null, true, token));
                    if (folder != null && folder.MimeType == FolderMimeType)
                    {
                        return new GoogleDriveFolderSelection { Id = folder.Id, Name = folder.Name };
                    }
                }

                string name = (destination.Endpoint ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    throw new InvalidOperationException("Enter a Drive folder name, or the ID of an existing folder.");
                }

                // "root" is the Drive alias for the top of My Drive.
                return new GoogleDriveFolderSelection { Id = FindOrCreateFolder(accessToken, "root", name, token), Name = name };
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Listens on a free loopback port, opens the browser at the authorization address and
        /// waits for the redirect; then exchanges the code and stores the refresh token under the
        /// destination's Id.
        /// </summary>
        private static async Task<NameValueCollection> SignInAsync(BackuperDestination destination, OAuthClient client, CancellationToken token)
        {
            // 32 random bytes give a 43-character base64url verifier, the shortest length PKCE
            // accepts; the 16-byte state gives 22 characters.
            string verifier = CreateRandomText(32);
            string state = CreateRandomText(16);
            // The free port is picked first, because the redirect address has to be known before
            // the authorization address is built.
            string redirectUri = "http://127.0.0.1:" + FindFreePort().ToString() + "/";
            string challenge;
            using (SHA256 sha = SHA256.Create())
            {
                // S256 challenge: base64url of the SHA-256 of the verifier's ASCII bytes; only the
                // verifier, sent later, proves this request.
                challenge = ToBase64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(redirectUri);
                // Listening starts before the browser opens, so a fast redirect cannot arrive
                // before anyone is listening.
                listener.Start();
                string address = client.AuthUri + (client.AuthUri.Contains("?") ? "&" : "?") + FormEncode(new Dictionary<string, string>
                {
                    { "client_id", client.ClientId },
                    { "redirect_uri", redirectUri },
                    { "response_type", "code" },
                    { "scope", "https://www.googleapis.com/auth/drive.file" },
                    { "state", state },
                    { "code_challenge", challenge },
                    { "code_challenge_method", "S256" },
                    { "access_type", "offline" },
                    { "prompt", "consent" }
                });
                try
                {
                    ShellLauncher.Open(address);
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException("The browser could not be opened for the Google sign-in: " + exception.Message);
                }

                NameValueCollection answer = await WaitForRedirectAsync(listener, token).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(answer["error"]))
                {
                    throw new InvalidOperationException("Google sign-in was not completed: " + answer["error"]);
                }

                // A state that differs from this request's state rejects answers meant for another
                // sign-in.
                if (answer["state"] != state || string.IsNullOrEmpty(answer["code"]))
                {
                    throw new InvalidOperationException("The Google sign-in answer did not belong to this request.");
                }

                TokenResponse tokens = await Task.Run(delegate
                {
                    // The same redirect address must be sent again, with the verifier that matches
                    // the challenge.
                    return RequestToken(client, new Dictionary<string, string>
                    {
                        { "grant_type", "authorization_code" },
                        { "code", answer["code"] },
                        { "redirect_uri", redirectUri },
                        { "code_verifier", verifier }
                    }, token);
                }, token).ConfigureAwait(false);
                if (string.IsNullOrEmpty(tokens.RefreshToken))
                {
                    throw new InvalidOperationException("Google returned no refresh token, so backups could not sign in later.");
                }

                Dictionary<string, string> stored = LoadTokens();
                // Only the refresh token is stored, protected by BackuperSecretStore, and a new
                // sign-in replaces the token stored for the same destination.
                stored[destination.Id] = BackuperSecretStore.Protect(tokens.RefreshToken);
                Properties.Settings.Default.BackuperGoogleDriveTokens = BackuperService.Serialize(stored);
                return answer;
            }
        }

        /// <summary>
        /// Requests without a code or an error (a favicon, say) get a 404 and the wait goes on.
        /// </summary>
        private static async Task<NameValueCollection> WaitForRedirectAsync(HttpListener listener, CancellationToken token)
        {
            // The delay shares the caller's token, so cancelling ends the wait as well.
            Task timeout = Task.Delay(SignInTimeout, token);
            while (true)
            {
                Task<HttpListenerContext> next = listener.GetContextAsync();
                if (await Task.WhenAny(next, timeout).ConfigureAwait(false) != next)
                {
                    // If the delay ended because of cancellation, this throws
                    // OperationCanceledException; only a real timeout reaches the
                    // TimeoutException.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("No answer came from the Google sign-in in the browser within 5 minutes.");
                }

                HttpListenerContext context = await next.ConfigureAwait(false);
                NameValueCollection query = context.Request.QueryString;
                // A redirect carrying either a code or an error ends the wait; SignInAsync then
                // tells the two apart.
                bool answered = query["code"] != null || query["error"] != null;
                byte[] page = Encoding.UTF8.GetBytes(answered
                    ? "<html><body><h3>Toolbox received the Google sign-in.</h3><p>You can close this window.</p></body></html>"
                    : "Not found");
                context.Response.StatusCode = answered ? 200 : 404;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                if (answered)
                {
                    return query;
                }
            }
        }

        private static string GetAccessToken(BackuperDestination destination, CancellationToken token)
        {
            // Each call makes one token request, so an operation's several Drive calls share one
            // access token but separate operations do not.
            string refreshToken = LoadRefreshToken(destination.Id);
            if (refreshToken.Length == 0)
            {
                throw new InvalidOperationException(NotSignedInMessage);
            }

            // The token is refreshed with the same kind of client it was issued to, chosen from
            // ClientPath as at sign-in.
            return RequestToken(GetClient(destination, IsAdvanced(destination)), new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken }
            }, token).AccessToken;
        }

        private static TokenResponse RequestToken(OAuthClient client, Dictionary<string, string> form, CancellationToken token)
        {
            // Adds to the caller's dictionary. A secret is sent only when the client has one,
            // which only a credentials file supplies.
            form["client_id"] = client.ClientId;
            if (!string.IsNullOrEmpty(client.ClientSecret))
            {
                form["client_secret"] = client.ClientSecret;
            }

            TokenResponse response = BackuperService.Deserialize<TokenResponse>(Send(HttpMethod.Post, client.TokenUri, null, new StringContent(FormEncode(form), Encoding.ASCII, "application/x-www-form-urlencoded"), false, token));
            // A successful status without an access token is still treated as a failure.
            if (response == null || string.IsNullOrEmpty(response.AccessToken))
            {
                throw new InvalidOperationException("Google's token answer could not be read.");
            }

            return response;
        }

        private static string FindOrCreateFolder(string accessToken, string parentId, string name, CancellationToken token)
        {
            // The first listed match wins when several folders share the name; a new folder is
            // created only when none exists.
            DriveFile existing = ListFolders(accessToken, parentId, name, token).FirstOrDefault();
            return existing != null ? existing.Id : CreateFolder(accessToken, parentId, name, token);
        }

        private static string CreateFolder(string accessToken, string parentId, string name, CancellationToken token)
        {
            DriveFile metadata = new DriveFile { Name = name, MimeType = FolderMimeType, Parents = new List<string> { parentId } };
            StringContent content = new StringContent(BackuperService.Serialize(metadata), Encoding.UTF8, "application/json");
            // Asking only for id and name keeps the answer small; ParseDriveFile throws if the id
            // is missing.
            return ParseDriveFile(Send(HttpMethod.Post, DriveAddress("/drive/v3/files?fields=id,name"), accessToken, content, false, token)).Id;
        }

        /// <summary>
        /// Sub-folders of the run (an uncompressed backup keeps the source layout) become Drive
        /// folders.
        /// </summary>
        private static void UploadFolder(string accessToken, string localPath, string folderId, CancellationToken token)
        {
            // Files come first and then each sub-folder, depth first; an empty local folder still
            // becomes an empty Drive folder.
            foreach (string file in Directory.GetFiles(localPath))
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    UploadFile(accessToken, folderId, Path.GetFileName(file), stream, token);
                }
            }

            foreach (string directory in Directory.GetDirectories(localPath))
            {
                UploadFolder(accessToken, directory, CreateFolder(accessToken, folderId, Path.GetFileName(directory), token), token);
            }
        }

        private static string UploadFile(string accessToken, string parentId, string name, Stream data, CancellationToken token)
        {
            // A multipart upload sends the metadata JSON first and the file bytes second, as one
            // request.
            MultipartContent body = new MultipartContent("related");
            body.Add(new StringContent(BackuperService.Serialize(new DriveFile { Name = name, Parents = new List<string> { parentId } }), Encoding.UTF8, "application/json"));
            StreamContent content = new StreamContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            body.Add(content);
            return ParseDriveFile(Send(HttpMethod.Post, DriveAddress("/upload/drive/v3/files?uploadType=multipart&fields=id"), accessToken, body, false, token)).Id;
        }

        /// <summary>
        /// The folders directly in parentId, optionally only those with the given name; trashed
        /// ones do not count.
        /// </summary>
        private static List<DriveFile> ListFolders(string accessToken, string parentId, string name, CancellationToken token)
        {
            // Both values are quoted, so EscapeQuery must escape any quote inside them.
            string query = "'" + EscapeQuery(parentId) + "' in parents and mimeType = '" + FolderMimeType + "' and trashed = false"
                + (name == null ? string.Empty : " and name = '" + EscapeQuery(name) + "'");
            List<DriveFile> folders = new List<DriveFile>();
            string pageToken = null;
            do
            {
                // Up to 1000 folders per page; the loop keeps asking for pages until no
                // nextPageToken is returned.
                string address = DriveAddress("/drive/v3/files?pageSize=1000&fields=nextPageToken,files(id,name,mimeType)&q=" + Uri.EscapeDataString(query)
                    + (pageToken == null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken)));
                DriveFileList page = BackuperService.Deserialize<DriveFileList>(Send(HttpMethod.Get, address, accessToken, null, false, token));
                if (page == null)
                {
                    throw new InvalidOperationException("Google Drive's folder listing could not be read.");
                }

                // A page with no files list counts as empty rather than failing.
                folders.AddRange(page.Files ?? new List<DriveFile>());
                pageToken = page.NextPageToken;
            }
            while (!string.IsNullOrEmpty(pageToken));

            return folders;
        }

        /// <summary>
        /// Returns the answer's body. A refused request becomes an exception whose message is fit
        /// to show; with allowNotFound a 404 gives null instead.
        /// </summary>
        private static string Send(HttpMethod method, string address, string accessToken, HttpContent content, bool allowNotFound, CancellationToken token)
        {
            // A null accessToken sends no Authorization header, which is how token requests are
            // made.
            using (HttpRequestMessage request = new HttpRequestMessage(method, address) { Content = content })
            {
                if (accessToken != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }

                HttpResponseMessage response;
                try
                {
                    // Blocks on the async call, so callers on the UI thread must wrap it in
                    // Task.Run, as the connect methods do.
                    response = Http.SendAsync(request, token).GetAwaiter().GetResult();
                }
                catch (HttpRequestException exception)
                {
                    // Only network failures are rewritten here; cancellation and timeouts keep
                    // their own exception types.
                    throw new InvalidOperationException("Cannot reach Google at " + new Uri(address).Authority + " (" + exception.GetBaseException().Message + ").");
                }

                using (response)
                {
                    // The body is read before the status check, so a refusal can be described from
                    // its contents.
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode)
                    {
                        return body;
                    }

                    if (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }

                    throw new InvalidOperationException(DescribeError(response, body));
                }
            }
        }

        /// <summary>
        /// Drive errors carry {"error": {"message"}}, the token endpoint {"error", "error_description"};
        /// invalid_grant means the stored sign-in is no longer valid.
        /// </summary>
        private static string DescribeError(HttpResponseMessage response, string body)
        {
            // Tried in order, Drive's shape first and then the token endpoint's, with the bare
            // status line as the last resort. For example, a 403 with a message gives "Google
            // Drive refused the request (403): " followed by that message.
            DriveErrorResponse driveError = BackuperService.Deserialize<DriveErrorResponse>(body);
            if (driveError != null && driveError.Error != null && !string.IsNullOrEmpty(driveError.Error.Message))
            {
                return "Google Drive refused the request (" + ((int)response.StatusCode).ToString() + "): " + driveError.Error.Message;
            }

            TokenResponse tokenError = BackuperService.Deserialize<TokenResponse>(body);
            // invalid_grant gets its own message, because only signing in again fixes it.
            if (tokenError != null && tokenError.Error == "invalid_grant")
            {
                return "Google Drive sign-in expired or was revoked: click Connect again.";
            }

            if (tokenError != null && !string.IsNullOrEmpty(tokenError.Error))
            {
                return "Google sign-in failed: " + tokenError.Error + " " + tokenError.ErrorDescription;
            }

            return "Google answered " + ((int)response.StatusCode).ToString() + " " + response.ReasonPhrase + ".";
        }

        private static OAuthClient GetClient(BackuperDestination destination, bool advanced)
        {
            if (!advanced)
            {
                // The built-in client has no secret, and its endpoints come from settings rather
                // than a file.
                return new OAuthClient
                {
                    ClientId = BuiltInClientId,
                    AuthUri = Properties.Settings.Default.GoogleAuthorizationUrl,
                    TokenUri = Properties.Settings.Default.GoogleTokenUrl
                };
            }

            OAuthClient client = ReadCredentials(destination.ClientPath);
            if (client == null)
            {
                throw new InvalidOperationException("Select the OAuth credentials JSON of a Desktop app client.");
            }

            return client;
        }

        /// <summary>
        /// A Desktop app client's JSON: {"installed": {client_id, client_secret, auth_uri,
        /// token_uri}}. Anything unreadable or incomplete gives null.
        /// </summary>
        private static OAuthClient ReadCredentials(string path)
        {
            CredentialsFile file;
            try
            {
                // A null or bad path throws an ArgumentException or IOException, which the filter
                // turns into null.
                file = BackuperService.Deserialize<CredentialsFile>(File.ReadAllText(path));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException)
            {
                return null;
            }

            OAuthClient client = file == null ? null : file.Installed;
            // A secret is not required; the client id and both addresses are.
            return client == null || string.IsNullOrWhiteSpace(client.ClientId) || string.IsNullOrWhiteSpace(client.AuthUri) || string.IsNullOrWhiteSpace(client.TokenUri)
                ? null
                : client;
        }

        /// <summary>
        /// A destination made with the credentials JSON keeps its path in ClientPath; the simple
        /// mode leaves it blank (the form infers the mode the same way).
        /// </summary>
        private static bool IsAdvanced(BackuperDestination destination)
        {
            return !string.IsNullOrWhiteSpace(destination.ClientPath);
        }

        private static string GetFolderId(BackuperDestination destination)
        {
            // GoogleDriveFolderId is used first, and RemoteFolder only when that is blank; the
            // result is trimmed and never null.
            return (string.IsNullOrWhiteSpace(destination.GoogleDriveFolderId) ? destination.RemoteFolder ?? string.Empty : destination.GoogleDriveFolderId).Trim();
        }

        private static string LoadRefreshToken(string destinationId)
        {
            string stored;
            // Returns an empty string, never null, when there is no Id or no stored token; callers
            // test its Length.
            return destinationId != null && LoadTokens().TryGetValue(destinationId, out stored) ? BackuperSecretStore.Unprotect(stored) : string.Empty;
        }

        private static Dictionary<string, string> LoadTokens()
        {
            // All destinations' tokens share one settings value, a JSON map from destination Id to
            // protected token.
            return BackuperService.Deserialize<Dictionary<string, string>>(Properties.Settings.Default.BackuperGoogleDriveTokens) ?? new Dictionary<string, string>();
        }

        private static DriveFile ParseDriveFile(string json)
        {
            // A null body, from an allowed 404, passes through as null; a body without an id
            // throws.
            DriveFile file = json == null ? null : BackuperService.Deserialize<DriveFile>(json);
            if (json != null && (file == null || string.IsNullOrEmpty(file.Id)))
            {
                throw new InvalidOperationException("Google Drive's answer could not be read.");
            }

            return file;
        }

        private static string DriveAddress(string pathAndQuery)
        {
            // Trailing slashes are trimmed, so a base address with or without one gives the same
            // result.
            return Properties.Settings.Default.GoogleDriveApiUrl.TrimEnd('/') + pathAndQuery;
        }

        private static string EscapeQuery(string value)
        {
            // Backslashes are escaped before quotes; the other order would double the backslash
            // added for a quote. For example, O'Neil becomes O\'Neil.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string FormEncode(Dictionary<string, string> values)
        {
            // Only values are escaped, so keys must already be safe; a null value is sent as
            // empty.
            return string.Join("&", values.Select(delegate(KeyValuePair<string, string> item) { return item.Key + "=" + Uri.EscapeDataString(item.Value ?? string.Empty); }));
        }

        private static int FindFreePort()
        {
            // Port 0 lets the system choose a free port, which is released so HttpListener can
            // take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string CreateRandomText(int bytes)
        {
            byte[] data = new byte[bytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(data);
            }

            return ToBase64Url(data);
        }

        private static string ToBase64Url(byte[] data)
        {
            // For example, the base64 text "ab+/c=" becomes "ab-_c", which is safe in a query
            // string without escaping.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Read both from a credentials file's installed section and built in code for the default
        /// client.
        /// </summary>
        [DataContract]
        private sealed class OAuthClient
        {
            [DataMember(Name = "client_id")]
            internal string ClientId { get; set; }

            [DataMember(Name = "client_secret")]
            internal string ClientSecret { get; set; }

            [DataMember(Name = "auth_uri")]
            internal string AuthUri { get; set; }

            [DataMember(Name = "token_uri")]
            internal string TokenUri { get; set; }
        }

        [DataContract]
        private sealed class CredentialsFile
        {
            [DataMember(Name = "installed")]
            internal OAuthClient Installed { get; set; }
        }

        /// <summary>
        /// Serves both for successful token answers and for the token endpoint's error bodies in
        /// DescribeError.
        /// </summary>
        [DataContract]
        private sealed class TokenResponse
        {
            [DataMember(Name = "access_token")]
            internal string AccessToken { get; set; }

            [DataMember(Name = "refresh_token")]
            internal string RefreshToken { get; set; }

            [DataMember(Name = "error")]
            internal string Error { get; set; }

            [DataMember(Name = "error_description")]
            internal string ErrorDescription { get; set; }
        }

        [DataContract]
        private sealed class DriveFile
        {
            /// <summary>
            /// EmitDefaultValue false leaves unset fields out when folder or file metadata is
            /// serialized for a request.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            internal string Id { get; set; }

            [DataMember(Name = "name", EmitDefaultValue = false)]
            internal string Name { get; set; }

            [DataMember(Name = "mimeType", EmitDefaultValue = false)]
            internal string MimeType { get; set; }

            [DataMember(Name = "parents", EmitDefaultValue = false)]
            internal List<string> Parents { get; set; }
        }

        [DataContract]
        private sealed class DriveFileList
        {
            [DataMember(Name = "files")]
            internal List<DriveFile> Files { get; set; }

            [DataMember(Name = "nextPageToken")]
            internal string NextPageToken { get; set; }
        }

        [DataContract]
        private sealed class DriveErrorResponse
        {
            [DataMember(Name = "error")]
            internal DriveError Error { get; set; }
        }

        [DataContract]
        private sealed class DriveError
        {
            [DataMember(Name = "message")]
            internal string Message { get; set; }
        }
    }
}
