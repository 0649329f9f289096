// Replaces NReco.VideoConverter, which is not served here: FFMpegConverter runs the ffmpeg
// program found on PATH with the arguments it is given.
using System;
using System.Diagnostics;

namespace NReco.VideoConverter
{
    public class FFMpegConverter
    {
        /// <summary>
        /// Runs ffmpeg, waits for it and throws with ffmpeg's error output when it fails.
        /// </summary>
        public void Invoke(string ffmpegArgs)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("ffmpeg", ffmpegArgs)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using (Process ffmpeg = Process.Start(startInfo))
            {
                string errorOutput = ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();
                if (ffmpeg.ExitCode != 0)
                {
                    throw new Exception(errorOutput);
                }
            }
        }
    }
}
