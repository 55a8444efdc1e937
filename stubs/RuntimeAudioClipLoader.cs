// Stand-in for the RuntimeAudioClipLoader plugin, which is not on this machine: decodes a WAV
// (NAudio) or MP3 (NLayer) file to a clip of its length, or null when it can't be decoded.
using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using UnityEngine;

namespace RuntimeAudioClipLoader
{
    public static class Manager
    {
        public static AudioClip Load(string filePath, bool doStream, bool loadInBackground, bool useCache)
        {
            try
            {
                if (Path.GetExtension(filePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    return new AudioClip(new MpegFile(filePath).Duration);
                }
                using (WaveFileReader wave = new WaveFileReader(filePath))
                {
                    return new AudioClip(wave.TotalTime);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
