/*
 * Tests AsyncImageLoader against a local HttpListener, served on a background thread, that returns
 * a 3x2 PNG at /avatar.png and a 404 for any other path. Load starts one download, then pumps
 * messages and polls every 25 ms up to 200 times, about five seconds, for the LoadCompleted
 * result. Each test checks that result and whether the URL ended up cached.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JalnoVan.Tests
{
    public class AsyncImageLoaderTests : IDisposable
    {
        private readonly HttpListener server = new HttpListener();
        private readonly string baseUrl;
        /// <summary>
        /// xUnit builds a new class instance per test, so the random folder name gives every test
        /// an empty cache.
        /// </summary>
        private readonly AsyncImageLoader loader = new AsyncImageLoader(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

        // 本机上的小服务：/avatar.png 返回 3x2 的 PNG，其余返回 404
        public AsyncImageLoaderTests()
        {
            // Port 0 lets the system choose a free port; reading it and stopping the TcpListener
            // frees it for HttpListener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            server.Prefixes.Add(baseUrl);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = server.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return; // 服务已关闭
                    }
                    if (context.Request.Url.AbsolutePath == "/avatar.png")
                    {
                        using (var bitmap = new Bitmap(3, 2))
                        {
                            bitmap.Save(context.Response.OutputStream, ImageFormat.Png);
                        }
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            server.Close();
        }

        private ImageLoadCompletedEventArgs Load(string url)
        {
            ImageLoadCompletedEventArgs result = null;
            // The handler stays attached; each test calls Load once, so only one handler captures
            // the result.
            loader.LoadCompleted += (s, e) => result = e;
            loader.LoadImageAsync(url);
            for (var i = 0; i < 200 && result == null; i++)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
            return result;
        }

        [Fact]
        public void LoadImageAsync_DownloadsImage_AndCachesIt()
        {
            var url = baseUrl + "avatar.png";

            var result = Load(url);

            Assert.Null(result.Error);
            // The decoded download and the cached copy read back below must both be 3x2, the size
            // the server draws.
            Assert.Equal(new Size(3, 2), result.Result.Image.Size);
            Assert.True(loader.IsImageCached(url));
            using (var cached = loader.GetCachedImage(url))
            {
                Assert.Equal(new Size(3, 2), cached.Size);
            }
        }

        [Fact]
        public void LoadImageAsync_NotFound_GivesErrorAndCachesNothing()
        {
            var url = baseUrl + "missing.png";

            var result = Load(url);

            Assert.NotNull(result.Error);
            // WebClient turns the 404 into an error, and the loader writes the cache file only
            // after a good download.
            Assert.False(loader.IsImageCached(url));
        }
    }
}
