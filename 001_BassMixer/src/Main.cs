/*
 * Plays the files of a chosen folder one after another through a WASAPI output device. BASS runs
 * on its no-sound device and only decodes: file streams feed a decoding mixer, and the WASAPI
 * callback pulls mixed samples from it. Start opens the device and mixer and queues the first
 * file. A one-time sync at the point where the current file runs out queues the next file, and
 * every seek must re-place that sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Un4seen.Bass;
using Un4seen.BassWasapi;
using Un4seen.Bass.AddOn.Mix;
using System.IO;

namespace BassMixer
{
    public partial class Main : Form
    {
        const int BufferMs = 100;

        /// <summary>
        /// Start sets this to -1, so the first HandleNextSong call opens index 0.
        /// </summary>
        int songIndex = 0;
        string[] songs = null;
        
        /// <summary>
        /// Stays 0 until Start creates the mixer; the WASAPI callback returns no data while it is
        /// 0.
        /// </summary>
        int _mixer = 0;
        int _syncProc = 0;
        private List<Stream> Streams = new List<Stream>(2);
        private int CurrentStreamIndex = 0;
        /// <summary>
        /// Delegates are kept in fields so they are not garbage-collected while native BASS code
        /// can still call them.
        /// </summary>
        SYNCPROC PlaybackEndProcDelegate = null;

        WASAPIPROC _wasapiProc = null;

        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by BASSWASAPI when the device needs data; it copies up to length bytes from the
        /// mixer and returns the count, or 0 before Start or if reading throws.
        /// </summary>
        private int WasApiCallback(IntPtr buffer, int length, IntPtr user)
        {
            if (_mixer != 0)
            {
                try
                {
                    return Bass.BASS_ChannelGetData(_mixer, buffer, length);
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }

        private void Main_Load(object sender, EventArgs e)
        {
            tbMusicDir.Text = "";

            // setup BASS - "no sound" device, but 48000 (oS - output sample rate)
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_BUFFER, Main.BufferMs);

            // On this device BASS plays nothing itself; all sound reaches the card through the
            // WASAPI callback.
            if (!Bass.BASS_Init (0, 48000, 0, IntPtr.Zero))
            {
                MessageBox.Show (this, "Bass_Init error!");
            }

            _wasapiProc = new WASAPIPROC(WasApiCallback);
            BASS_WASAPI_DEVICEINFO[] devices = BassWasapi.BASS_WASAPI_GetDeviceInfos();

            for (int i = 0; i < devices.GetLength(0); i++)
            {
                if (!devices[i].IsInput)
                {
                    
                    comboBoxDevices.Items.Add(new Item(i, devices[i].name));
                }
            }
        }

        private void Main_Close(object sender, FormClosingEventArgs e)
        {
            // WASAPI is freed first so its callback stops reading the mixer before BASS is freed.
            BassWasapi.BASS_WASAPI_Free();
            Bass.BASS_Stop();
            Bass.BASS_Free();
        }

        private void btSelectDir_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fb = new FolderBrowserDialog();
            fb.Description = "Select a Music Directory";
            if (fb.ShowDialog() == DialogResult.OK)
            {
                tbMusicDir.Text = fb.SelectedPath;
            }
        }

        private void btStart_Click(object sender, EventArgs e)
        {
            BASSWASAPIInit deviceInit = BASSWASAPIInit.BASS_WASAPI_EXCLUSIVE | BASSWASAPIInit.BASS_WASAPI_AUTOFORMAT;

            if (comboBoxDevices.SelectedItem == null || !Directory.Exists(tbMusicDir.Text))
                return;

            // A device left open by an earlier Start is freed, or it could not be opened again.
            BassWasapi.BASS_WASAPI_Free();
            // The rate 88200 and 5 channels requested here equal the mixer's below, so the mixer
            // produces data in the format asked for.
            bool wasApiInitialized = BassWasapi.BASS_WASAPI_Init((comboBoxDevices.SelectedItem as Item).deviceNum, 88200, 5, deviceInit, 0f, 0f, _wasapiProc, IntPtr.Zero);
            if (wasApiInitialized)
            {
                for (int i = 0; i < 2; i++) Streams.Add(null);

                // DECODE makes the mixer readable only through BASS_ChannelGetData, and NONSTOP
                // keeps it producing silence between files instead of ending when it has no
                // sources.
                _mixer = BassMix.BASS_Mixer_StreamCreate(88200, 5, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_MIXER_NONSTOP | BASSFlag.BASS_STREAM_DECODE);
                PlaybackEndProcDelegate = PlaybackEndProc;
                Bass.BASS_PluginLoad("bassflac.dll");

                BassWasapi.BASS_WASAPI_SetVolume(BASSWASAPIVolume.BASS_WASAPI_CURVE_DB, 1f);
                BassWasapi.BASS_WASAPI_Start();
            }
            else
            {
                MessageBox.Show(this, "Bass_Init error!");
                return;
            }

            songIndex = -1;
            songs = Directory.GetFiles(tbMusicDir.Text, "*.*");
            HandleNextSong();

            
            if (!BassWasapi.BASS_WASAPI_IsStarted())
            {
                BassWasapi.BASS_WASAPI_Start();
            }
        }

        private void btStop_Click(object sender, EventArgs e)
        {
            BassWasapi.BASS_WASAPI_Stop(true);
        }

        private void btNext_Click(object sender, EventArgs e)
        {
            Stream stream = GetCurrentStream();
            if (stream == null)
                return;
            BassMix.BASS_Mixer_ChannelRemove(stream.ID);
            HandleNextSong();
        }

        /// <summary>
        /// Returns once the list is used up; a file that fails to open is logged and skipped by
        /// calling itself for the following one.
        /// </summary>
        private void HandleNextSong()
        {
            songIndex++;
            if (songs.GetLength(0) <= songIndex) return;

            Stream currentStream = GetNextStream();
            int stream = currentStream.ID;
            this.Streams[CurrentStreamIndex] = currentStream;

            if (stream != 0)
            {
                Console.WriteLine("{0} added to Mixer. Stream: {1}", songs[songIndex], currentStream);
                // The lock stops the mixer advancing between SetSyncProc reading its position and
                // the channel being added, which keeps the sync at the new file's end.
                Bass.BASS_ChannelLock(_mixer, true);
                SetSyncProc(stream, 0);
                BassMix.BASS_Mixer_StreamAddChannel(_mixer, stream, BASSFlag.BASS_MIXER_NORAMPIN);
                Bass.BASS_ChannelLock(_mixer, false);
            }
            else
            {
                Console.WriteLine("Error: {0}", Enum.GetName(typeof(BASSError), Bass.BASS_ErrorGetCode()));
                HandleNextSong();
            }
        }

        /// <summary>
        /// The sync goes at the mixer's decode position plus the stream's remaining time, length
        /// minus timePos, in mixer bytes. At 88200 Hz with 5 float channels that is 1,764,000 bytes
        /// per second, so a 200 s file from timePos 0 adds 352,800,000 bytes, and from timePos 100
        /// adds 176,400,000.
        /// </summary>
        private void SetSyncProc(int stream, double timePos)
        {
            // Get the length of the stream
            long streamLen = Bass.BASS_ChannelGetLength(stream, BASSMode.BASS_POS_BYTES);
            // streamLen is measured in bytes. convert into Seconds:
            double streamTime = Bass.BASS_ChannelBytes2Seconds(stream, streamLen);

            long mixerPos = Bass.BASS_ChannelGetPosition(_mixer, BASSMode.BASS_POS_DECODE);
            long bytes2Add = Bass.BASS_ChannelSeconds2Bytes(_mixer, streamTime - timePos);
            long syncPos = mixerPos + bytes2Add;
            BASS_CHANNELINFO streamInfo = Bass.BASS_ChannelGetInfo(stream);
            BASS_CHANNELINFO mixerInfo = Bass.BASS_ChannelGetInfo(_mixer);
            Console.WriteLine 
                (   "Streamlen: {0} StreamTime: {1} MixerPos: {2} StreamBytes: {3} SyncPos: {4}"
                ,   streamLen 
                ,   streamTime
                ,   mixerPos
                ,   bytes2Add
                ,   syncPos
                ); 
            Console.WriteLine("Stream: Channels: {0} Rate: {1} Flags: {2}", streamInfo.chans, streamInfo.freq, streamInfo.flags);
            Console.WriteLine("Mixer:  Channels: {0} Rate: {1} Flags: {2}", mixerInfo.chans, mixerInfo.freq, mixerInfo.flags);
            // Create syncHandle on the remaining length of the stream
            if (_syncProc != 0)
            {
                Bass.BASS_ChannelRemoveSync(_mixer, _syncProc);
            }
            // MIXTIME fires the callback as soon as the mixer decodes past syncPos, in the thread
            // reading its data rather than the UI thread, and ONETIME drops the sync after it
            // fires.
            _syncProc = Bass.BASS_ChannelSetSync(_mixer, BASSSync.BASS_SYNC_POS | BASSSync.BASS_SYNC_MIXTIME | BASSSync.BASS_SYNC_ONETIME, syncPos, PlaybackEndProcDelegate, IntPtr.Zero);
        }

        private void PlaybackEndProc(int handle, int stream, int data, IntPtr userData)
        {
            Console.WriteLine("Playback ended: stream {0}", stream);

            HandleNextSong();
        }

        private void stream_Crossfade(object sender)
        {
            HandleNextSong();
        }

        /// <summary>
        /// Clamps CurrentStreamIndex into range first; returns null before Start has added slots or
        /// while the slot is empty.
        /// </summary>
        private Stream GetCurrentStream()
        {
            // Normalize
            if (CurrentStreamIndex < 0)
                CurrentStreamIndex = 0;
            else if (CurrentStreamIndex >= this.Streams.Count)
                CurrentStreamIndex = this.Streams.Count - 1;

            return this.Streams.Count > 0 ? this.Streams[CurrentStreamIndex] : null;
        }

        /// <summary>
        /// Opens songs[songIndex] and, when the current slot holds a stream passing the check
        /// below, moves CurrentStreamIndex to the next slot, wrapping to 0 after the last, so the
        /// new stream does not overwrite the old one.
        /// </summary>
        private Stream GetNextStream()
        {
            Stream currentStream = GetCurrentStream();
            Stream nextStream = new Stream(songs[songIndex]);

            if (currentStream == null)
            {
                return nextStream;
            }

            if (currentStream.ID != 0 || Bass.BASS_ChannelIsActive(currentStream.ID) != BASSActive.BASS_ACTIVE_STOPPED)
            {
                this.CurrentStreamIndex++;

                if (this.CurrentStreamIndex >= this.Streams.Count)
                    this.CurrentStreamIndex = 0;
            }

            return nextStream;
        }

        private bool StreamIsPlaying(int stream)
        {
            return stream != 0 && Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_PLAYING;
        }

        private void buttonFF_Click(object sender, EventArgs e)
        {
            Stream stream = GetCurrentStream();
            if (stream == null)
                return;
            long streamLen = Bass.BASS_ChannelGetLength(stream.ID);
            double streamTime = Bass.BASS_ChannelBytes2Seconds(stream.ID, streamLen);

            long posInBytes = BassMix.BASS_Mixer_ChannelGetPosition(stream.ID);
            double posInSeconds = Bass.BASS_ChannelBytes2Seconds(stream.ID, posInBytes);
            float secondsToSkip = 15;

            // Skipping past the end does nothing: at 190 s of a 200 s file, 190 + 15 >= 200
            // returns.
            if (posInSeconds + secondsToSkip >= streamTime)
                return;

            BassMix.BASS_Mixer_ChannelSetPosition(stream.ID, Bass.BASS_ChannelSeconds2Bytes(stream.ID, posInSeconds + secondsToSkip));
            // The mixer position is reset to 0 before SetSyncProc reads it, so the new sync lies
            // the file's remaining seconds from there.
            Bass.BASS_ChannelSetPosition(_mixer, 0L);
            SetSyncProc(stream.ID, posInSeconds + secondsToSkip);
        }

        private void buttonAbsolute_Click(object sender, EventArgs e)
        {
            Stream stream = GetCurrentStream();
            if (stream == null)
                return;
            // 100 s is the 1:40 shown on the button; the sync is re-placed only if the mixer
            // accepted the new position.
            int seconds = 100;
 
            if (BassMix.BASS_Mixer_ChannelSetPosition(stream.ID, Bass.BASS_ChannelSeconds2Bytes(stream.ID, seconds)))
                SetSyncProc(stream.ID, seconds);
        }
    }

    public class Item
    {
        /// <summary>
        /// Index into the array from BASS_WASAPI_GetDeviceInfos, used as the WASAPI device number.
        /// </summary>
        public int deviceNum;
        public string deviceName;

        public Item(int num, string name)
        {
            this.deviceName = name;
            this.deviceNum = num;
        }

        public override string ToString()
        {
            // Generates the text shown in the combo box
            return this.deviceName;
        }
    }
}
