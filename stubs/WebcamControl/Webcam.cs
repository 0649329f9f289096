// Stand-in for the WebcamControl camera control and for the device list of Expression Encoder,
// which are not served here and stand for a real camera and microphone. It drives no device: the
// preview is a grey picture with the camera's name, a snapshot saves that picture as a JPEG, and a
// recording is an empty .wmv file.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Expression.Encoder.Devices;

namespace WebcamControl
{
    public class Webcam : Border
    {
        private readonly TextBlock screen = new TextBlock
        {
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        private int shots;

        public string ImageDirectory { get; set; }
        public string VideoDirectory { get; set; }
        public EncoderDevice VideoDevice { get; set; }
        public EncoderDevice AudioDevice { get; set; }

        public Webcam()
        {
            Background = Brushes.Gray;
            Child = screen;
        }

        public void StartPreview()
        {
            screen.Text = VideoDevice.Name;
        }

        public void StopPreview()
        {
            screen.Text = string.Empty;
        }

        /// <summary>
        /// Creates the recording file in VideoDirectory and returns its path.
        /// </summary>
        public string StartRecording()
        {
            string path = Path.Combine(VideoDirectory, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".wmv");
            File.Create(path).Dispose();
            screen.Text = VideoDevice.Name + " ● " + AudioDevice.Name;
            return path;
        }

        public void StopRecording()
        {
            screen.Text = VideoDevice.Name;
        }

        /// <summary>
        /// Saves what the control shows as a new JPEG in ImageDirectory and returns its path. The
        /// names sort in the order of the shots, and width and height are even, as ffmpeg's libx264
        /// needs.
        /// </summary>
        public string TakeSnapshot()
        {
            int width = Math.Max(2, (int)ActualWidth / 2 * 2);
            int height = Math.Max(2, (int)ActualHeight / 2 * 2);
            DrawingVisual frame = new DrawingVisual();
            using (DrawingContext context = frame.RenderOpen())
            {
                context.DrawRectangle(new VisualBrush(this), null, new Rect(0, 0, width, height));
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(frame);
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            string path = Path.Combine(ImageDirectory, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff_") + (++shots).ToString("D4") + ".Jpeg");
            using (FileStream file = File.Create(path))
            {
                encoder.Save(file);
            }
            return path;
        }
    }
}

namespace Microsoft.Expression.Encoder.Devices
{
    public enum EncoderDeviceType
    {
        Video,
        Audio
    }

    public class EncoderDevice
    {
        public string Name { get; set; }
    }

    public static class EncoderDevices
    {
        /// <summary>
        /// Lists one stand-in camera or one stand-in microphone.
        /// </summary>
        public static Collection<EncoderDevice> FindDevices(EncoderDeviceType type)
        {
            string name = type == EncoderDeviceType.Video ? "Камера (заглушка)" : "Микрофон (заглушка)";
            return new Collection<EncoderDevice> { new EncoderDevice { Name = name } };
        }
    }
}
