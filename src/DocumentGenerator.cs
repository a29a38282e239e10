/*
 * Turns image files into a multi-page PDF with one image per page, and shrinks image files in
 * place so that neither side exceeds a pixel limit. Both methods log their arguments and any
 * exception through Logger.Current and return nothing, so failures show up only in the log.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Runtime.InteropServices;

namespace DalraRa.Utilities {

    [ComVisible(true)]
    [Guid("1bb3a9c8-6a88-87b4-ffc7-37bea5edb1a2")]
    public class DocumentGenerator {

        [ComVisible(true)]
        public void ImagesToPdfPages(string[] imagePaths, string pdfPath) {
            try {
                // Null, empty and whitespace-only paths are dropped, so page indexes follow the
                // kept paths only.
                var validList = new List<string>();
                foreach(var imagePath in imagePaths) {
                    if(!string.IsNullOrWhiteSpace(imagePath)) {
                        validList.Add(imagePath);
                    }
                }
                Logger.Current.WriteLine(
                        $"{nameof(ImagesToPdfPages)}({nameof(imagePaths)}: " +
                        $"\"{string.Join('+', validList)}\", {nameof(pdfPath)}: \"{pdfPath}\")");
                using(var myPdfDocument = new MyPdfDocument()) {
                    for(var i = 0; i != validList.Count; ++i) {
                        var myPdfPage = myPdfDocument.GetNewPage(i);
                        var myPdfPageObject = myPdfPage.GetNewImageObject();
                        using(var image = Image.Load<Rgba32>(validList[i])) {
                            myPdfPageObject.SetBitmap(myPdfPageObject.GetNewBitmap(image));
                            // The identity matrix is set first, then the transform that the page
                            // computes from the image size is applied on top of it.
                            myPdfPageObject.SetMatrix([ 1, 0, 0, 1, 0, 0, ]);
                            myPdfPageObject.Transform(myPdfPage.GetTransform(
                                    image.Width, image.Height));
                        }
                        myPdfPage.InsertPageObject(myPdfPageObject);
                        myPdfPage.GenerateContent();
                    }
                    // Save runs only after every page is built, so a failing image load leaves no
                    // PDF written.
                    myPdfDocument.Save(pdfPath);
                }
            } catch(Exception exception) {
                Logger.Current.WriteException(exception);
            }
        }

        [ComVisible(true)]
        public void MaximizeImage(string imagePath, int maxPixels) {
            try {
                Logger.Current.WriteLine(
                        $"{nameof(MaximizeImage)}({nameof(imagePath)}: \"{imagePath}\", " +
                        $"{nameof(maxPixels)}: {maxPixels})");
                using(var image = Image.Load<Rgba32>(imagePath)) {
                    // Only images with a side above maxPixels are resized and rewritten. A 0 in
                    // Resize keeps the aspect ratio, so a 4000x3000 image with maxPixels 2000
                    // becomes 2000x1500; square images take the height branch with the same
                    // result.
                    if(image.Width > maxPixels || image.Height > maxPixels) {
                        if(image.Width > image.Height) {
                            image.Mutate(i => i.Resize(maxPixels, 0));
                        } else {
                            image.Mutate(i => i.Resize(0, maxPixels));
                        }
                        image.Save(imagePath);
                    }
                }
            } catch(Exception exception) {
                Logger.Current.WriteException(exception);
            }
        }
    }
}
