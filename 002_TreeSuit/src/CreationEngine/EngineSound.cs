// Sound output: the machines this project runs on have no sound device, so EngineSound plays to
// no device. Everything else is done for real: files are found through the resource groups,
// sounds and music are kept by id, and the current music track's position runs with real time
// against its length read from the file (MP3 through NLayer, WAV from its header).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Mogre;
using NLayer;

namespace CreationEngine
{
    public class EngineSound
    {
        private class Track
        {
            public string Id;
            public bool Loop;
            public uint Length;
        }

        private readonly Dictionary<string, Track> sounds = new Dictionary<string, Track>();
        private readonly Dictionary<string, Track> music = new Dictionary<string, Track>();
        private readonly Stopwatch musicClock = new Stopwatch();
        private Track currentMusic;
        private bool initialized;

        public bool Initialized
        {
            get { return initialized; }
        }

        /// <summary>
        /// The id of the music track playing, or null.
        /// </summary>
        public string CurrentMusic
        {
            get { return currentMusic == null ? null : currentMusic.Id; }
        }

        /// <summary>
        /// The channel count only matters to a sound device, which there is none of.
        /// </summary>
        public void Initialize(int channels)
        {
            initialized = true;
        }

        public void LoadSound(string id, string file, bool loop)
        {
            sounds[id] = Open(id, file, loop);
        }

        public void UnloadSound(string id)
        {
            sounds.Remove(id);
        }

        public void PlaySound(string id)
        {
            PlaySound(id, 1.0f);
        }

        public void PlaySound(string id, float volume)
        {
            Find(sounds, id);
        }

        public void LoadMusic(string id, string file, bool loop)
        {
            music[id] = Open(id, file, loop);
        }

        public void UnloadMusic(string id)
        {
            Track track;
            if (music.TryGetValue(id, out track) && track == currentMusic) StopMusic();
            music.Remove(id);
        }

        /// <summary>
        /// Makes the track the current one and starts it from the beginning.
        /// </summary>
        public void PlayMusic(string id)
        {
            PlayMusic(id, 1.0f);
        }

        public void PlayMusic(string id, float volume)
        {
            currentMusic = Find(music, id);
            musicClock.Reset();
            musicClock.Start();
        }

        public void StopMusic()
        {
            currentMusic = null;
            musicClock.Reset();
        }

        public void StopAllAudio()
        {
            StopMusic();
        }

        /// <summary>
        /// Milliseconds into the current track: a looped track wraps, another stops at its end.
        /// With no track playing it is 0, below GetMusicLength, so nothing has ended.
        /// </summary>
        public uint GetMusicPosition()
        {
            if (currentMusic == null) return 0;
            long played = musicClock.ElapsedMilliseconds;
            if (currentMusic.Loop)
                return currentMusic.Length == 0 ? 0 : (uint)(played % currentMusic.Length);
            return (uint)System.Math.Min(played, currentMusic.Length);
        }

        /// <summary>
        /// Length of the current track in milliseconds; uint.MaxValue with no track playing.
        /// </summary>
        public uint GetMusicLength()
        {
            return currentMusic == null ? uint.MaxValue : currentMusic.Length;
        }

        private static Track Find(Dictionary<string, Track> tracks, string id)
        {
            Track track;
            if (!tracks.TryGetValue(id, out track))
                throw new KeyNotFoundException("No sound loaded with id " + id);
            return track;
        }

        private static Track Open(string id, string file, bool loop)
        {
            DataStreamPtr stream = ResourceGroupManager.Singleton.OpenResource(file);
            string path = stream.FileName;
            stream.Close();
            return new Track { Id = id, Loop = loop, Length = ReadLength(path) };
        }

        /// <summary>
        /// Length in milliseconds of an MP3 or WAV file.
        /// </summary>
        public static uint ReadLength(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".mp3")
            {
                using (MpegFile mp3 = new MpegFile(path))
                    return (uint)mp3.Duration.TotalMilliseconds;
            }
            if (extension == ".wav")
                return ReadWavLength(path);
            throw new NotSupportedException("Unknown sound format: " + path);
        }

        private static uint ReadWavLength(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file: " + path);
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV file: " + path);
                uint bytesPerSecond = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string chunk = new string(reader.ReadChars(4));
                    uint size = reader.ReadUInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (chunk == "fmt ")
                    {
                        reader.ReadBytes(8);
                        bytesPerSecond = reader.ReadUInt32();
                    }
                    else if (chunk == "data" && bytesPerSecond > 0)
                        return (uint)(size * 1000L / bytesPerSecond);
                    reader.BaseStream.Position = next;
                }
                throw new InvalidDataException("No sound data in " + path);
            }
        }
    }
}
