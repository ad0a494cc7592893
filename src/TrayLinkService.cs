/*
 * Loads, validates, serializes and opens the user's tray links, and supplies their 16-pixel menu
 * icons. Links are stored as a JSON array in the application settings; LoadLinks cleans them on
 * each read, and SerializeLinks writes clones back. Website icons come from a per-user disk cache
 * keyed by a hash of the target. LoadIcon only reads that cache, while LoadWebsiteIconAsync
 * fetches the site's root favicon, stores either it or the fallback glyph, and writes a marker
 * file so the site is not requested again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Toolbox
{
    internal static class TrayLinkService
    {
        internal const string LeftClickActionPrefix = "TrayLink:";
        /// <summary>
        /// Upper limit of 1 MiB for a downloaded favicon. It is checked against both the
        /// Content-Length header and the bytes actually read.
        /// </summary>
        private const int MaxIconBytes = 1024 * 1024;
        /// <summary>
        /// One shared client serves every favicon request; it is built once with a timeout and user
        /// agent.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        internal static IList<TrayLink> LoadLinks()
        {
            var links = Deserialize(Properties.Settings.Default.TrayLinksJson);
            var safe = new List<TrayLink>();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Deserialize already turns blank or unreadable JSON into an empty list. This guard
            // covers a null result from the serializer itself.
            if (links == null) return safe;
            foreach (var link in links)
            {
                // Entries with no name or no target are dropped rather than repaired.
                if (link == null || string.IsNullOrWhiteSpace(link.Name) || string.IsNullOrWhiteSpace(link.Target)) continue;
                // Ids are compared case-insensitively. A blank id, or a repeat of one seen
                // earlier, gets a fresh GUID, so the first holder keeps its id and every returned
                // link has a distinct one. Nothing is saved here, so a regenerated id changes
                // again on the next load unless the list is written back.
                if (string.IsNullOrWhiteSpace(link.Id) || !ids.Add(link.Id))
                {
                    link.Id = Guid.NewGuid().ToString("N");
                    ids.Add(link.Id);
                }
                link.Name = link.Name.Trim();
                link.Target = link.Target.Trim();
                safe.Add(link);
            }
            return safe;
        }

        internal static string SerializeLinks(IEnumerable<TrayLink> links)
        {
            var serializer = new DataContractJsonSerializer(typeof(List<TrayLink>));
            using (var ms = new MemoryStream())
            {
                // Each link is cloned into a new List, so the serializer receives exactly the
                // List<TrayLink> type it was built for, whatever collection the caller passed.
                serializer.WriteObject(ms, links.Select(link => link.Clone()).ToList());
                // The bytes are decoded as UTF-8, the same encoding Deserialize uses to read them
                // back.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, leaving that message in error. On
        /// success, error is null.
        /// </summary>
        internal static bool TryValidate(TrayLink link, out string error)
        {
            error = null;
            if (link == null) { error = "Choose a link to save."; return false; }
            if (string.IsNullOrWhiteSpace(link.Name)) { error = "Enter a name for this menu link."; return false; }
            if (link.Name.Trim().Length > 80) { error = "Menu link names must be 80 characters or fewer."; return false; }
            if (string.IsNullOrWhiteSpace(link.Target)) { error = link.Kind == TrayLinkKind.Application ? "Choose an application." : "Enter a website URL."; return false; }
            if (link.Kind == TrayLinkKind.Website)
            {
                Uri uri;
                // Only absolute URLs with the http or https scheme pass, so ftp, mailto or
                // scheme-less entries are rejected with the same message.
                if (!Uri.TryCreate(link.Target.Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    error = "Enter a valid website URL beginning with http:// or https://.";
                    return false;
                }
                return true;
            }
            // Any kind other than Website is treated as an application path, which must name an
            // existing file at the moment of validation.
            if (!File.Exists(link.Target.Trim())) { error = "The selected application could not be found."; return false; }
            return true;
        }

        internal static Bitmap LoadIcon(TrayLink link)
        {
            // For applications, the shell's associated icon is scaled to 16 by 16. If extraction
            // throws or gives nothing, the method falls through to the generic glyph.
            if (link != null && link.Kind == TrayLinkKind.Application)
            {
                try
                {
                    using (Icon icon = Icon.ExtractAssociatedIcon(link.Target))
                    {
                        if (icon != null)
                        {
                            using (var bitmap = icon.ToBitmap())
                            {
                                return new Bitmap(bitmap, new Size(16, 16));
                            }
                        }
                    }
                }
                catch
                {
                    // Shell association icons are best-effort; the caller has a safe fallback.
                }
            }
            // For websites this branch reads only the disk cache and never waits on the network.
            // An uncached site shows the glyph until LoadWebsiteIconAsync has run for it.
            if (link != null && link.Kind == TrayLinkKind.Website)
            {
                var cached = LoadCachedWebsiteIcon(link);
                if (cached != null) return cached;
                return ToolboxIcons.CreateToolboxGlyph();
            }
            return ToolboxIcons.CreateToolboxGlyph();
        }

        internal static async Task<Bitmap> LoadWebsiteIconAsync(TrayLink link)
        {
            if (link == null || link.Kind != TrayLinkKind.Website) return LoadIcon(link);
            var cached = LoadCachedWebsiteIcon(link);
            if (cached != null) return cached;
            // A marker from an earlier attempt, with no readable cached image, prevents a repeat
            // request; the glyph is returned instead.
            if (HasWebsiteIconAttempt(link)) return ToolboxIcons.CreateToolboxGlyph();

            Uri uri;
            if (!Uri.TryCreate(link.Target, UriKind.Absolute, out uri))
            {
                return CacheFallbackWebsiteIcon(link);
            }

            var faviconUri = new Uri(uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/favicon.ico");

            try
            {
                // Reading only the headers first lets a failed or oversized response be rejected
                // before the body downloads. ConfigureAwait(false) means the rest of this method
                // may run off the calling thread.
                using (var response = await HttpClient.GetAsync(faviconUri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode || (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > MaxIconBytes))
                    {
                        return CacheFallbackWebsiteIcon(link);
                    }
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var bitmap = TryCreateBitmap(bytes);
                    // The byte count is checked again because Content-Length can be absent. An
                    // undecodable body gives a null bitmap, and both cases store the fallback
                    // instead.
                    if (bitmap == null || bytes.Length > MaxIconBytes)
                    {
                        bitmap?.Dispose();
                        return CacheFallbackWebsiteIcon(link);
                    }
                    // The downscaled 16-pixel copy is what gets saved as PNG. Marking the attempt
                    // makes later calls read the cache instead of fetching again.
                    CacheWebsiteIcon(link, bitmap);
                    MarkWebsiteIconAttempt(link);
                    return bitmap;
                }
            }
            catch
            {
                // Network errors and timeouts also store the fallback and the marker, so a failing
                // site is not retried.
                return CacheFallbackWebsiteIcon(link);
            }
        }

        internal static bool HasCachedWebsiteIcon(TrayLink link)
        {
            if (link == null || link.Kind != TrayLinkKind.Website) return false;
            // The result is true once any outcome is on disk: a readable cached image (the stored
            // fallback counts) or an attempt marker. The loaded image serves only as a probe and
            // is disposed.
            var icon = LoadCachedWebsiteIcon(link);
            if (icon != null)
            {
                icon.Dispose();
                return true;
            }
            return HasWebsiteIconAttempt(link);
        }

        internal static bool TryLaunch(TrayLink link, out string error)
        {
            error = null;
            // Validation is repeated at launch, so an application deleted since it was saved
            // produces the not-found message instead of an open attempt.
            if (!TryValidate(link, out error)) return false;
            try
            {
                ShellLauncher.Open(link.Target);
                return true;
            }
            catch (Exception ex)
            {
                // The exception's own message follows a blank line after the fixed sentence.
                error = "Toolbox could not open this link.\r\n\r\n" + ex.Message;
                return false;
            }
        }

        internal static string GetLeftClickActionValue(TrayLink link)
        {
            // For example, a link with Id abc123 gives TrayLink:abc123, and a null link gives an
            // empty string.
            return link == null ? string.Empty : LeftClickActionPrefix + link.Id;
        }

        /// <summary>
        /// The saved link whose action value matches, or null when none is set or the link was
        /// deleted since, so the tray falls back to opening its menu.
        /// </summary>
        internal static TrayLink FindLeftClickLink(string actionValue)
        {
            if (string.IsNullOrWhiteSpace(actionValue)) return null;
            // Links are reloaded from settings on every call and matched case-insensitively
            // against each link's current action value.
            return LoadLinks().FirstOrDefault(link => string.Equals(GetLeftClickActionValue(link), actionValue, StringComparison.OrdinalIgnoreCase));
        }

        private static List<TrayLink> Deserialize(string json)
        {
            // Blank settings and any deserialization error both yield an empty list, so a corrupt
            // value shows no links instead of throwing.
            if (string.IsNullOrWhiteSpace(json)) return new List<TrayLink>();
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(List<TrayLink>));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (List<TrayLink>)serializer.ReadObject(stream);
                }
            }
            catch
            {
                return new List<TrayLink>();
            }
        }

        private static Bitmap LoadCachedWebsiteIcon(TrayLink link)
        {
            var path = GetWebsiteIconPath(link);
            if (!File.Exists(path)) return null;
            try
            {
                // The image is copied into a new 16-pixel bitmap and then disposed, which releases
                // the file that Image.FromFile keeps open. An unreadable file counts as no cache.
                using (var image = Image.FromFile(path))
                {
                    return new Bitmap(image, new Size(16, 16));
                }
            }
            catch { return null; }
        }

        private static void CacheWebsiteIcon(TrayLink link, Bitmap icon)
        {
            try
            {
                var path = GetWebsiteIconPath(link);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Errors creating the folder or writing the PNG are ignored, which leaves no
                // cached image for this target.
                icon.Save(path, ImageFormat.Png);
            }
            catch { }
        }

        private static Bitmap CacheFallbackWebsiteIcon(TrayLink link)
        {
            var fallback = ToolboxIcons.CreateToolboxGlyph();
            // The glyph itself is written as the cached image, so later cache reads return it
            // without any network attempt.
            CacheWebsiteIcon(link, fallback);
            MarkWebsiteIconAttempt(link);
            return fallback;
        }

        private static bool HasWebsiteIconAttempt(TrayLink link)
        {
            return link != null && File.Exists(GetWebsiteIconAttemptPath(link));
        }

        private static void MarkWebsiteIconAttempt(TrayLink link)
        {
            try
            {
                var path = GetWebsiteIconAttemptPath(link);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Only the marker file's existence is checked elsewhere; its text is never read.
                if (!File.Exists(path)) File.WriteAllText(path, "attempted");
            }
            catch { }
        }

        private static string GetWebsiteIconPath(TrayLink link)
        {
            return Path.Combine(GetWebsiteIconDirectory(), GetWebsiteIconHash(link) + ".png");
        }

        private static string GetWebsiteIconAttemptPath(TrayLink link)
        {
            return Path.Combine(GetWebsiteIconDirectory(), GetWebsiteIconHash(link) + ".attempted");
        }

        private static string GetWebsiteIconDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox", "TrayLinkIcons");
        }

        private static string GetWebsiteIconHash(TrayLink link)
        {
            using (var sha = SHA256.Create())
            {
                // Targets that match after trimming and lower-casing hash to the same 64-character
                // uppercase hex name. Links that differ only in letter case or surrounding spaces
                // therefore share one icon file and one marker.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(link.Target.Trim().ToLowerInvariant()))).Replace("-", string.Empty);
            }
        }

        private static Bitmap TryCreateBitmap(byte[] bytes)
        {
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                {
                    // Decoding fails for unsupported or corrupt data, which gives null. A 16-pixel
                    // copy is returned because an image read from a stream needs that stream to
                    // stay open, and the stream is disposed here.
                    return new Bitmap(image, new Size(16, 16));
                }
            }
            catch { return null; }
        }

        private static HttpClient CreateHttpClient()
        {
            // A request that runs longer than five seconds throws and ends in the catch of
            // LoadWebsiteIconAsync, which stores the fallback.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Toolbox/1.0");
            return client;
        }
    }
}
