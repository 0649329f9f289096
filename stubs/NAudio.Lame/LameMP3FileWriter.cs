// Replaces NAudio.Lame, which is not served here. LameMP3FileWriter keeps the wave data written to
// it and, when disposed, encodes it into the MP3 file with NAudio's Media Foundation encoder;
// 32-bit float data is turned into 16-bit PCM, and a rate the encoder does not take into 44.1 kHz,
// first. The preset and the tag are not used.
using System;
using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace NAudio.Lame
{
    public enum LAMEPreset
    {
        V1
    }

    public class ID3TagData
    {
    }

    public class LameMP3FileWriter : Stream
    {
        private readonly string outFileName;
        private readonly WaveFormat format;
        private readonly MemoryStream waveData = new MemoryStream();

        public LameMP3FileWriter(string outFileName, WaveFormat format, LAMEPreset quality, ID3TagData id3)
        {
            this.outFileName = outFileName;
            this.format = format;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => waveData.Length;

        public override long Position
        {
            get => waveData.Position;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            waveData.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                waveData.Position = 0;
                IWaveProvider pcm = new RawSourceWaveStream(waveData, format);
                if (format.Encoding == WaveFormatEncoding.IeeeFloat)
                {
                    pcm = new WaveFloatTo16Provider(pcm);
                }
                // The Media Foundation MP3 encoder takes 32, 44.1 and 48 kHz only.
                if (format.SampleRate != 32000 && format.SampleRate != 44100 && format.SampleRate != 48000)
                {
                    pcm = new MediaFoundationResampler(pcm, 44100);
                }
                MediaFoundationApi.Startup();
                MediaFoundationEncoder.EncodeToMp3(pcm, outFileName);
            }
            base.Dispose(disposing);
        }
    }
}
