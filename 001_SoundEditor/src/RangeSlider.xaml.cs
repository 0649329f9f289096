using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NAudio.Wave;

namespace SoundEditor
{
    /// <summary>
    /// The waveform of the sound with two thumbs for the bounds of the trim and a slider for the
    /// play position, all on one scale from Minimum to Maximum. It also holds the sound SE edits.
    /// </summary>
    public partial class RangeSlider : UserControl
    {
        public MemoryStream sound = new MemoryStream();
        public MemoryStream sourceSound = new MemoryStream();
        public WaveOut waveOut;
        public WaveFileReader waveFileReader;
        public double startPlayShift;
        public bool likeAsWaveOutNull;
        public bool isDrag;

        /// <summary>
        /// Raised once the user has moved a bound.
        /// </summary>
        public event EventHandler RangeChanged;

        public RangeSlider()
        {
            InitializeComponent();
            UpperValue = Maximum;
        }

        public double Minimum => lowerSlider.Minimum;
        public double Maximum => lowerSlider.Maximum;

        public double LowerValue
        {
            get => lowerSlider.Value;
            set => lowerSlider.Value = value;
        }

        public double UpperValue
        {
            get => upperSlider.Value;
            set => upperSlider.Value = value;
        }

        /// <summary>
        /// Draws the loudest sample of each of 500 stretches of the sound, whose 32-bit float
        /// stereo samples start at byte 58, as toWaveChannel32 leaves them.
        /// </summary>
        public void createGraph()
        {
            const int columns = 500;
            byte[] data = sound.ToArray();
            long frames = Math.Max(0, (data.Length - 58) / 8);
            double[] peaks = new double[columns];
            for (long frame = 0; frame < frames; frame++)
            {
                int column = (int)(frame * columns / frames);
                int at = 58 + (int)frame * 8;
                double peak = Math.Max(Math.Abs(BitConverter.ToSingle(data, at)), Math.Abs(BitConverter.ToSingle(data, at + 4)));
                peaks[column] = Math.Max(peaks[column], Math.Min(peak, 1));
            }

            // The outline runs along the top of the peaks and back along the bottom.
            PointCollection outline = new PointCollection();
            for (int x = 0; x < columns; x++)
            {
                outline.Add(new Point(x, 50 - 50 * peaks[x]));
            }
            for (int x = columns - 1; x >= 0; x--)
            {
                outline.Add(new Point(x, 50 + 50 * peaks[x]));
            }
            graph.Points = outline;
        }

        public void disposeGraph()
        {
            graph.Points = new PointCollection();
        }

        private void bound_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The moved bound stops at the other one.
            if (lowerSlider.Value > upperSlider.Value)
            {
                ((Slider)sender).Value = sender == lowerSlider ? upperSlider.Value : lowerSlider.Value;
            }
            keepRewindInRange();
        }

        private void bound_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void rewindSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            keepRewindInRange();
        }

        /// <summary>
        /// The play position stays between the bounds.
        /// </summary>
        private void keepRewindInRange()
        {
            rewindSlider.Value = Math.Max(LowerValue, Math.Min(UpperValue, rewindSlider.Value));
        }

        private void rewindSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            isDrag = true;
        }

        private void rewindSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            isDrag = false;
        }
    }
}
