// Stand-in for the web image search service that BingSearcher calls, which can't be reached from here: it
// serves the image files of one folder under /files and answers GET on a path ending in /images/search.
//   dotnet run --project stubs/ImageSearch -- --urls http://127.0.0.1:5080 --folder <folder of images>
// Without a key in the header Ocp-Apim-Subscription-Key it answers 401. Else "value" lists the images whose
// file name holds every word of q, case-insensitive, in file-name order, skipping offset and taking count.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.FileProviders;
using SixLabors.ImageSharp;

var builder = WebApplication.CreateBuilder(args);
var folder = Path.GetFullPath(builder.Configuration["folder"] ??
   throw new ApplicationException("Start with --folder <folder of images>."));
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), RequestPath = "/files" });
app.UseRouting();

app.MapGet("/{**path}", (HttpRequest request, string? q, int? count, int? offset) =>
{
   if (!request.Path.Value!.EndsWith("/images/search")) return Results.NotFound();
   if (string.IsNullOrEmpty(request.Headers["Ocp-Apim-Subscription-Key"])) return Results.Unauthorized();
   var words = (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
   var value = Directory.GetFiles(folder)
      .Where(path => Configuration.Default.ImageFormatsManager.TryFindFormatByFileExtension(Path.GetExtension(path), out _))
      .Select(path => Path.GetFileName(path))
      .Where(name => words.All(word => name.Contains(word, StringComparison.OrdinalIgnoreCase)))
      .Order(StringComparer.Ordinal)
      .Skip(offset ?? 0)
      .Take(count ?? 35)
      .Select(name =>
      {
         var path = Path.Combine(folder, name);
         var imageInfo = Image.Identify(path);
         var contentUrl = $"{request.Scheme}://{request.Host}/files/{Uri.EscapeDataString(name)}";
         return new
         {
            contentUrl,
            contentSize = $"{new FileInfo(path).Length} B",
            encodingFormat = imageInfo.Metadata.DecodedImageFormat!.Name.ToLowerInvariant(),
            width = imageInfo.Width,
            height = imageInfo.Height,
            imageId = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(name))),
            name,
            thumbnailUrl = contentUrl
         };
      });
   return Results.Json(new { value });
});

app.Run();
