using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace DalraRa.Utilities.Tests;

/// <summary>
/// Searches the image search stand-in of stubs/ImageSearch, started on loopback over a folder of images.
/// </summary>
public sealed class BingSearcherTests : IDisposable
{
   private readonly BingSearcher _bingSearcher = new();
   private readonly TestFiles _files = new();
   private readonly Process _service;
   private readonly string _url;

   public BingSearcherTests()
   {
      using (var image = new Image<Rgb24>(40, 30)) image.SaveAsPng(_files["red-apple.png"]);
      using (var image = new Image<Rgb24>(50, 20)) image.SaveAsJpeg(_files["green-apple.jpg"]);
      using (var image = new Image<Rgb24>(10, 10)) image.SaveAsPng(_files["pear.png"]);
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      _url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
      listener.Stop();
      _service = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "ImageSearch.dll"),
         "--urls", _url, "--folder", _files.Folder, "--Logging:LogLevel:Default=Warning"]);
      using var httpClient = new HttpClient();
      for (var attempt = 0; ; attempt++)
      {
         try
         {
            httpClient.GetAsync(_url).Wait();
            break;
         }
         catch (AggregateException) when (attempt < 100)
         {
            Thread.Sleep(100);
         }
      }
   }

   private string Endpoint => _url + "/v7.0/images/search";

   public void Dispose()
   {
      _service.Kill();
      _service.WaitForExit();
      _files.Dispose();
   }

   [Fact]
   public void SearchKeepsTheImageFieldsOfTheRequestedPage()
   {
      var apples = _bingSearcher.Search(Endpoint, "key", "apple", 0, 10);
      Assert.Equal(2, apples.Length);
      Assert.StartsWith($"\"contentUrl\":\"{_url}/files/green-apple.jpg\",\"contentSize\":\"", apples[0]);
      // Together with 579, this shows that each string runs from contentUrl to imageId without the
      // enclosing braces, so name and thumbnailUrl are not kept.
      Assert.Matches("B\",\"encodingFormat\":\"jpeg\",\"width\":50,\"height\":20,\"imageId\":\"[0-9A-F]+\"$", apples[0]);
      Assert.Contains("\"width\":40,\"height\":30", apples[1]);
      // Offset 1 skips green-apple.jpg, which leaves red-apple.png on its own.
      Assert.Equal([apples[1]], _bingSearcher.Search(Endpoint, "key", "apple", 1, 10));
      Assert.Empty(_bingSearcher.Search(Endpoint, "key", "plum", 0, 10));
   }

   [Fact]
   public void SearchGivesNothingWhenRefusedOrUnreachable()
   {
      Assert.Empty(_bingSearcher.Search(Endpoint, "", "apple", 0, 10));
      Assert.Contains(_files.NewLogLines(), line => line.EndsWith("failed. Status code: Unauthorized."));
      // Port 9 on loopback is expected to refuse the connection; the exception goes to the log,
      // not to the caller.
      Assert.Empty(_bingSearcher.Search("http://127.0.0.1:9/images/search", "key", "apple", 0, 10));
      Assert.Contains(_files.NewLogLines(), line => line.Contains("An exception occurred"));
   }
}
