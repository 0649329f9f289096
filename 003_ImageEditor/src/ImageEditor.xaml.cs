/*
 * Edits one picture whose path another process leaves in a named memory-mapped file, then writes
 * the saved file's path back into the same mapping. At construction the path is read and the
 * picture is loaded into a Bitmap and three BGRA OpenCV mats: a working copy (source), a base that
 * slider edits are reapplied to (oldSource) and the untouched original used by reset
 * (protoSource). Releasing the mouse over the window's controls rebuilds the working copy from the
 * base by hue/saturation and then brightness/contrast/transparency. Flips and colour removal
 * change the working copy and the base. A dashed crop frame with eight drag handles lies over the
 * shown picture, and its last committed position, scaled from display units to pixels, picks the
 * region that is saved before the process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Drawing;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Controls;
using System.Text;
using System.Windows.Shapes;
using System.Windows.Media;
using System.IO.MemoryMappedFiles;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;
using Rectangle = System.Windows.Shapes.Rectangle;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using VideoEditor;

namespace ImageEditor
{
    public partial class Editor : MovedWindow
    {
        /// <summary>
        /// Path written back to the shared mapping: a new free file name on save, or the word
        /// "cancel" on exit.
        /// </summary>
        private string pathOutImage;
        private string pathInImage;
        private Bitmap bitmap;
        /// <summary>
        /// Working BGRA image; rebuilt from oldSource on each slider release and converted to
        /// bitmap for display.
        /// </summary>
        private Mat source;
        /// <summary>
        /// Base image that slider edits start from, so edits replace rather than stack; flips and
        /// colour removal are applied to it so they survive the next slider change.
        /// </summary>
        private Mat oldSource;
        /// <summary>
        /// Unchanged BGRA copy of the loaded picture, used only by reset.
        /// </summary>
        private Mat protoSource;
        /// <summary>
        /// True between pressing a crop handle and releasing the mouse.
        /// </summary>
        private bool isDown;
        /// <summary>
        /// Colour-removal mode; most other buttons and handle presses switch it off.
        /// </summary>
        private bool isDelColor;
        /// <summary>
        /// Name of the handle being dragged, matched as a string in imageRedactorGrid_MouseMove;
        /// set to "" on release.
        /// </summary>
        private string thingName;
        /// <summary>
        /// Pointer position on the canvas where a handle drag began.
        /// </summary>
        private Point startCut;
        /// <summary>
        /// Dashed crop frame drawn over the picture on backgroundCanvas.
        /// </summary>
        private Rectangle borderCut;
        /// <summary>
        /// Eight round handles: four at the frame's corners and four at the middles of its edges.
        /// </summary>
        private Ellipse leftTopThing;
        private Ellipse leftThing;
        private Ellipse leftBottomThing;
        private Ellipse bottomThing;
        private Ellipse rightBottomThing;
        private Ellipse rightThing;
        private Ellipse rightTopThing;
        private Ellipse topThing;
        /// <summary>
        /// Canvas position of the shown picture after changePictureImgSize has centred it.
        /// </summary>
        private double imageLeft;
        private double imageTop;
        /// <summary>
        /// Fixed top-left corner of the shown picture; no frame edge may go left of or above it.
        /// </summary>
        private double borderLeft;
        private double borderTop;
        /// <summary>
        /// Full width and height of the shown picture, fixed when the frame is created; with
        /// borderLeft and borderTop they bound every drag.
        /// </summary>
        private double oldBorderWidth;
        private double oldBorderHeight;
        /// <summary>
        /// Crop frame as committed on the last mouse release. During a drag the edge that is not
        /// moving is taken from these, so each move recomputes from the same anchor instead of
        /// adding up.
        /// </summary>
        private double newBorderWidth;
        private double newBorderHeight;
        private double newBorderLeft;
        private double newBorderTop;
        /// <summary>
        /// Display units per bitmap pixel, set by changePictureImgSize; clicks and the crop frame
        /// are divided by it to get pixel coordinates.
        /// </summary>
        private double percent;

        /// <summary>
        /// Polls the shared mapping for the incoming path. Layout used here and by SendImagePath: a
        /// UInt16 byte count at offset 54, then that many UTF-8 bytes from offset 56.
        /// </summary>
        private void ReadImagePath()
        {
            int tries = 0;
            // Up to 1000 attempts in a row with no pause; any exception, such as the mapping not
            // existing yet, counts as one failed try.
            while (tries < 1000)
            {
                try
                {
                    var MMF = MemoryMappedFile.OpenExisting("SOVAMESSANGER");
                    var MMFView = MMF.CreateViewAccessor();
                    // The length is read first so the buffer matches the stored path exactly.
                    UInt16 pathLenth = MMFView.ReadUInt16(54);
                    var buffer = new byte[pathLenth];
                    MMFView.ReadArray<byte>(56, buffer, 0, buffer.Length);
                    MMFView.Dispose();
                    MMF.Dispose();
                    
                    // A length of 0 or 1 is treated as no path: the window stays empty. Start is
                    // queued on the dispatcher instead of being called here, so it runs after the
                    // constructor returns.
                    if (pathLenth > 1)
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Start(Encoding.UTF8.GetString(buffer));
                        }));

                    // A successful read ends polling whether or not a path was found.
                    return;
                }
                catch
                {
                    tries++; continue;
                }
            }
            // Reached only after 1000 failed opens; the window closes from inside the constructor.
            Close();
        }

        /// <summary>
        /// Writes pathOutImage into the mapping with the same length-then-bytes layout
        /// ReadImagePath reads. If the named mapping cannot be opened, a new 1000-byte one is
        /// created under the same name and written instead.
        /// </summary>
        private void SendImagePath()
        {
            // The length written is the UTF-8 byte count, not the character count; for "cancel" it
            // is 6.
            byte[] bytes = Encoding.UTF8.GetBytes(pathOutImage);

            try
            {
                var MMFView = MemoryMappedFile.OpenExisting("SOVAMESSANGER").CreateViewAccessor();

                MMFView.Write(54, (UInt16)bytes.Length);
                MMFView.WriteArray<byte>(56, bytes, 0, bytes.Length);
            }
            catch
            {
                var MMFView = MemoryMappedFile.CreateNew("SOVAMESSANGER", 1000).CreateViewAccessor();

                MMFView.Write(54, (UInt16)bytes.Length);
                MMFView.WriteArray<byte>(56, bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Loads the picture from disk, makes it the output path for now (saveBitmap replaces that
        /// with a free name), and builds the mats.
        /// </summary>
        private void Start(string path)
        {
            bitmap = new Bitmap(path);
            pathOutImage = pathInImage = path;

            loadMat();
        }

        /// <summary>
        /// The component tree must exist before ReadImagePath, because the queued Start and a
        /// possible Close act on this window.
        /// </summary>
        public Editor()
        {
            InitializeComponent();
            ReadImagePath();
        }

        /// <summary>
        /// Places the background rectangle and picture box at fixed fractions of the canvas size.
        /// Example: a 1000x600 canvas gives imageLeft 71, imageTop 48, a box of 840x480 and a 40x40
        /// stick marker. changePictureImgSize must run after this, since it shrinks the box set
        /// here.
        /// </summary>
        private void changeSizes()
        {
            Size sizeImage = backgroundCanvas.RenderSize;
            imageLeft = Math.Round(sizeImage.Width * 0.071);
            imageTop = Math.Round(sizeImage.Height * 0.080);
            Canvas.SetLeft(backgroundRectangle, imageLeft);
            Canvas.SetTop(backgroundRectangle, imageTop);
            Canvas.SetLeft(pictureImg, imageLeft);
            Canvas.SetTop(pictureImg, imageTop);

            pictureImg.Width = Math.Round(sizeImage.Width * 0.84);
            pictureImg.Height = Math.Round(sizeImage.Height * 0.8);
            stickRect.Width = Math.Round(sizeImage.Width * 0.04);
            stickRect.Height = Math.Round(sizeImage.Height * 0.066);
        }

        /// <summary>
        /// Fits the picture into the pictureImg box while keeping the aspect ratio: by height when it
        /// is relatively taller than the box, else by width. It is centred along the other side.
        /// percent is display units per bitmap pixel. Example: a 1000x2000 bitmap in a 400-high box
        /// is shown 200 wide, so percent is 0.2.
        /// </summary>
        private void changePictureImgSize()
        {
            // Cross-multiplied form of bitmap aspect (height/width) >= box aspect, which avoids
            // division. Example: bitmap 1000x2000 in an 840x480 box gives 2000*840 >= 1000*480, so
            // it fits by height.
            if (bitmap.Height * pictureImg.Width >= bitmap.Width * pictureImg.Height)
            {
                // Width that keeps the bitmap's aspect at the box's full height; 480*1000/2000 =
                // 240.
                double newPictureWidth = (pictureImg.Height * bitmap.Width) / bitmap.Height;
                if (pictureImg.Width < newPictureWidth) backgroundRectangle.Width = newPictureWidth;
                else
                {
                    backgroundRectangle.Width = pictureImg.Width;
                    // Half of the unused width moves the picture right so it is centred:
                    // (840-240)/2 = 300 is added to imageLeft.
                    imageLeft += (pictureImg.Width - newPictureWidth) / 2;
                }
                Canvas.SetLeft(pictureImg, imageLeft);

                pictureImg.Width = newPictureWidth;
                // 240/1000 = 0.24 display units per pixel.
                percent = newPictureWidth / bitmap.Width;

                backgroundRectangle.Height = pictureImg.Height;
            }
            else
            {
                // Width-fitting case, same steps with the axes swapped: a 2000x1000 bitmap in
                // 840x480 is shown 420 high, centred with (480-420)/2 = 30 added to imageTop.
                double newPictureHeight = (pictureImg.Width * bitmap.Height) / bitmap.Width;
                if (pictureImg.Height < newPictureHeight) backgroundRectangle.Height = newPictureHeight;
                else
                {
                    backgroundRectangle.Height = pictureImg.Height;
                    imageTop += (pictureImg.Height - newPictureHeight) / 2;
                }
                Canvas.SetTop(pictureImg, imageTop);

                pictureImg.Height = newPictureHeight;
                percent = newPictureHeight / bitmap.Height;

                backgroundRectangle.Width = pictureImg.Width;
            }
        }

        /// <summary>
        /// Builds the three BGRA mats from the current bitmap. oldSource and protoSource are
        /// allocated as 4-channel here, and CopyTo reallocates them if sizes or types differ.
        /// </summary>
        private void loadMat()
        {
            source = BitmapToMat(bitmap);
            oldSource = new Mat(source.Height, source.Width, MatType.CV_8UC4);
            protoSource = new Mat(source.Height, source.Width, MatType.CV_8UC4); 
            
            // Split().Length is the channel count. A 3-channel picture gets an alpha channel so
            // all later per-pixel code can read Vec4b values.
            if (source.Split().Length == 3) source = rgbToRgba(source);
            
            source.CopyTo(oldSource);
            source.CopyTo(protoSource);
        }

        /// <summary>
        /// Shows the current bitmap; every path that changes bitmap calls this afterwards to
        /// refresh the view.
        /// </summary>
        private void insertImage()
        {
            pictureImg.Source = setBitmapImage();
        }

        /// <summary>
        /// Encodes bitmap as PNG into memory and decodes it as a WPF image.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage setBitmapImage()
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit, which lets the using block
                // dispose the MemoryStream before the image is shown.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Saves the cropped picture under a free name, reports the path through the mapping and
        /// ends the process.
        /// </summary>
        private void saveBitmap()
        {
            int i = 0;
            // pathOutImage starts as the input path, which normally exists. In that case the first
            // free name of the form "name(1).png", "name(2).png" and so on in the same folder is
            // used.
            while (File.Exists(pathOutImage))
            {
                // Example: for input photo.jpg, if photo(1).png exists, photo(2).png is tried
                // next; the folder and base name always come from the input path.
                pathOutImage = Path.GetDirectoryName(pathInImage) + @"\" + Path.GetFileNameWithoutExtension(pathInImage)
                                                                + "(" + ++i + ").png";
            }

            // Cropping happens after the name is chosen and before the write, so only the framed
            // region is saved.
            cutFckngImg();
            bitmap.Save(pathOutImage);

            SendImagePath();
            // Environment.Exit runs from a background task, ending the whole process rather than
            // just closing this window.
            Task.Factory.StartNew(new Action(() => { Environment.Exit(0); }));
        }

        /// <summary>
        /// Mirrors the picture left-to-right (RotateNoneFlipX). oldSource is mirrored too, through
        /// a round trip via Bitmap, so later slider edits stay aligned with what is shown.
        /// protoSource is not mirrored, so reset brings back the original orientation.
        /// </summary>
        private void verticalReflection()
        {
            bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
            Bitmap oldBitmap = MatToBitmap(oldSource);
            oldBitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
            oldSource = BitmapToMat(oldBitmap);

            // source is rebuilt from the shown bitmap, so edits already visible carry into the
            // mirrored working copy.
            source = BitmapToMat(bitmap);
            // Converting a bitmap can give three channels; the alpha is restored so source stays
            // BGRA.
            if (source.Channels() == 3) source = rgbToRgba(source);

            insertImage();
        }

        /// <summary>
        /// Same steps as verticalReflection with Rotate180FlipX, which is equal to a top-to-bottom
        /// flip.
        /// </summary>
        private void horizontalReflection()
        {
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            Bitmap oldBitmap = MatToBitmap(oldSource);
            oldBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            oldSource = BitmapToMat(oldBitmap);

            source = BitmapToMat(bitmap);
            if (source.Channels() == 3) source = rgbToRgba(source);

            insertImage();
        }

        /// <summary>
        /// Thin wrappers over the OpenCvSharp converters, also used from the background task in
        /// pictureImg_PreviewMouseLeftButtonDown.
        /// </summary>
        public static Bitmap MatToBitmap(Mat image)
        {
            return BitmapConverter.ToBitmap(image);
        }

        public static Mat BitmapToMat(Bitmap image)
        {
            return BitmapConverter.ToMat(image);
        }

        /// <summary>
        /// Returns a new 4-channel copy of a BGR mat with an added alpha channel at full opacity.
        /// </summary>
        public Mat rgbToRgba(Mat src)
        {
            Mat dst = new Mat(src.Height, src.Width, MatType.CV_8UC4);
            Cv2.CvtColor(src, dst, ColorConversionCodes.BGR2BGRA);

            return dst;
        }

        /// <summary>
        /// Applies brightness and contrast to the colour channels of src and sets alpha from
        /// oldSource minus transparency, storing the result as a new source. src must be 4-channel
        /// and the same size as oldSource, since both are read at the same row and column.
        /// </summary>
        private void updateBrightnessContrast(Mat src, int brightness, float contrast, float transparency)
        {
            Mat resultMat = new Mat(src.Height, src.Width, MatType.CV_8UC4);
            // The slider values are offset: brightness 100 means no change, and contrast is stored
            // times ten, so 10 means a factor of 1. These are the values resetBtn_Click restores.
            brightness -= 100;
            contrast /= 10;
            src.CvtColor(ColorConversionCodes.BGR2BGRA);
            for (int rows = 0; rows < src.Height; rows++)
            {
                for (int cols = 0; cols < src.Width; cols++)
                {
                    // Colour comes from the working copy (already hue/saturation-adjusted); alpha
                    // comes from the base, so transparency is not applied twice on repeated slider
                    // releases.
                    Vec4b intensity = src.Get<Vec4b>(rows, cols);
                    Vec4b temp = new Vec4b();
                    Vec4b oldIntensity = oldSource.Get<Vec4b>(rows, cols);
                    
                    // Example: brightness slider 120 and contrast 15 give offset 20 and factor
                    // 1.5, so a channel of 100 becomes 170 and a channel of 200 would be 320,
                    // clamped to 255.
                    float tmpNum = intensity.Item0 * contrast + brightness;
                    if (tmpNum > 255) tmpNum = 255;
                    if (tmpNum < 0) tmpNum = 0;
                    temp.Item0 = (byte)(tmpNum);
                    tmpNum = intensity.Item1 * contrast + brightness;
                    if (tmpNum > 255) tmpNum = 255;
                    if (tmpNum < 0) tmpNum = 0;
                    temp.Item1 = (byte)(tmpNum);
                    tmpNum = intensity.Item2 * contrast + brightness;
                    if (tmpNum > 255) tmpNum = 255;
                    if (tmpNum < 0) tmpNum = 0;
                    temp.Item2 = (byte)(tmpNum);
                    // Transparency lowers opacity directly: an opaque pixel (255) with
                    // transparency 55 gets alpha 200; results below 0 are clamped to 0.
                    tmpNum = oldIntensity.Item3 - transparency;
                    if (tmpNum > 255) tmpNum = 255;
                    if (tmpNum < 0) tmpNum = 0;
                    temp.Item3 = (byte)(tmpNum);

                    resultMat.Set(rows, cols, temp);
                }
            }

            // source now points to a new mat; the mat passed in is no longer used.
            source = resultMat;
        }

        /// <summary>
        /// Converts src to HSV, moves hue and saturation toward 255 (positive values) or toward 0
        /// (negative values) by the given percentage, and converts the result back to BGR and then
        /// BGRA into source.
        /// </summary>
        private void updateColorHueSaturation(Mat src, int hue, int saturation)
        {
            Mat hsvMat = new Mat(src.Width, src.Height, MatType.CV_8UC2, new Scalar(3));
            // CvtColor allocates the HSV output with the right size and three channels, so the
            // shape set just above does not matter.
            Cv2.CvtColor(src, hsvMat, ColorConversionCodes.BGR2HSV);
            for (int rows = 0; rows < hsvMat.Height; rows++)
            {
                for (int cols = 0; cols < hsvMat.Width; cols++)
                {
                    Vec3b intensity = hsvMat.Get<Vec3b>(rows, cols);
                    
                    // Positive amounts close the given percentage of the gap to 255. Example: hue
                    // 100 with +50 gives 100 + 155*50/100 = 177 in integer arithmetic.
                    if (hue > 0)
                    {
                        int tmpNum = intensity[0] + (255 - intensity[0]) * hue / 100;
                        if (tmpNum > 255) tmpNum = 255;
                        intensity[0] = (byte)tmpNum;
                    }
                    if (hue < 0)
                    {
                        // Negative amounts remove that percentage of the current value: 100 with
                        // -50 gives 100 - 50 = 50. A value of 0 leaves the channel unchanged.
                        int tmpNum = intensity[0] + (intensity[0] * hue / 100);
                        if (tmpNum < 0) tmpNum = 0;
                        intensity[0] = (byte)tmpNum;
                    }

                    // Saturation uses the same rule as hue on the second HSV channel.
                    if (saturation > 0)
                    {
                        int tmpNum = intensity[1] + (255 - intensity[1]) * saturation / 100;
                        if (tmpNum > 255) tmpNum = 255;
                        intensity[1] = (byte)tmpNum;
                    }
                    if (saturation < 0)
                    {
                        int tmpNum = intensity[1] + (intensity[1] * saturation / 100);
                        if (tmpNum < 0) tmpNum = 0;
                        intensity[1] = (byte)tmpNum;
                    }

                    hsvMat.Set(rows, cols, intensity);
                }
            }

            // Back to BGR into src, then to BGRA into source, so updateBrightnessContrast can read
            // four channels.
            Cv2.CvtColor(hsvMat, src, ColorConversionCodes.HSV2BGR);
            Cv2.CvtColor(src, source, ColorConversionCodes.BGR2BGRA);
            source = src;
        }

        /// <summary>
        /// Reapplies all five sliders on mouse release. The order matters: the working copy is
        /// first reset from oldSource, so each release gives the absolute result of the current
        /// slider values rather than stacking on the previous result.
        /// </summary>
        private void changeImg_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignored until a picture has been loaded.
            if (bitmap != null)
            {
                int Hue = (int)hueSlider.Value;
                int Saturation = (int)saturationSlider.Value;
                int Brightness = (int)brightnessSlider.Value;
                float Contrast = (float)contrastSlider.Value;
                float Transparency = (float)transparencySlider.Value;

                oldSource.CopyTo(source);
                // Hue and saturation first, then brightness, contrast and transparency on that
                // result.
                updateColorHueSaturation(source, Hue, Saturation);
                updateBrightnessContrast(source, Brightness, Contrast, Transparency);

                // The bitmap is rebuilt from the mats, so flips, cropping and saving all see the
                // adjusted picture.
                bitmap = MatToBitmap(source);
                insertImage();
            }
        }

        /// <summary>
        /// Reports "cancel" through the mapping instead of a file path, then closes without saving.
        /// </summary>
        private void exitBtn_Click(object sender, RoutedEventArgs e)
        {
            pathOutImage = "cancel";
            SendImagePath();
            Close();
        }

        /// <summary>
        /// Each of these buttons does nothing without a picture and switches colour-removal mode
        /// off first.
        /// </summary>
        private void verticalReflectionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (bitmap == null) return;
            // Only the reset of isDelColor depends on the if; the call after it on the same line
            // always runs.
            if (isDelColor) isDelColor = false; verticalReflection();
        }

        private void horizontalReflectionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (bitmap == null) return;
            if (isDelColor) isDelColor = false; horizontalReflection();
        }

        /// <summary>
        /// Turns colour-removal mode off, then saves, crops and exits through saveBitmap.
        /// </summary>
        private void savePicBtn_Click(object sender, RoutedEventArgs e)
        {
            if (bitmap == null) return;
            if (isDelColor) isDelColor = false; saveBitmap();
        }

        /// <summary>
        /// Restores the loaded picture into the bitmap and both working mats and moves the sliders
        /// back to neutral. The slider changes are not reprocessed here because processing only
        /// happens on mouse release, and the crop frame is left where it is.
        /// </summary>
        private void resetBtn_Click(object sender, RoutedEventArgs e)
        {
            if (bitmap == null) return;
            if (isDelColor) isDelColor = false;
            // protoSource keeps the original orientation, so flips are undone as well as slider
            // edits and colour removal.
            bitmap = MatToBitmap(protoSource);
            protoSource.CopyTo(source);
            protoSource.CopyTo(oldSource);
            insertImage();
            isDelColor = false;
            // Neutral values: brightness offset 0, contrast factor 1, no transparency, no hue or
            // saturation shift.
            brightnessSlider.Value = 100;
            contrastSlider.Value = 10;
            transparencySlider.Value = 0;
            hueSlider.Value = 0;
            saturationSlider.Value = 0;
        }

        /// <summary>
        /// Sizes the shadow path to the shown picture and sets both of its rectangles to the full
        /// picture. notShadowRect is the one later moved to match the crop frame as handles are
        /// dragged, in coordinates relative to pictureImg.
        /// </summary>
        private void createMask()
        {
            shadowPath.Width = pictureImg.Width;
            shadowPath.Height = pictureImg.Height;
            Canvas.SetLeft(shadowPath, imageLeft);
            Canvas.SetTop(shadowPath, imageTop);

            Size sizeMask = new Size(pictureImg.Width, pictureImg.Height);
            shadowRect.Rect = new Rect(sizeMask);
            notShadowRect.Rect = new Rect(sizeMask);
        }

        /// <summary>
        /// Creates the crop frame over the whole shown picture and the eight handles around it. It
        /// must run after changePictureImgSize, because the frame's origin and limits are taken
        /// from the centred imageLeft, imageTop and final picture size.
        /// </summary>
        private void createBorderCut()
        {
            borderCut = new Rectangle();
            borderCut.Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            borderCut.StrokeThickness = 2;
            borderCut.StrokeDashArray = new DoubleCollection() { 2 };
            borderCut.Width = pictureImg.Width;
            borderCut.Height = pictureImg.Height;
            // At first, the fixed picture origin and the committed frame origin are the same
            // point.
            borderLeft = newBorderLeft = imageLeft;
            borderTop = newBorderTop = imageTop;
            Canvas.SetLeft(borderCut, borderLeft);
            Canvas.SetTop(borderCut, borderTop);
            
            // Full picture size is kept as the drag limit (old*) and also as the committed frame
            // size (new*), so cropping before any drag takes the whole picture.
            oldBorderHeight = newBorderHeight = borderCut.Height;
            oldBorderWidth = newBorderWidth = borderCut.Width;

            // Frame at Z 1 sits above the picture; handles get Z 2 in createThing so they stay on
            // top of the frame.
            Panel.SetZIndex(borderCut, 1);

            backgroundCanvas.Children.Add(borderCut);

            leftTopThing = createThing(leftTopThing);
            setEllBackground(leftTopThing, "leftTopThing.png");
            // Each handle is moved back by offsetThing (half its 40-unit size) so its centre lies
            // on the corner or edge midpoint it controls.
            Canvas.SetLeft(leftTopThing, borderLeft - offsetThing);
            Canvas.SetTop(leftTopThing, borderTop - offsetThing);
            backgroundCanvas.Children.Add(leftTopThing);

            leftThing = createThing(leftThing);
            setEllBackground(leftThing, "leftRightThing.png");
            Canvas.SetLeft(leftThing, borderLeft - offsetThing);
            Canvas.SetTop(leftThing, borderTop + (borderCut.Height / 2) - offsetThing);
            backgroundCanvas.Children.Add(leftThing);

            leftBottomThing = createThing(leftBottomThing);
            // Diagonally opposite corners share one image: bottom-left uses the top-right image
            // and bottom-right uses the top-left image.
            setEllBackground(leftBottomThing, "rightTopThing.png");
            Canvas.SetLeft(leftBottomThing, borderLeft - offsetThing);
            Canvas.SetTop(leftBottomThing, borderTop + borderCut.Height - offsetThing);
            backgroundCanvas.Children.Add(leftBottomThing);

            bottomThing = createThing(bottomThing);
            setEllBackground(bottomThing, "topBottomThing.png");
            Canvas.SetLeft(bottomThing, borderLeft + borderCut.Width / 2 - offsetThing);
            Canvas.SetTop(bottomThing, borderTop + borderCut.Height - offsetThing);
            backgroundCanvas.Children.Add(bottomThing);

            rightBottomThing = createThing(rightBottomThing);
            setEllBackground(rightBottomThing, "leftTopThing.png");
            Canvas.SetLeft(rightBottomThing, borderLeft + borderCut.Width - offsetThing);
            Canvas.SetTop(rightBottomThing, borderTop + borderCut.Height - offsetThing);
            backgroundCanvas.Children.Add(rightBottomThing);

            rightThing = createThing(rightThing);
            setEllBackground(rightThing, "leftRightThing.png");
            Canvas.SetLeft(rightThing, borderLeft + borderCut.Width - offsetThing);
            Canvas.SetTop(rightThing, borderTop + borderCut.Height / 2 - offsetThing);
            backgroundCanvas.Children.Add(rightThing);

            rightTopThing = createThing(rightTopThing);
            setEllBackground(rightTopThing, "rightTopThing.png");
            Canvas.SetLeft(rightTopThing, borderLeft + borderCut.Width - offsetThing);
            Canvas.SetTop(rightTopThing, borderTop - offsetThing);
            backgroundCanvas.Children.Add(rightTopThing);

            topThing = createThing(topThing);
            setEllBackground(topThing, "topBottomThing.png");
            Canvas.SetLeft(topThing, borderLeft + borderCut.Width / 2 - offsetThing);
            Canvas.SetTop(topThing, borderTop - offsetThing);
            backgroundCanvas.Children.Add(topThing);
        }

        /// <summary>
        /// Returns a new 40x40 handle wired to thing_PreviewMouseLeftButtonDown; the value passed
        /// in is replaced and not read.
        /// </summary>
        private Ellipse createThing(Ellipse ellipse)
        {
            ellipse = new Ellipse();
            ellipse.Width = 40;
            ellipse.Height = 40;
            ellipse.PreviewMouseLeftButtonDown += thing_PreviewMouseLeftButtonDown;
            Panel.SetZIndex(ellipse, 2);

            return ellipse;
        }

        private void setEllBackground(Ellipse ellipse, string nameOfPng)
        {
            // Loads a PNG from the application's resources under a relative "content/" URI.
            var imgSource = Application.GetResourceStream(new Uri("content/" + nameOfPng, UriKind.Relative));

            var image = new System.Windows.Media.Imaging.BitmapImage();
            using (var stream = imgSource.Stream)
            {
                stream.Position = 0;
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad decodes during EndInit, so the resource stream can be disposed by the
                // using block.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.EndInit();
            }

            ellipse.Fill = new ImageBrush(image);
            ellipse.Stroke = new SolidColorBrush(Colors.Gray);
        }

        /// <summary>
        /// Starts a drag: records which handle was pressed and captures the mouse to the canvas.
        /// Capture keeps MouseMove and the release reaching the window even when the pointer moves
        /// faster than the handle or leaves it.
        /// </summary>
        private void thing_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isDelColor) isDelColor = false;

            isDown = true;
            startCut = Mouse.GetPosition(backgroundCanvas);
            Mouse.Capture(backgroundCanvas);

            // sender is compared by reference with each handle field; exactly one matches, since
            // each handle is a distinct Ellipse.
            if (sender == leftTopThing) thingName = "leftTopThing";
            if (sender == leftThing) thingName = "leftThing";
            if (sender == leftBottomThing) thingName = "leftBottomThing";
            if (sender == bottomThing) thingName = "bottomThing";
            if (sender == rightBottomThing) thingName = "rightBottomThing";
            if (sender == rightThing) thingName = "rightThing";
            if (sender == rightTopThing) thingName = "rightTopThing";
            if (sender == topThing) thingName = "topThing";
        }

        /// <summary>
        /// Minimum frame width and height in display units; a moving edge must stay at least this
        /// far from the opposite edge.
        /// </summary>
        const double minBorderWidth = 30;
        const double minBorderHeight = 30;
        /// <summary>
        /// Half of the 40-unit handle size; handle position = point - offsetThing centres the
        /// handle on that point.
        /// </summary>
        const double offsetThing = 20;
        /// <summary>
        /// Ends a handle drag and commits the frame's current size and position into the new*
        /// fields, which the next drag uses as its anchor and cutFckngImg uses for cropping.
        /// </summary>
        private void imageRedactorGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDown)
            {
                isDown = false;
                thingName = "";
                Mouse.Capture(null);

                newBorderHeight = borderCut.Height;
                newBorderWidth = borderCut.Width;
                // The frame's left and top are read back from the top-left handle plus
                // offsetThing, which gives the frame corner because that handle is always kept
                // offsetThing above and left of it.
                newBorderLeft = leftTopThing.TranslatePoint(new Point(0, 0), backgroundCanvas).X + offsetThing;
                newBorderTop = leftTopThing.TranslatePoint(new Point(0, 0), backgroundCanvas).Y + offsetThing;
            }
        }

        /// <summary>
        /// In colour-removal mode, moves the stick marker with the pointer. During a handle drag,
        /// moves the dragged edges. An edge follows the pointer only while the pointer is inside
        /// the picture and at least minBorderWidth or minBorderHeight from the committed opposite
        /// edge. Past the picture's edge it snaps to that edge. Otherwise it stays at its last
        /// accepted place.
        /// </summary>
        private void imageRedactorGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDelColor)
            {
                // The marker's offset of (-3, -10) is kept fixed relative to the pointer.
                Point position = e.GetPosition(backgroundCanvas);
                Canvas.SetLeft(stickRect, position.X - 3);
                Canvas.SetTop(stickRect, position.Y - 10);
            }

            // Dragging is ignored while colour-removal mode is on.
            if (isDown && !isDelColor)
            {
                Point position;
                // Top-left corner: the left and top edges move, and the committed right and bottom
                // edges stay fixed.
                if (thingName == "leftTopThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    // Example: committed frame left 100, width 400 (right edge 500), picture
                    // starting at 71; the pointer X is accepted from 71 up to 470, and at X 150
                    // the frame becomes 350 wide.
                    if (position.X >= borderLeft && position.X <= borderLeft + oldBorderWidth
                        && position.X <= newBorderLeft + newBorderWidth - minBorderWidth)
                    {
                        Canvas.SetLeft(leftTopThing, position.X - offsetThing);
                        Canvas.SetLeft(leftThing, position.X - offsetThing);
                        Canvas.SetLeft(leftBottomThing, position.X - offsetThing);
                        Canvas.SetLeft(borderCut, position.X);
                        borderCut.Width = (newBorderWidth + newBorderLeft) - position.X;

                        Canvas.SetLeft(topThing, position.X + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(bottomThing, position.X + borderCut.Width / 2 - offsetThing);
                    }
                    // Same rule vertically, keeping the committed bottom edge fixed.
                    if (position.Y >= borderTop && position.Y <= borderTop + oldBorderHeight
                        && position.Y <= newBorderTop + newBorderHeight - minBorderHeight)
                    {
                        Canvas.SetTop(leftTopThing, position.Y - offsetThing);
                        Canvas.SetTop(topThing, position.Y - offsetThing);
                        Canvas.SetTop(rightTopThing, position.Y - offsetThing);
                        Canvas.SetTop(borderCut, position.Y);
                        borderCut.Height = (newBorderHeight + newBorderTop) - position.Y;

                        Canvas.SetTop(leftThing, (position.Y + borderCut.Height / 2) - offsetThing);
                        Canvas.SetTop(rightThing, (position.Y + borderCut.Height / 2) - offsetThing);
                    }
                    // Pointer left of the picture: the left edge snaps to the picture's left edge
                    // and the right-side handles are placed again at the fixed right edge.
                    if (position.X < borderLeft)
                    {
                        Canvas.SetLeft(leftTopThing, borderLeft - offsetThing);
                        Canvas.SetLeft(leftThing, borderLeft - offsetThing);
                        Canvas.SetLeft(leftBottomThing, borderLeft - offsetThing);
                        Canvas.SetLeft(borderCut, borderLeft);
                        borderCut.Width = (newBorderWidth + newBorderLeft) - borderLeft;
                        Canvas.SetLeft(bottomThing, borderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(topThing, borderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(rightBottomThing, borderCut.Width + borderLeft - offsetThing);
                        Canvas.SetLeft(rightThing, borderCut.Width + borderLeft - offsetThing);
                        Canvas.SetLeft(rightTopThing, borderCut.Width + borderLeft - offsetThing);
                    }
                    // Pointer above the picture: the top edge snaps to the picture's top and all
                    // handles below are placed again from that top.
                    if (position.Y < borderTop)
                    {
                        Canvas.SetTop(leftTopThing, borderTop - offsetThing);
                        Canvas.SetTop(topThing, borderTop - offsetThing);
                        Canvas.SetTop(rightTopThing, borderTop - offsetThing);
                        Canvas.SetTop(borderCut, borderTop);
                        borderCut.Height = (newBorderHeight + newBorderTop) - borderTop;

                        Canvas.SetTop(leftThing, borderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, borderTop + borderCut.Height / 2 - offsetThing);

                        Canvas.SetTop(leftBottomThing, borderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(bottomThing, borderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(rightBottomThing, borderTop + borderCut.Height - offsetThing);
                    }
                    // notShadowRect uses pictureImg coordinates. pictureImg starts at borderLeft,
                    // so translatePoint.X is frame left minus borderLeft and the width works out
                    // to fixed right edge minus frame left: with right edge 500, borderLeft 71 and
                    // frame at 150, 500 - 71 - 79 = 350.
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    double normalShadowWidth = (newBorderWidth + newBorderLeft) - borderLeft - translatePoint.X;
                    double normalShadowHeight = (newBorderHeight + newBorderTop) - borderTop - translatePoint.Y;
                    notShadowRect.Rect = new Rect(translatePoint, new Size(normalShadowWidth, normalShadowHeight));
                }
                // Left-edge handle: horizontal rule only; the height stays unchanged.
                if (thingName == "leftThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    if (position.X >= borderLeft && position.X <= borderLeft + oldBorderWidth
                        && position.X <= newBorderLeft + newBorderWidth - minBorderWidth)
                    {
                        Canvas.SetLeft(leftThing, position.X - offsetThing);
                        Canvas.SetLeft(leftTopThing, position.X - offsetThing);
                        Canvas.SetLeft(leftBottomThing, position.X - offsetThing);
                        Canvas.SetLeft(borderCut, position.X);
                        borderCut.Width = (newBorderWidth + newBorderLeft) - position.X;

                        Canvas.SetLeft(topThing, position.X + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(bottomThing, position.X + borderCut.Width / 2 - offsetThing);
                    }
                    // Snap to the picture's left edge, as in the top-left case.
                    if (position.X < borderLeft)
                    {
                        Canvas.SetLeft(leftTopThing, borderLeft - offsetThing);
                        Canvas.SetLeft(leftThing, borderLeft - offsetThing);
                        Canvas.SetLeft(leftBottomThing, borderLeft - offsetThing);
                        Canvas.SetLeft(borderCut, borderLeft);
                        borderCut.Width = (newBorderWidth + newBorderLeft) - borderLeft;
                        Canvas.SetLeft(bottomThing, borderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(topThing, borderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(rightBottomThing, borderCut.Width + borderLeft - offsetThing);
                        Canvas.SetLeft(rightThing, borderCut.Width + borderLeft - offsetThing);
                        Canvas.SetLeft(rightTopThing, borderCut.Width + borderLeft - offsetThing);
                    }
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg);//normal shadow
                    double normalShadowWidth = (newBorderWidth + newBorderLeft) - borderLeft - translatePoint.X;
                    notShadowRect.Rect = new Rect(translatePoint, new Size(normalShadowWidth, borderCut.Height));
                }
                // Bottom-left corner: the left edge follows the top-left rule, and the bottom edge
                // moves with the committed top edge fixed.
                if (thingName == "leftBottomThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    if (position.X >= borderLeft && position.X <= borderLeft + oldBorderWidth
                        && position.X <= newBorderLeft + newBorderWidth - minBorderWidth)
                    {
                        Canvas.SetLeft(leftTopThing, position.X - offsetThing);
                        Canvas.SetLeft(leftThing, position.X - offsetThing);
                        Canvas.SetLeft(leftBottomThing, position.X - offsetThing);
                        Canvas.SetLeft(borderCut, position.X);
                        borderCut.Width = (newBorderWidth + newBorderLeft) - position.X;

                        Canvas.SetLeft(topThing, position.X + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(bottomThing, position.X + borderCut.Width / 2 - offsetThing);
                    }
                    // The bottom must stay inside the picture and at least minBorderHeight below
                    // the committed top.
                    if (position.Y >= borderTop && position.Y <= borderTop + oldBorderHeight 
                        && position.Y >= newBorderTop + minBorderHeight)
                    {
                        Canvas.SetTop(leftBottomThing, position.Y - offsetThing);
                        Canvas.SetTop(bottomThing, position.Y - offsetThing);
                        Canvas.SetTop(rightBottomThing, position.Y - offsetThing);
                        // The frame's top is not moved here because it already sits at
                        // newBorderTop; only the height changes.
                        borderCut.Height = position.Y - newBorderTop;
                        Canvas.SetTop(leftThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                    }
                    if (position.X < borderLeft)
                    {
                        Canvas.SetLeft(leftTopThing, borderLeft - offsetThing);
                        Canvas.SetLeft(leftThing, borderLeft - offsetThing);
                        Canvas.SetLeft(leftBottomThing, borderLeft - offsetThing);
                        Canvas.SetLeft(borderCut, borderLeft);
                        borderCut.Width = (newBorderWidth + newBorderLeft) - borderLeft;
                        Canvas.SetLeft(bottomThing, borderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(topThing, borderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(rightBottomThing, borderCut.Width + borderLeft - offsetThing);
                        Canvas.SetLeft(rightThing, borderCut.Width + borderLeft - offsetThing);
                        Canvas.SetLeft(rightTopThing, borderCut.Width + borderLeft - offsetThing);
                    }
                    // Pointer below the picture: the bottom snaps to the picture's bottom.
                    // Example: borderTop 48 and oldBorderHeight 480 put the bottom at 528, so with
                    // newBorderTop 100 the height becomes 428.
                    if(position.Y > borderTop + oldBorderHeight)
                    {
                        Canvas.SetTop(leftTopThing, newBorderTop - offsetThing);
                        Canvas.SetTop(topThing, newBorderTop - offsetThing);
                        Canvas.SetTop(rightTopThing, newBorderTop - offsetThing);
                        Canvas.SetTop(borderCut, newBorderTop);
                        borderCut.Height = oldBorderHeight - newBorderTop + borderTop;

                        Canvas.SetTop(leftThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, newBorderTop + borderCut.Height / 2 - offsetThing);

                        Canvas.SetTop(leftBottomThing, newBorderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(bottomThing, newBorderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(rightBottomThing, newBorderTop + borderCut.Height - offsetThing);
                    }
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    double normalShadowWidth = (newBorderWidth + newBorderLeft) - borderLeft - translatePoint.X;
                    notShadowRect.Rect = new Rect(translatePoint, new Size(normalShadowWidth, borderCut.Height));
                }
                // Bottom-edge handle: vertical rule only, with the committed top edge fixed.
                if (thingName == "bottomThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    if (position.Y >= borderTop && position.Y <= borderTop + oldBorderHeight
                        && position.Y >= newBorderTop + minBorderHeight)
                    {
                        Canvas.SetTop(bottomThing, position.Y - offsetThing);
                        Canvas.SetTop(leftBottomThing, position.Y - offsetThing);
                        Canvas.SetTop(rightBottomThing, position.Y - offsetThing);
                        borderCut.Height = position.Y - newBorderTop;
                        Canvas.SetTop(leftThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                    }
                    // Snap to the picture's bottom edge, as in the bottom-left case.
                    if(position.Y > borderTop + oldBorderHeight)
                    {
                        Canvas.SetTop(leftTopThing, newBorderTop - offsetThing);
                        Canvas.SetTop(topThing, newBorderTop - offsetThing);
                        Canvas.SetTop(rightTopThing, newBorderTop - offsetThing);
                        Canvas.SetTop(borderCut, newBorderTop);
                        borderCut.Height = oldBorderHeight - newBorderTop + borderTop;

                        Canvas.SetTop(leftThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, newBorderTop + borderCut.Height / 2 - offsetThing);

                        Canvas.SetTop(leftBottomThing, newBorderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(bottomThing, newBorderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(rightBottomThing, newBorderTop + borderCut.Height - offsetThing);
                    }
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    notShadowRect.Rect = new Rect(translatePoint, new Size(borderCut.Width, borderCut.Height));
                }
                // Bottom-right corner: the right and bottom edges move, and the committed left and
                // top edges stay fixed.
                if (thingName == "rightBottomThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    // The right edge must stay inside the picture and at least minBorderWidth
                    // right of the committed left edge.
                    if (position.X >= borderLeft && position.X <= borderLeft + oldBorderWidth
                        && position.X >= newBorderLeft + minBorderWidth)
                    {
                        Canvas.SetLeft(rightBottomThing, position.X - offsetThing);
                        Canvas.SetLeft(rightThing, position.X - offsetThing);
                        Canvas.SetLeft(rightTopThing, position.X - offsetThing);
                        Canvas.SetLeft(borderCut, newBorderLeft);
                        borderCut.Width = position.X - newBorderLeft;

                        Canvas.SetLeft(topThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(bottomThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                    }
                    if (position.Y >= borderTop && position.Y <= borderTop + oldBorderHeight
                        && position.Y >= newBorderTop + minBorderHeight)
                    {
                        Canvas.SetTop(rightBottomThing, position.Y - offsetThing);
                        Canvas.SetTop(bottomThing, position.Y - offsetThing);
                        Canvas.SetTop(leftBottomThing, position.Y - offsetThing);
                        borderCut.Height = position.Y - newBorderTop;

                        Canvas.SetTop(leftThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                    }
                    // Pointer right of the picture: the right edge snaps to borderLeft +
                    // oldBorderWidth and the width becomes that edge minus newBorderLeft.
                    if (position.X > borderLeft + oldBorderWidth)
                    {
                        Canvas.SetLeft(leftTopThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(leftThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(leftBottomThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(borderCut, newBorderLeft);
                        borderCut.Width = oldBorderWidth - newBorderLeft + borderLeft;

                        Canvas.SetLeft(bottomThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(topThing, newBorderLeft + borderCut.Width / 2 - offsetThing);

                        Canvas.SetLeft(rightBottomThing, borderCut.Width + newBorderLeft - offsetThing);
                        Canvas.SetLeft(rightThing, borderCut.Width + newBorderLeft - offsetThing);
                        Canvas.SetLeft(rightTopThing, borderCut.Width + newBorderLeft - offsetThing);
                    }
                    if (position.Y > borderTop + oldBorderHeight)
                    {
                        Canvas.SetTop(leftTopThing, newBorderTop - offsetThing);
                        Canvas.SetTop(topThing, newBorderTop - offsetThing);
                        Canvas.SetTop(rightTopThing, newBorderTop - offsetThing);
                        Canvas.SetTop(borderCut, newBorderTop);
                        borderCut.Height = oldBorderHeight - newBorderTop + borderTop;

                        Canvas.SetTop(leftThing, newBorderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, newBorderTop + borderCut.Height / 2 - offsetThing);

                        Canvas.SetTop(leftBottomThing, newBorderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(bottomThing, newBorderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(rightBottomThing, newBorderTop + borderCut.Height - offsetThing);
                    }
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    notShadowRect.Rect = new Rect(translatePoint, new Size(borderCut.Width, borderCut.Height));
                }
                // Right-edge handle: horizontal rule of the bottom-right case; the height stays
                // unchanged.
                if (thingName == "rightThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    if (position.X >= borderLeft && position.X <= borderLeft + oldBorderWidth
                        && position.X >= newBorderLeft + minBorderWidth)
                    {
                        Canvas.SetLeft(rightBottomThing, position.X - offsetThing);
                        Canvas.SetLeft(rightThing, position.X - offsetThing);
                        Canvas.SetLeft(rightTopThing, position.X - offsetThing);
                        Canvas.SetLeft(borderCut, newBorderLeft);
                        borderCut.Width = position.X - newBorderLeft;

                        Canvas.SetLeft(topThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(bottomThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                    }
                    if (position.X > borderLeft + oldBorderWidth)
                    {
                        Canvas.SetLeft(leftTopThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(leftThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(leftBottomThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(borderCut, newBorderLeft);
                        borderCut.Width = oldBorderWidth - newBorderLeft + borderLeft;

                        Canvas.SetLeft(bottomThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(topThing, newBorderLeft + borderCut.Width / 2 - offsetThing);

                        Canvas.SetLeft(rightBottomThing, borderCut.Width + newBorderLeft - offsetThing);
                        Canvas.SetLeft(rightThing, borderCut.Width + newBorderLeft - offsetThing);
                        Canvas.SetLeft(rightTopThing, borderCut.Width + newBorderLeft - offsetThing);
                    }
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    notShadowRect.Rect = new Rect(translatePoint, new Size(borderCut.Width, borderCut.Height));
                }
                // Top-right corner: the right edge follows the bottom-right rule, and the top edge
                // follows the top-left rule with the committed bottom fixed.
                if (thingName == "rightTopThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    if (position.X >= borderLeft && position.X <= borderLeft + oldBorderWidth
                        && position.X >= newBorderLeft + minBorderWidth)
                    {
                        Canvas.SetLeft(rightTopThing, position.X - offsetThing);
                        Canvas.SetLeft(rightThing, position.X - offsetThing);
                        Canvas.SetLeft(rightBottomThing, position.X - offsetThing);
                        Canvas.SetLeft(borderCut, newBorderLeft);
                        borderCut.Width = position.X - newBorderLeft;

                        Canvas.SetLeft(topThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(bottomThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                    }
                    // The top edge must stay inside the picture and at least minBorderHeight above
                    // the committed bottom edge.
                    if (position.Y >= borderTop && position.Y <= borderTop + oldBorderHeight
                        && position.Y <= newBorderTop + newBorderHeight - minBorderHeight)
                    {
                        Canvas.SetTop(leftTopThing, position.Y - offsetThing);
                        Canvas.SetTop(topThing, position.Y - offsetThing);
                        Canvas.SetTop(rightTopThing, position.Y - offsetThing);
                        Canvas.SetTop(borderCut, position.Y);
                        borderCut.Height = (newBorderHeight + newBorderTop) - position.Y;

                        Canvas.SetTop(leftThing, (position.Y + borderCut.Height / 2) - offsetThing);
                        Canvas.SetTop(rightThing, (position.Y + borderCut.Height / 2) - offsetThing);
                    }
                    if (position.X > borderLeft + oldBorderWidth)
                    {
                        Canvas.SetLeft(leftTopThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(leftThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(leftBottomThing, newBorderLeft - offsetThing);
                        Canvas.SetLeft(borderCut, newBorderLeft);
                        borderCut.Width = oldBorderWidth - newBorderLeft + borderLeft;

                        Canvas.SetLeft(bottomThing, newBorderLeft + borderCut.Width / 2 - offsetThing);
                        Canvas.SetLeft(topThing, newBorderLeft + borderCut.Width / 2 - offsetThing);

                        Canvas.SetLeft(rightBottomThing, borderCut.Width + newBorderLeft - offsetThing);
                        Canvas.SetLeft(rightThing, borderCut.Width + newBorderLeft - offsetThing);
                        Canvas.SetLeft(rightTopThing, borderCut.Width + newBorderLeft - offsetThing);
                    }
                    // Pointer above the picture: the top snaps to the picture's top.
                    if (position.Y < borderTop)
                    {
                        Canvas.SetTop(leftTopThing, borderTop - offsetThing);
                        Canvas.SetTop(topThing, borderTop - offsetThing);
                        Canvas.SetTop(rightTopThing, borderTop - offsetThing);
                        Canvas.SetTop(borderCut, borderTop);
                        borderCut.Height = (newBorderHeight + newBorderTop) - borderTop;

                        Canvas.SetTop(leftThing, borderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, borderTop + borderCut.Height / 2 - offsetThing);

                        Canvas.SetTop(leftBottomThing, borderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(bottomThing, borderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(rightBottomThing, borderTop + borderCut.Height - offsetThing);
                    }
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    double normalShadowHeight = (newBorderHeight + newBorderTop) - borderTop - translatePoint.Y;
                    notShadowRect.Rect = new Rect(translatePoint, new Size(borderCut.Width, normalShadowHeight));
                }
                // Top-edge handle: vertical rule of the top-left case; the width stays unchanged.
                if (thingName == "topThing")
                {
                    position = e.GetPosition(backgroundCanvas);
                    if (position.Y >= borderTop && position.Y <= borderTop + oldBorderHeight
                        && position.Y <= newBorderTop + newBorderHeight - minBorderHeight)
                    {
                        Canvas.SetTop(leftTopThing, position.Y - offsetThing);
                        Canvas.SetTop(topThing, position.Y - offsetThing);
                        Canvas.SetTop(rightTopThing, position.Y - offsetThing);
                        Canvas.SetTop(borderCut, position.Y);
                        borderCut.Height = (newBorderHeight + newBorderTop) - position.Y;

                        Canvas.SetTop(leftThing, (position.Y + borderCut.Height / 2) - offsetThing);
                        Canvas.SetTop(rightThing, (position.Y + borderCut.Height / 2) - offsetThing);
                    }
                    if (position.Y < borderTop)
                    {
                        Canvas.SetTop(leftTopThing, borderTop - offsetThing);
                        Canvas.SetTop(topThing, borderTop - offsetThing);
                        Canvas.SetTop(rightTopThing, borderTop - offsetThing);
                        Canvas.SetTop(borderCut, borderTop);
                        borderCut.Height = (newBorderHeight + newBorderTop) - borderTop;

                        Canvas.SetTop(leftThing, borderTop + borderCut.Height / 2 - offsetThing);
                        Canvas.SetTop(rightThing, borderTop + borderCut.Height / 2 - offsetThing);

                        Canvas.SetTop(leftBottomThing, borderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(bottomThing, borderTop + borderCut.Height - offsetThing);
                        Canvas.SetTop(rightBottomThing, borderTop + borderCut.Height - offsetThing);
                    }
                    // Height from the fixed bottom edge, worked out as in the top-left case.
                    Point translatePoint = borderCut.TranslatePoint(new Point(0, 0), pictureImg); //normal shadow
                    double normalShadowHeight = (newBorderHeight + newBorderTop) - borderTop - translatePoint.Y;
                    notShadowRect.Rect = new Rect(translatePoint, new Size(borderCut.Width, normalShadowHeight));
                }
            }
        }

        /// <summary>
        /// Crops bitmap to the committed crop frame, converting display units to bitmap pixels with
        /// percent. Only the new* values matter, so a frame still being dragged counts as it was at
        /// the last release.
        /// </summary>
        private void cutFckngImg()
        {
            // Offsets are measured from the picture's origin. Example: percent 0.2 and a frame 40
            // units right of the picture's left give 200 pixels; a 100-unit width gives 500
            // pixels.
            double leftCutPic = (newBorderLeft - borderLeft) / percent;
            double topCutPic = (newBorderTop - borderTop) / percent;
            double widthCutPic = newBorderWidth / percent;
            double heightCutPic = newBorderHeight / percent;
            // Fractional pixels are cut off by the int casts.
            OpenCvSharp.Rect rectangle = new OpenCvSharp.Rect((int)leftCutPic, (int)topCutPic, (int)widthCutPic, (int)heightCutPic);
            // The crop is taken from the current bitmap, so slider edits, flips and colour removal
            // already shown are kept.
            source = BitmapToMat(bitmap);
            source = source.SubMat(rectangle);
            bitmap = MatToBitmap(source);
        }

        /// <summary>
        /// In colour-removal mode, turns the clicked colour and similar colours transparent in both
        /// the working copy and the base, off the UI thread.
        /// </summary>
        private void pictureImg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isDelColor)
            {
                // Click position converted to bitmap pixels: a click at (50, 30) with percent 0.2
                // reaches pixel (250, 150).
                int X = (int)(e.GetPosition(pictureImg).X / percent);
                int Y = (int)(e.GetPosition(pictureImg).Y / percent);

                // The whole grid is disabled while the task runs, so no other edit can touch the
                // mats at the same time.
                mainGrid.IsEnabled = false;
                Task.Factory.StartNew(new Action(() => 
                {
                    // Both mats are changed so the removal survives the next slider release, which
                    // restarts from oldSource. Each call samples the target colour from its own
                    // mat, which can differ from the other if slider edits are active.
                    deleteColor(X, Y, source);
                    deleteColor(X, Y, oldSource);
                    bitmap = MatToBitmap(source);
                }))
                .ContinueWith(tsk => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs on the UI thread through the dispatcher, because the grid and the image
                    // can only be touched there.
                    mainGrid.IsEnabled = true;
                    insertImage();
                }), null));
            }
        }

        /// <summary>
        /// Makes pixels whose colour is close to the pixel at (X, Y) transparent, more so the
        /// closer they are; colour channels are left untouched and only alpha changes. X is the
        /// column and Y the row, so the lookup is (Y, X).
        /// </summary>
        private void deleteColor(int X, int Y, Mat mat)
        {
            Vec4b bgraTarget = mat.Get<Vec4b>(Y, X);
        
            for (int rows = 0; rows < mat.Height; rows++)
            {
                for (int cols = 0; cols < mat.Width; cols++)
                {
                    Vec4b bgraComp = mat.Get<Vec4b>(rows, cols);
                    Vec4b temp = new Vec4b();

                    int changeColor = 0;

                    // Distance is the sum of absolute differences over blue, green and red, from 0
                    // to 765; alpha is not compared.
                    changeColor += Math.Abs((int)bgraComp.Item0 - bgraTarget.Item0);
                    changeColor += Math.Abs((int)bgraComp.Item1 - bgraTarget.Item1);
                    changeColor += Math.Abs((int)bgraComp.Item2 - bgraTarget.Item2);

                    // Pixels at distance 64 or more keep their alpha.
                    if (changeColor < 64)
                    {
                        // 3.984375 is 255/64, so alpha rises linearly with distance: 0 for an
                        // exact match (the clicked pixel included), 127 at distance 32 and 251 at
                        // distance 63.
                        double transparentPixelColor = 3.984375 * changeColor;
                        temp.Item3 = (byte)transparentPixelColor;
                    }
                    else temp.Item3 = bgraComp.Item3;
                    
                    // Colour channels are copied unchanged so the pixel's colour comes back if
                    // alpha is raised later.
                    temp.Item0 = bgraComp.Item0;
                    temp.Item1 = bgraComp.Item1;
                    temp.Item2 = bgraComp.Item2;

                    mat.Set(rows, cols, temp);
                }
            }
        }

        /// <summary>
        /// Toggles colour-removal mode; clicks on the picture then remove colours instead of doing
        /// nothing.
        /// </summary>
        private void delColorBtn_Click(object sender, RoutedEventArgs e)
        {
            if (isDelColor) { isDelColor = false; return; }
            isDelColor = true;
        }

        /// <summary>
        /// In colour-removal mode, the stick marker replaces the system cursor over the picture.
        /// </summary>
        private void pictureImg_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isDelColor)
            {
                pictureImg.Cursor = Cursors.None;
                stickRect.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Restores the arrow and hides the marker when leaving the picture, again only in
        /// colour-removal mode.
        /// </summary>
        private void pictureImg_MouseLeave(object sender, MouseEventArgs e)
        {
            if (isDelColor)
            {
                pictureImg.Cursor = Cursors.Arrow;
                stickRect.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Layout steps in dependency order once the window has a render size.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs even without a picture so the empty layout is still placed.
            changeSizes();
            // With no picture loaded, the editor stays empty.
            if (bitmap == null) return;
            // Must follow changeSizes (it shrinks the box set there) and come before
            // createBorderCut and createMask, which copy the final picture position and size.
            changePictureImgSize();
            insertImage();
            createBorderCut();
            createMask();
        }
    }
}
