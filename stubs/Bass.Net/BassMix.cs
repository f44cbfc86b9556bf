// Stands in for Bass.Net's mixer add-on (namespace Un4seen.Bass.AddOn.Mix), which no registry here
// serves: decode-only float mixers that sum file streams, resampled to the mixer's rate.
namespace Un4seen.Bass.AddOn.Mix
{
    public static class BassMix
    {
        /// <summary>
        /// Float is all that the device takes, so a mixer without BASS_SAMPLE_FLOAT is refused.
        /// </summary>
        public static int BASS_Mixer_StreamCreate(int freq, int chans, BASSFlag flags)
        {
            if ((flags & BASSFlag.BASS_SAMPLE_FLOAT) == 0)
            {
                Bass.Error(BASSError.BASS_ERROR_FORMAT);
                return 0;
            }
            return Bass.Add(new MixerChannel { Freq = freq, Chans = chans, Flags = flags });
        }

        /// <summary>
        /// The stream starts at the mixer's current position, at full level.
        /// </summary>
        public static bool BASS_Mixer_StreamAddChannel(int handle, int channel, BASSFlag flags)
        {
            MixerChannel mixer = Bass.Get<MixerChannel>(handle);
            FileChannel stream = mixer == null ? null : Bass.Get<FileChannel>(channel);
            if (stream == null)
                return false;
            lock (mixer.Lock)
            {
                stream.Mixer = mixer;
                mixer.Sources.Add(stream);
            }
            return true;
        }

        public static bool BASS_Mixer_ChannelRemove(int handle)
        {
            FileChannel stream = Bass.Get<FileChannel>(handle);
            MixerChannel mixer = stream == null ? null : stream.Mixer;
            if (mixer == null)
                return Bass.Error(BASSError.BASS_ERROR_HANDLE);
            lock (mixer.Lock)
            {
                mixer.Sources.Remove(stream);
                stream.Mixer = null;
            }
            return true;
        }

        public static long BASS_Mixer_ChannelGetPosition(int handle)
        {
            FileChannel stream = Bass.Get<FileChannel>(handle);
            return stream == null ? -1 : (long)stream.Position * stream.FrameBytes;
        }

        public static bool BASS_Mixer_ChannelSetPosition(int handle, long pos)
        {
            FileChannel stream = Bass.Get<FileChannel>(handle);
            if (stream == null)
                return false;
            if (pos / stream.FrameBytes > stream.Length)
                return Bass.Error(BASSError.BASS_ERROR_POSITION);
            lock (stream.Mixer != null ? stream.Mixer.Lock : stream)
            {
                stream.Position = pos / stream.FrameBytes;
            }
            return true;
        }
    }
}
