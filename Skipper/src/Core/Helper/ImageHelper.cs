/*
 * Loads Avalonia bitmaps either from bundled assets or over HTTP. Asset decoding runs in a
 * thread-pool task, so callers awaiting it stay responsive. Web loads share one HttpClient, read
 * the whole response into memory before decoding, and turn request failures, including non-success
 * status codes, into a logged error and a null result.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Skipper.Interfaces;
using Splat;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Skipper.Core.Helper
{
    public static class ImageHelper
    {
        /// <summary>
        /// Created on the first web load and then reused for every later request.
        /// </summary>
        private static readonly Lazy<HttpClient> HttpClient = new Lazy<HttpClient>(() =>
        {
            return new HttpClient();
        });

        public static async Task<Bitmap> LoadFromResource(Uri resourceUri)
        {
            return await Task.Run(() =>
            {
                using var stream = AssetLoader.Open(resourceUri);
                return new Bitmap(stream);
            });
        }

        public static async Task<Bitmap?> LoadFromWeb(Uri url)
        {
            try
            {
                var response = await HttpClient.Value.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return new Bitmap(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
            }
            catch (HttpRequestException e)
            {
                Locator.Current.GetService<ILog>()!.LogError(
                    $"An error occurred while downloading image from '{url}'!", e);
                return null;
            }
        }
    }
}
