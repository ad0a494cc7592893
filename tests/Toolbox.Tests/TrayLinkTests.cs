/*
 * Covers TrayLinkService in three ways. Links serialised into Settings.Default.TrayLinksJson load
 * back with invalid entries dropped and the rest tidied. Website icons are fetched once from a
 * local FaviconServer and then served from a cache. A left-click action value maps back to its
 * link. The icon test depends on cache files under LocalApplicationData, whose attempt-marker name
 * AttemptPath recomputes. Tests that write TrayLinksJson reset it to empty at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    public class TrayLinkTests
    {
        [Fact]
        public void LinksSavedAsTheManagerSavesLoadBackRepaired()
        {
            // The five entries cover a padded name and target, an id that differs only in case, a
            // blank id, a whitespace-only name and an empty target. The assertions show the last
            // two are dropped and the first three kept in order.
            var links = new List<TrayLink>
            {
                new TrayLink { Id = "a", Name = " Site ", Kind = TrayLinkKind.Website, Target = "http://127.0.0.1/ ", IsVisible = true },
                new TrayLink { Id = "A", Name = "Tool", Kind = TrayLinkKind.Application, Target = "/bin/true", IsVisible = false },
                new TrayLink { Id = "", Name = "Blank id", Kind = TrayLinkKind.Website, Target = "https://127.0.0.1/" },
                new TrayLink { Id = "c", Name = " ", Kind = TrayLinkKind.Website, Target = "http://127.0.0.1/" },
                new TrayLink { Id = "d", Name = "No target", Kind = TrayLinkKind.Application, Target = "" }
            };
            Settings.Default.TrayLinksJson = TrayLinkService.SerializeLinks(links);
            Settings.Default.Save();

            IList<TrayLink> loaded = TrayLinkService.LoadLinks();

            // Names come back trimmed, and the whitespace-name and empty-target links are gone.
            Assert.Equal(new[] { "Site", "Tool", "Blank id" }, loaded.Select(link => link.Name));
            Assert.Equal("http://127.0.0.1/", loaded[0].Target);
            Assert.Equal("a", loaded[0].Id);
            // Ids "a", "A" and the blank one must end as three distinct non-empty ids compared
            // case-insensitively. The first link keeps its "a", so clashing and missing ids are
            // the ones replaced.
            Assert.Equal(3, loaded.Select(link => link.Id.ToLowerInvariant()).Where(id => id.Length > 0).Distinct().Count());
            // Visibility is carried over for the first two links. The third, which never set
            // IsVisible, loads as hidden.
            Assert.Equal(new[] { true, false, false }, loaded.Select(link => link.IsVisible));
            Assert.Equal(TrayLinkKind.Application, loaded[1].Kind);
            Settings.Default.TrayLinksJson = string.Empty;
        }

        [Fact]
        public async Task WebsiteIconIsCachedOnceAndAFailingSiteIsMarked()
        {
            // This server returns a red PNG at /favicon.ico, and a page URL on the same host must
            // still resolve to that favicon.
            using (var server = new FaviconServer(true))
            {
                var link = new TrayLink { Id = "x", Name = "Local", Kind = TrayLinkKind.Website, Target = server.Url + "page" };
                Assert.False(TrayLinkService.HasCachedWebsiteIcon(link));

                using (Bitmap icon = await TrayLinkService.LoadWebsiteIconAsync(link))
                {
                    Assert.Equal(Color.Red.ToArgb(), icon.GetPixel(8, 8).ToArgb());
                }
                // After one fetch the icon is cached. A second LoadWebsiteIconAsync and a LoadIcon
                // both use the cache, so the server sees exactly one request, and the attempt
                // marker exists.
                Assert.True(TrayLinkService.HasCachedWebsiteIcon(link));
                (await TrayLinkService.LoadWebsiteIconAsync(link)).Dispose();
                using (Bitmap cached = TrayLinkService.LoadIcon(link))
                {
                    Assert.Equal(Color.Red.ToArgb(), cached.GetPixel(8, 8).ToArgb());
                }
                Assert.Equal(1, server.Requests);
                Assert.True(File.Exists(AttemptPath(link)));
            }

            // This server answers 404 to everything. Two loads still make one request, and the
            // failed attempt is remembered, so HasCachedWebsiteIcon reports true.
            using (var server = new FaviconServer(false))
            {
                var link = new TrayLink { Id = "y", Name = "Missing", Kind = TrayLinkKind.Website, Target = server.Url };
                (await TrayLinkService.LoadWebsiteIconAsync(link)).Dispose();
                (await TrayLinkService.LoadWebsiteIconAsync(link)).Dispose();

                Assert.Equal(1, server.Requests);
                Assert.True(File.Exists(AttemptPath(link)));
                Assert.True(TrayLinkService.HasCachedWebsiteIcon(link));
            }
        }

        [Fact]
        public void LeftClickValueResolvesToItsLinkAndAStaleValueToNone()
        {
            var links = new[]
            {
                new TrayLink { Id = "one", Name = "One", Kind = TrayLinkKind.Website, Target = "http://127.0.0.1/1" },
                new TrayLink { Id = "two", Name = "Two", Kind = TrayLinkKind.Website, Target = "http://127.0.0.1/2", IsVisible = false }
            };
            Settings.Default.TrayLinksJson = TrayLinkService.SerializeLinks(links);

            // A hidden link still resolves from its left-click value. A prefixed id that matches
            // no saved link resolves to null, and so does an empty value.
            Assert.Equal("two", TrayLinkService.FindLeftClickLink(TrayLinkService.GetLeftClickActionValue(links[1])).Id);
            Assert.Null(TrayLinkService.FindLeftClickLink(TrayLinkService.LeftClickActionPrefix + "deleted"));
            Assert.Null(TrayLinkService.FindLeftClickLink(string.Empty));
            Settings.Default.TrayLinksJson = string.Empty;
        }

        /// <summary>
        /// Recomputes the marker file name the test expects: the uppercase hex SHA-256 of the
        /// lower-cased target in UTF-8, plus .attempted, inside the TrayLinkIcons folder.
        /// </summary>
        private static string AttemptPath(TrayLink link)
        {
            using (var sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(link.Target.ToLowerInvariant()))).Replace("-", string.Empty);
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox", "TrayLinkIcons", hash + ".attempted");
            }
        }

        /// <summary>
        /// Serves a red PNG as /favicon.ico, or 404 for everything, on a free loopback port.
        /// </summary>
        private sealed class FaviconServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private int _requests;

            internal FaviconServer(bool hasFavicon)
            {
                // Port 0 lets the system pick a free loopback port. The probe is stopped again so
                // HttpListener can bind that same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                byte[] png;
                using (var bitmap = new Bitmap(16, 16))
                using (var stream = new MemoryStream())
                {
                    // Fills the whole 16x16 bitmap with red, so pixel 8,8 checked by the test is
                    // red.
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Red);
                    bitmap.Save(stream, ImageFormat.Png);
                    png = stream.ToArray();
                }
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() =>
                {
                    // Background thread that answers one request at a time until the listener
                    // stops. GetContext throws once Dispose closes the listener, which ends the
                    // loop.
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = _listener.GetContext(); } catch { return; }
                        // Every request is counted, 404s included, so Requests shows how often the
                        // service actually went to the network.
                        Interlocked.Increment(ref _requests);
                        bool found = hasFavicon && context.Request.Url.AbsolutePath == "/favicon.ico";
                        context.Response.StatusCode = found ? 200 : 404;
                        if (found) context.Response.OutputStream.Write(png, 0, png.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            internal string Url { get; }

            internal int Requests
            {
                get { return _requests; }
            }

            /// <summary>
            /// Closing stops listening and makes the pending GetContext throw, ending the serving
            /// thread.
            /// </summary>
            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
