/*
 * Opens a file as a BASS decoding stream in float samples to feed the mixer. ID is 0 if the file
 * could not be opened.
 */
using System;
using System.IO;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassWasapi;

namespace BassMixer
{
    class Stream
    {
        int _stream = 0;

        /// <summary>
        /// DECODE is required for a mixer source, and FLOAT matches the mixer's samples.
        /// </summary>
        BASSFlag streamFlags = BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT;

        public Stream(string fileName)
        {
            _stream = Bass.BASS_StreamCreateFile(fileName, 0, 0, streamFlags);
            if (_stream == 0)
            {
                Console.WriteLine("Error: {0}", Enum.GetName(typeof(BASSError), Bass.BASS_ErrorGetCode()));
            }
        }

        public int ID
        {
            get { return _stream; }
        }
    }
}
