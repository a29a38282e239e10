/*
 * Lists scanning devices and scans pages from a chosen device into numbered image files, using the
 * NAPS2 scanning library with an ImageSharp image context. Device entries are returned as JSON
 * object bodies without braces, and scan settings arrive in the same brace-less form, get wrapped
 * into an object and are mapped to ScanOptions with defaults for missing keys. The library's async
 * calls run on the thread pool and are waited on, so each public method blocks until it is done.
 * Errors are logged through Logger.Current and turned into an empty array.
 */
using NAPS2.Images;
using NAPS2.Images.ImageSharp;
using NAPS2.Scan;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace DalraRa.Utilities {

    [ComVisible(true)]
    [Guid("7579ec61-40a1-c9e2-d417-b57dc80a8aee")]
    public class DocumentScanner {
        /// <summary>
        /// Setting strings are matched case-insensitively, so "feeder" and "Feeder" both select the
        /// feeder.
        /// </summary>
        private static readonly Dictionary<string, PaperSource> PaperSources =
                new Dictionary<string, PaperSource>(StringComparer.OrdinalIgnoreCase) {
                    { "Auto", PaperSource.Auto },
                    { "Flatbed", PaperSource.Flatbed },
                    { "Feeder", PaperSource.Feeder },
                    { "Duplex", PaperSource.Duplex },
                };
        private static readonly Dictionary<string, BitDepth> BitDepths =
                new Dictionary<string, BitDepth>(StringComparer.OrdinalIgnoreCase) {
                    { "Color", BitDepth.Color },
                    { "Grayscale", BitDepth.Grayscale },
                    { "BlackAndWhite", BitDepth.BlackAndWhite },
                };
        /// <summary>
        /// Keys are extensions without the leading dot, and "jpg" and "jpeg" map to the same
        /// format.
        /// </summary>
        private static readonly Dictionary<string, ImageFileFormat> Extensions =
                new Dictionary<string, ImageFileFormat>(StringComparer.OrdinalIgnoreCase) {
                    { "bmp", ImageFileFormat.Bmp },
                    { "jpg", ImageFileFormat.Jpeg },
                    { "jpeg", ImageFileFormat.Jpeg },
                    { "jpeg2000", ImageFileFormat.Jpeg2000 },
                    { "png", ImageFileFormat.Png },
                    { "tiff", ImageFileFormat.Tiff },
                };

        [ComVisible(true)]
        public string[] GetDeviceList() {
            try {
                // A fresh scanning context is made for each call and disposed on return.
                using var scanningContext = new ScanningContext(new ImageSharpImageContext());
                var scanController = new ScanController(scanningContext);
                var task = Task.Run(() => scanController.GetDeviceList());
                task.Wait();
                var results = new string[task.Result.Count];
                for(var i = 0; i != task.Result.Count; ++i) {
                    var scanDevice = task.Result[i];
                    var stringBuilder = new StringBuilder();
                    // Each entry reads "driver": ..., "id": ..., "name": ... with JSON-escaped
                    // values, in the same brace-less form that ScansToImages accepts for settings.
                    stringBuilder.Append(
                            $"\"driver\": \"{JsonEncodedText.Encode(Enum.GetName<Driver>(
                            scanDevice.Driver)!)}\",");
                    stringBuilder.Append(FormattableString.Invariant(
                            $" \"id\": \"{JsonEncodedText.Encode(scanDevice.ID)}\","));
                    stringBuilder.Append(FormattableString.Invariant(
                            $" \"name\": \"{JsonEncodedText.Encode(scanDevice.Name)}\""));
                    results[i] = stringBuilder.ToString();
                }
                return results;
            } catch(Exception exception) {
                Logger.Current.WriteException(exception);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// A missing key falls back to a default: Auto paper source, A4, 300 dpi and color. A
        /// present value that doesn't map raises ApplicationException, and GetString itself throws
        /// when a value isn't a JSON string; the caller's catch logs either case.
        /// </summary>
        private static ScanOptions SettingsToOptions(JsonElement jSettings) {
            var scanOptions = new ScanOptions();
            if(jSettings.TryGetProperty("paperSource", out var jElement)) {
                if(!PaperSources.TryGetValue(jElement.GetString()!, out var paperSource)) {
                    throw new ApplicationException(
                            $"Value \"{jElement.GetString()}\" is not a valid page source.");
                }
                scanOptions.PaperSource = paperSource;
            } else {
                scanOptions.PaperSource = PaperSource.Auto;
            }
            if(jSettings.TryGetProperty("pageSize", out jElement)) {
                scanOptions.PageSize = PageSize.Parse(jElement.GetString()!);
                // PageSize.Parse signals an unknown size by returning null, which is checked here.
                if(scanOptions.PageSize == null) {
                    throw new ApplicationException(
                            $"Value \"{jElement.GetString()}\" is not a valid page size.");
                }
            } else {
                scanOptions.PageSize = PageSize.A4;
            }
            if(jSettings.TryGetProperty("dpi", out jElement)) {
                // A number with a fraction, such as 300.5, or one outside the Int32 range fails
                // this check.
                if(!jElement.TryGetInt32(out var dpi)) {
                    throw new ApplicationException(
                            $"Value \"{jElement.GetString()}\" is not a valid dpi value.");
                }
                scanOptions.Dpi = dpi;
            } else {
                scanOptions.Dpi = 300;
            }
            if(jSettings.TryGetProperty("bitDepth", out jElement)) {
                if(!BitDepths.TryGetValue(jElement.GetString()!, out var bitDepth)) {
                    throw new ApplicationException(
                            $"Value \"{jElement.GetString()}\" is not a valid bit depth.");
                }
                scanOptions.BitDepth = bitDepth;
            } else {
                scanOptions.BitDepth = BitDepth.Color;
            }
            return scanOptions;
        }

        /// <summary>
        /// Resolves the output format from the extension before any device work, so a bad file name
        /// fails without touching a scanner. Returns the bare numbered file names, not full paths.
        /// </summary>
        public string[] ScansToImages(
                string deviceId, string folderName, string fileName, string settings) {
            try {
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                // For "scan.png" the extension is ".png" and the lookup key is "png"; "scan" has
                // no extension and is rejected.
                if(extension.Length == 0 || extension[0] != '.' ||
                        !Extensions.TryGetValue(extension[1..], out var imageFileFormat)) {
                    throw new ApplicationException(
                            $"File name \"{fileName}\" does not yield a supported file name " +
                            "extension.");
                }
                using var scanningContext = new ScanningContext(new ImageSharpImageContext());
                var scanController = new ScanController(scanningContext);
                var task = Task.Run(() => scanController.GetDeviceList());
                task.Wait();
                // The device list is fetched again and matched by ID through EqualsIc; an unknown
                // ID is logged and gives an empty array.
                var device = task.Result.FirstOrDefault(d => d.ID.EqualsIc(deviceId));
                if(device == null) {
                    Logger.Current.WriteLine(
                            $"{nameof(ScansToImages)}({nameof(deviceId)}: \"{deviceId}\", " +
                            "...): device not found.");
                    return Array.Empty<string>();
                }
                // Settings such as "dpi": 200, "bitDepth": "Grayscale" become a full object once
                // braces are added, and an empty string gives {} and all defaults.
                var options = SettingsToOptions(JsonDocument.Parse($"{{{settings}}}").
                        RootElement);
                options.Device = device;
                var fileNames = new List<string>();
                Task.Run(async () => {
                    await foreach(var img in scanController.Scan(options)) {
                        using(img) {
                            // Numbering starts at 1 and uses the count before this page is added,
                            // so "scan.png" yields scan1.png, scan2.png and so on in scan order.
                            var numberedFileName = FormattableString.Invariant(
                                    $"{fileNameWithoutExtension}{fileNames.Count + 1}{extension}");
                            img.Save(Path.Combine(folderName, numberedFileName), imageFileFormat);
                            fileNames.Add(numberedFileName);
                        }
                    }
                }).Wait();
                return fileNames.ToArray();
            } catch(Exception exception) {
                Logger.Current.WriteException(exception);
                return Array.Empty<string>();
            }
        }
    }
}
