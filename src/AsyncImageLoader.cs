/*
 * Downloads an image from a URL and keeps each successful download on disk, under a file name made
 * from the MD5 hash of the URL, so later calls can check for and read the stored copy instead. The
 * download and the two cache methods share only the cache folder and that URL-to-file mapping.
 * Results come back through LoadCompleted, whose Result property rethrows any download or decode
 * error.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace JalnoVan
{
    /// <summary>
    /// 异步下载网络图片，并缓存在磁盘上
    /// </summary>
    public class AsyncImageLoader
    {
        private string cacheFolder;

        public event EventHandler<ImageLoadCompletedEventArgs> LoadCompleted;

        /// <param name="cacheFolder">缓存目录，为 null 时用临时目录下的默认目录</param>
        public AsyncImageLoader(string cacheFolder)
        {
            // Created at once so the write after a download finds the folder; CreateDirectory does
            // nothing if the folder already exists.
            this.cacheFolder = cacheFolder ?? Path.Combine(Path.GetTempPath(), "JalnoVan", "ImageCache");
            Directory.CreateDirectory(this.cacheFolder);
        }

        public bool IsImageCached(string url)
        {
            return File.Exists(GetCachePath(url));
        }

        //每次返回新的图片，由调用方释放
        public Image GetCachedImage(string url)
        {
            // Reading all bytes first means the cache file is not held open while the image lives;
            // an uncached URL throws from ReadAllBytes.
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(GetCachePath(url))));
        }

        //下载完成后在调用方的线程上触发 LoadCompleted
        public void LoadImageAsync(string url)
        {
            var client = new WebClient();
            client.DownloadDataCompleted += (s, e) =>
            {
                client.Dispose();
                Image image = null;
                Exception error = e.Error;
                if (error == null && !e.Cancelled)
                {
                    try
                    {
                        // Decoding comes before writing, so a response that is not an image is
                        // reported as the error and is never cached.
                        image = Image.FromStream(new MemoryStream(e.Result));
                        File.WriteAllBytes(GetCachePath(url), e.Result);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }

                if (this.LoadCompleted != null)
                {
                    this.LoadCompleted(this, new ImageLoadCompletedEventArgs(image, error, e.Cancelled));
                }
            };
            client.DownloadDataAsync(new Uri(url));
        }

        //以URL的哈希作为缓存文件名
        private string GetCachePath(string url)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(url));
                // The hex form of the 16-byte hash with its dashes removed gives a 32-character
                // file name with no extension.
                return Path.Combine(this.cacheFolder, BitConverter.ToString(hash).Replace("-", ""));
            }
        }
    }

    public class ImageLoadCompletedEventArgs : AsyncCompletedEventArgs
    {
        private ImageLoadResult result;

        public ImageLoadCompletedEventArgs(Image image, Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
            this.result = new ImageLoadResult { Image = image };
        }

        public ImageLoadResult Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class ImageLoadResult
    {
        public Image Image { get; set; }
    }
}
