// Replacement for the ZXing.Net.Bindings.ImageSharp package, which is not served here: a barcode reader for
// ImageSharp images that hands the decoding on to ZXing.Net, with a luminance source made from the pixels.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ZXing.ImageSharp;

public class BarcodeReader<TPixel> : ZXing.BarcodeReader<Image<TPixel>> where TPixel : unmanaged, IPixel<TPixel>
{
   public BarcodeReader() : base(ToLuminanceSource)
   {
   }

   private static LuminanceSource ToLuminanceSource(Image<TPixel> image)
   {
      using var grayImage = image.CloneAs<L8>();
      var luminances = new byte[grayImage.Width * grayImage.Height];
      grayImage.CopyPixelDataTo(luminances);
      return new RGBLuminanceSource(luminances, grayImage.Width, grayImage.Height,
         RGBLuminanceSource.BitmapFormat.Gray8);
   }
}
