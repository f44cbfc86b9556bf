/*
 * Wraps one decoding BASS file stream with float samples, for adding to the mixer.
 */
using System;
using Un4seen.Bass;

namespace BassMixer
{
    class Stream
    {
        private int _stream = 0;
        private BASSFlag streamFlags = BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT;

        public Stream(string fileName)
        {
            // A failed open leaves ID at 0, which HandleNextSong checks to skip the file.
            _stream = Bass.BASS_StreamCreateFile(fileName, 0, 0, streamFlags);

            if (_stream == 0)
            {
                Console.WriteLine("Error: {0}", Enum.GetName(typeof(BASSError), Bass.BASS_ErrorGetCode()));
            }
        }

        public int ID
        {
            get {
                return _stream;
            }
        }
    }
}
