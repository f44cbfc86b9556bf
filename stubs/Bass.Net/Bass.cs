// Stands in for Bass.Net (namespace Un4seen.Bass), which no registry here serves: it decodes WAV
// files through NAudio.Core and mixes them itself, with only the members that BassMixer calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_SAMPLE_FLOAT = 1,
        BASS_STREAM_DECODE = 2,
        BASS_MIXER_NONSTOP = 4,
        BASS_MIXER_NORAMPIN = 8
    }

    public enum BASSConfig
    {
        BASS_CONFIG_BUFFER
    }

    [Flags]
    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 1
    }

    public enum BASSError
    {
        BASS_OK,
        BASS_ERROR_FILEOPEN,
        BASS_ERROR_FILEFORM,
        BASS_ERROR_HANDLE,
        BASS_ERROR_POSITION,
        BASS_ERROR_FORMAT,
        BASS_ERROR_DEVICE,
        BASS_ERROR_ALREADY
    }

    public enum BASSMode
    {
        BASS_POS_BYTES,
        BASS_POS_DECODE
    }

    [Flags]
    public enum BASSSync
    {
        BASS_SYNC_POS = 1,
        BASS_SYNC_MIXTIME = 2,
        BASS_SYNC_ONETIME = 4
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED = 0,
        BASS_ACTIVE_PLAYING = 1
    }

    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);

    public class BASS_CHANNELINFO
    {
        public int freq;
        public int chans;
        public BASSFlag flags;
    }

    public static class Utils
    {
        public static int LowWord32(int dWord)
        {
            return dWord & 0xFFFF;
        }

        public static int HighWord32(int dWord)
        {
            return (dWord >> 16) & 0xFFFF;
        }

        public static double LevelToDB(int level, int maxLevel)
        {
            return 20 * Math.Log10((double)level / maxLevel);
        }
    }

    /// <summary>
    /// A file stream or a mixer. Its bytes are 32-bit float frames of Chans samples.
    /// </summary>
    internal abstract class Channel
    {
        public int Handle;
        public int Freq;
        public int Chans;
        public BASSFlag Flags;

        public int FrameBytes
        {
            get { return Chans * 4; }
        }
    }

    internal class FileChannel : Channel
    {
        public WaveFileReader Reader;
        public ISampleProvider Samples;
        /// <summary>
        /// Length and Position count the file's frames; Position is fractional while resampled.
        /// </summary>
        public long Length;
        public double Position;
        public MixerChannel Mixer;
        /// <summary>
        /// Peaks of the samples last taken: left in the low word, right in the high word.
        /// </summary>
        public volatile int Level;

        /// <summary>
        /// Adds count frames of this file, at the mixer's rate, into mix from frame offset on.
        /// </summary>
        public void MixInto(float[] mix, int offset, int count, MixerChannel mixer)
        {
            double step = (double)Freq / mixer.Freq;
            long first = (long)Position;
            // The frames this block covers, and one more to interpolate towards.
            long frames = Math.Min(Length - first, (long)(Position + count * step) - first + 2);
            if (frames <= 0 || count == 0)
                return;
            float[] data = new float[frames * Chans];
            Reader.Position = first * Reader.BlockAlign;
            int read = Samples.Read(data, 0, data.Length) / Chans;
            int right = Math.Min(1, Chans - 1);
            float peakLeft = 0, peakRight = 0;
            for (int i = 0; i < count; i++)
            {
                double at = Position + i * step;
                int j = (int)((long)at - first);
                if (j >= read)
                    break;
                float fraction = (float)(at - (long)at);
                for (int ch = 0; ch < Chans; ch++)
                {
                    float a = data[j * Chans + ch];
                    float b = j + 1 < read ? data[(j + 1) * Chans + ch] : a;
                    float sample = a + (b - a) * fraction;
                    if (ch < mixer.Chans)
                        mix[(offset + i) * mixer.Chans + ch] += sample;
                    if (ch == 0)
                        peakLeft = Math.Max(peakLeft, Math.Abs(sample));
                    if (ch == right)
                        peakRight = Math.Max(peakRight, Math.Abs(sample));
                }
            }
            Position = Math.Min(Position + count * step, Length);
            Level = ToLevel(peakLeft) | ToLevel(peakRight) << 16;
        }

        static int ToLevel(float peak)
        {
            return (int)Math.Min(32768, peak * 32768);
        }
    }

    internal class Sync
    {
        public int Handle;
        public long Position;
        public SYNCPROC Proc;
        public IntPtr User;
    }

    internal class MixerChannel : Channel
    {
        public readonly object Lock = new object();
        public readonly List<FileChannel> Sources = new List<FileChannel>();
        public readonly List<Sync> Syncs = new List<Sync>();
        /// <summary>
        /// Bytes rendered so far.
        /// </summary>
        public long Position;

        /// <summary>
        /// Renders frames of the mix. At a sync's position it renders exactly up to it, calls the
        /// sync's proc, and goes on with what the proc added. Called under Lock.
        /// </summary>
        public float[] Render(int frames)
        {
            float[] mix = new float[frames * Chans];
            int done = 0;
            while (true)
            {
                long end = Position + (long)(frames - done) * FrameBytes;
                Sync due = Syncs.Where(s => s.Position >= Position && s.Position < end).OrderBy(s => s.Position).FirstOrDefault();
                int count = due == null ? frames - done : (int)((due.Position - Position) / FrameBytes);
                foreach (FileChannel source in Sources.ToArray())
                {
                    source.MixInto(mix, done, count, this);
                }
                done += count;
                Position += (long)count * FrameBytes;
                if (due == null)
                    return mix;
                // The programs set one-time syncs only.
                Syncs.Remove(due);
                due.Proc(due.Handle, Handle, 0, due.User);
            }
        }
    }

    public static class Bass
    {
        internal static readonly ConcurrentDictionary<int, Channel> Channels = new ConcurrentDictionary<int, Channel>();
        static int lastHandle = 0;
        [ThreadStatic]
        static BASSError error;

        internal static int Add(Channel channel)
        {
            channel.Handle = Interlocked.Increment(ref lastHandle);
            Channels[channel.Handle] = channel;
            Error(BASSError.BASS_OK);
            return channel.Handle;
        }

        /// <summary>
        /// The channel of that handle and kind, or null with BASS_ERROR_HANDLE.
        /// </summary>
        internal static T Get<T>(int handle) where T : Channel
        {
            Channel channel;
            T found = Channels.TryGetValue(handle, out channel) ? channel as T : null;
            Error(found == null ? BASSError.BASS_ERROR_HANDLE : BASSError.BASS_OK);
            return found;
        }

        internal static bool Error(BASSError code)
        {
            error = code;
            return code == BASSError.BASS_OK;
        }

        public static BASSError BASS_ErrorGetCode()
        {
            return error;
        }

        /// <summary>
        /// Here the option and value are ignored and true is returned, whereas BASS applies the
        /// setting, such as the playback buffer length.
        /// </summary>
        public static bool BASS_SetConfig(BASSConfig option, int newValue)
        {
            return true;
        }

        /// <summary>
        /// Nothing is initialised here and every call returns true, while BASS opens the chosen
        /// device and fails with BASS_ERROR_ALREADY if it is already initialised.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            return true;
        }

        /// <summary>
        /// Does nothing here, whereas BASS stops the device's output.
        /// </summary>
        public static bool BASS_Stop()
        {
            return true;
        }

        public static bool BASS_Free()
        {
            foreach (int handle in Channels.Keys)
            {
                Channel channel;
                FileChannel stream = Channels.TryRemove(handle, out channel) ? channel as FileChannel : null;
                if (stream != null)
                {
                    lock (stream.Mixer != null ? stream.Mixer.Lock : stream)
                    {
                        stream.Reader.Dispose();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Native plug-ins cannot load here.
        /// </summary>
        public static int BASS_PluginLoad(string file)
        {
            Error(BASSError.BASS_ERROR_FILEOPEN);
            return 0;
        }

        /// <summary>
        /// The offset and length are ignored and only WAV files that NAudio reads are opened,
        /// whereas BASS starts at the offset and also decodes formats such as MP3, OGG and AIFF.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            if (!File.Exists(file))
            {
                Error(BASSError.BASS_ERROR_FILEOPEN);
                return 0;
            }
            FileChannel stream = new FileChannel { Flags = flags };
            try
            {
                stream.Reader = new WaveFileReader(file);
                stream.Samples = stream.Reader.ToSampleProvider();
            }
            catch (Exception)
            {
                if (stream.Reader != null)
                    stream.Reader.Dispose();
                Error(BASSError.BASS_ERROR_FILEFORM);
                return 0;
            }
            stream.Freq = stream.Reader.WaveFormat.SampleRate;
            stream.Chans = stream.Reader.WaveFormat.Channels;
            stream.Length = stream.Reader.Length / stream.Reader.BlockAlign;
            return Add(stream);
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            return BASS_ChannelGetLength(handle, BASSMode.BASS_POS_BYTES);
        }

        /// <summary>
        /// The mode is ignored, so the result is always a byte count, while BASS honours the mode.
        /// </summary>
        public static long BASS_ChannelGetLength(int handle, BASSMode mode)
        {
            FileChannel stream = Get<FileChannel>(handle);
            return stream == null ? -1 : stream.Length * stream.FrameBytes;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            Channel channel = Get<Channel>(handle);
            return channel == null ? -1 : (double)(pos / channel.FrameBytes) / channel.Freq;
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            Channel channel = Get<Channel>(handle);
            // Rounded down to whole frames; the small addend keeps a length read back in seconds
            // from losing its last frame to floating point.
            return channel == null ? -1 : (long)Math.Floor(pos * channel.Freq + 1e-6) * channel.FrameBytes;
        }

        /// <summary>
        /// Only mixers give a position here, and the mode is ignored; BASS also reports a file
        /// stream's position.
        /// </summary>
        public static long BASS_ChannelGetPosition(int handle, BASSMode mode)
        {
            MixerChannel mixer = Get<MixerChannel>(handle);
            return mixer == null ? -1 : Interlocked.Read(ref mixer.Position);
        }

        /// <summary>
        /// Sets the mixer's rendered byte count; its sources keep their place.
        /// </summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            // A file stream's handle fails here with BASS_ERROR_HANDLE, whereas BASS seeks the
            // stream.
            MixerChannel mixer = Get<MixerChannel>(handle);
            if (mixer == null)
                return false;
            lock (mixer.Lock)
            {
                mixer.Position = pos;
            }
            return true;
        }

        public static BASS_CHANNELINFO BASS_ChannelGetInfo(int handle)
        {
            Channel channel = Get<Channel>(handle);
            return channel == null ? null : new BASS_CHANNELINFO { freq = channel.Freq, chans = channel.Chans, flags = channel.Flags };
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            Channel channel = Get<Channel>(handle);
            FileChannel stream = channel as FileChannel;
            bool playing = channel != null && (stream == null || stream.Position < stream.Length);
            return playing ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED;
        }

        /// <summary>
        /// While one thread holds a mixer's lock no other thread renders it; the holder may take it
        /// again.
        /// </summary>
        public static bool BASS_ChannelLock(int handle, bool state)
        {
            MixerChannel mixer = Get<MixerChannel>(handle);
            if (mixer == null || !state && !Monitor.IsEntered(mixer.Lock))
                return false;
            if (state)
                Monitor.Enter(mixer.Lock);
            else
                Monitor.Exit(mixer.Lock);
            return true;
        }

        /// <summary>
        /// The type is ignored: each sync fires once, when the mixer's rendered bytes reach param,
        /// whereas BASS acts on the type, such as end syncs or position syncs that repeat without
        /// BASS_SYNC_ONETIME.
        /// </summary>
        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user)
        {
            MixerChannel mixer = Get<MixerChannel>(handle);
            if (mixer == null)
                return 0;
            Sync sync = new Sync { Handle = Interlocked.Increment(ref lastHandle), Position = param, Proc = proc, User = user };
            lock (mixer.Lock)
            {
                mixer.Syncs.Add(sync);
            }
            return sync.Handle;
        }

        public static bool BASS_ChannelRemoveSync(int handle, int sync)
        {
            MixerChannel mixer = Get<MixerChannel>(handle);
            if (mixer == null)
                return false;
            lock (mixer.Lock)
            {
                return mixer.Syncs.RemoveAll(s => s.Handle == sync) > 0 || Error(BASSError.BASS_ERROR_HANDLE);
            }
        }

        /// <summary>
        /// Renders length bytes, in whole frames, of a mixer into buffer and returns that count.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, IntPtr buffer, int length)
        {
            // length is taken as a plain byte count, while BASS also reads flags packed into it,
            // such as requests for FFT data.
            MixerChannel mixer = Get<MixerChannel>(handle);
            if (mixer == null)
                return -1;
            lock (mixer.Lock)
            {
                float[] mix = mixer.Render(length / mixer.FrameBytes);
                Marshal.Copy(mix, 0, buffer, mix.Length);
                return mix.Length * 4;
            }
        }

        /// <summary>
        /// Reads the stream's last peaks without the mixer's lock, so the UI thread never waits
        /// for the rendering thread.
        /// </summary>
        public static int BASS_ChannelGetLevel(int handle)
        {
            FileChannel stream = Get<FileChannel>(handle);
            return stream == null ? -1 : stream.Level;
        }
    }
}
