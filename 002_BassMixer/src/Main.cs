/*
 * Plays every file in a chosen folder one after another through a BASS mixer, sent to a WASAPI
 * output device. Start opens the device and creates the mixer, and WasApiCallback pulls the mixed
 * audio from it. HandleNextSong opens the next file, adds it to the mixer and sets a sync at the
 * mixer position where that file ends. When the sync fires, PlaybackEndProc calls HandleNextSong
 * again, so the list moves on by itself. Streams holds two slots, and CurrentStreamIndex selects
 * the one that Next and the level timer use.
 */
using System;
using System.Windows.Forms;
using Un4seen.Bass;
using Un4seen.BassWasapi;
using Un4seen.Bass.AddOn.Mix;

namespace BassMixer
{
    public class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set as BASS's playback buffer length in milliseconds when the form loads.
        /// </summary>
        int BufferMs = 50;
        int songIndex = 0;

        private System.Windows.Forms.Button btSelectDir;
        private System.Windows.Forms.TextBox tbMusicDir;
        private System.Windows.Forms.Button btStart;
        private System.Windows.Forms.Button btStop;
        private System.Windows.Forms.Button btNext;
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxStatus;
        string[] songs = null;
        int _mixer = 0;
        int _syncProc = 0;
        System.Collections.Generic.List<Stream> Streams = new System.Collections.Generic.List<Stream>(2);
        int CurrentStreamIndex = 0;

        SYNCPROC PlaybackEndProcDelegate = null;
        WASAPIPROC _wasapiProc = null;
        System.Windows.Forms.Timer _timer = null;

        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WASAPI asks for output data through this method. The mixer is a decode stream, so its
        /// mixed data is read here with BASS_ChannelGetData, and the byte count is returned. Before
        /// Start creates the mixer, or if reading fails, it returns 0.
        /// </summary>
        private int WasApiCallback(IntPtr buffer, int length, IntPtr user)
        {
            if (_mixer == 0)
                return 0;

            try
            {
                return Bass.BASS_ChannelGetData(_mixer, buffer, length);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void Main_Load(object sender, EventArgs e)
        {
            tbMusicDir.Text = "";
            // Set the buffer length mit Bass_SetConfig
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_BUFFER, BufferMs);

            // Initialize audio - default device for WasApi 48000Hz
            if (!Bass.BASS_Init(0, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                MessageBox.Show(this, "Bass_Init error!");


            // Kept in a field so the delegate is not garbage collected while native code still
            // holds it.
            _wasapiProc = new WASAPIPROC(WasApiCallback);
            var devices = BassWasapi.BASS_WASAPI_GetDeviceInfos();
            // Item stores i, the device's index in the full array, because BASS_WASAPI_Init
            // expects that number. Input devices are skipped, but this does not shift the stored
            // numbers.
            for (var i = 0; i < devices.GetLength(0); i++)
            {
                if (devices[i].IsInput)
                    continue;
                comboBoxDevices.Items.Add(new Item(i, devices[i].name));
            }

            // Once per second while playing, the timer logs the current stream's level.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 1000;
            _timer.Tick += _timer_Tick;
        }

        private void Main_Close(object sender, FormClosingEventArgs e)
        {
            BassWasapi.BASS_WASAPI_Free();
            Bass.BASS_Stop();
            Bass.BASS_Free();
        }

        private void btSelectDir_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog selectDirectory = new FolderBrowserDialog();
            selectDirectory.Description = "Select a Music Directory";
            if (selectDirectory.ShowDialog() == DialogResult.OK)
            {
                tbMusicDir.Text = selectDirectory.SelectedPath;
            }
        }

        private void btStart_Click(object sender, EventArgs e)
        {
            var wasApiInitFlags = BASSWASAPIInit.BASS_WASAPI_EXCLUSIVE | BASSWASAPIInit.BASS_WASAPI_AUTOFORMAT;
            if (comboBoxDevices.SelectedItem == null || !System.IO.Directory.Exists(tbMusicDir.Text))
                return;

            // A device left open by an earlier Start is freed, or it could not be opened again.
            BassWasapi.BASS_WASAPI_Free();
            // Opens the device in exclusive mode at 44100 Hz stereo to match the mixer. With
            // AUTOFORMAT, WASAPI may choose a format the device supports instead.
            var wasApiInitialized = BassWasapi.BASS_WASAPI_Init((comboBoxDevices.SelectedItem as Item).deviceNum, 44100, 2, wasApiInitFlags, 0f, 0f, _wasapiProc, IntPtr.Zero);

            if (wasApiInitialized)
            {
                // 2 Streams
                for (var i = 0; i < 2; i++)
                    Streams.Add(null);

                // NONSTOP keeps the mixer producing output while it has no sources, so the WASAPI
                // feed does not stop between files. DECODE makes it a stream that is only read
                // through WasApiCallback.
                _mixer = BassMix.BASS_Mixer_StreamCreate(44100, 2, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_MIXER_NONSTOP | BASSFlag.BASS_STREAM_DECODE);

                // Kept in a field for the same reason as _wasapiProc, because BASS calls it on its
                // own thread.
                PlaybackEndProcDelegate = new SYNCPROC(PlaybackEndProc);

                Bass.BASS_PluginLoad("bassflac.dll");

                // Start the WASAPI device
                BassWasapi.BASS_WASAPI_SetVolume(BASSWASAPIVolume.BASS_WASAPI_CURVE_DB, 1.0f);
                BassWasapi.BASS_WASAPI_Start();
            }

            else
            {
                MessageBox.Show(this, "Bass_Init error!");
                return;
            }
            // HandleNextSong increments before use, so -1 makes the first file index 0.
            songIndex = -1;
            // Every file is taken, whatever its type; a file that cannot be opened gives a stream
            // ID of 0, logs an error and is passed over.
            songs = System.IO.Directory.GetFiles(tbMusicDir.Text, "*.*");
            HandleNextSong();
            if (!BassWasapi.BASS_WASAPI_IsStarted())
            {
                BassWasapi.BASS_WASAPI_Start();
            }
            _timer.Start();
        }

        private void btStop_Click(object sender, EventArgs e)
        {
            BassWasapi.BASS_WASAPI_Stop(true);

            _timer.Stop();
        }

        private void btNext_Click(object sender, EventArgs e)
        {
            // Removing the current stream stops it at once. The HandleNextSong call that follows
            // replaces the end sync that was set for it.
            var stream = GetCurrentStream();
            if (stream == null)
                return;
            BassMix.BASS_Mixer_ChannelRemove(stream.ID);
            HandleNextSong();
        }

        // Aktueller Song zu Ende, naechsten Song aktivieren
        private void HandleNextSong()
        {
            // Recursion on failed files ends here once every index has been tried, with nothing
            // left in the mixer.
            songIndex++;
            if (songs.GetLength(0) <= songIndex)
                return;

            var stream = GetNextStream();
            var streamHandle = stream.ID;
            // Stored before the handle is checked, so a failed file also takes the slot.
            Streams[CurrentStreamIndex] = stream;
            if (streamHandle != 0)
            {
                // Add next file
                AddText($"{songs[songIndex]} added to Mixer. Stream: {stream}");

                // Stream exists; freeze the mixer to avoid gaps in the audio
                Bass.BASS_ChannelLock(_mixer, true);

                // Setup an end sync for playback to next file just before this file ends
                SetSyncProc(streamHandle, 0);

                // Add it to the mixer
                BassMix.BASS_Mixer_StreamAddChannel(_mixer, streamHandle, BASSFlag.BASS_MIXER_NORAMPIN);

                // Unfreeze the mixer
                Bass.BASS_ChannelLock(_mixer, false);
            }
            else
            {
                // Gets the error from the failed open in the Stream constructor, then moves on to
                // the next file.
                AddText($"Error: {Enum.GetName(typeof(BASSError), Bass.BASS_ErrorGetCode())}");
                HandleNextSong();
            }
        }

        private void SetSyncProc(int stream, double timePos)
        {
            // Worked example: a 180 s file with timePos 0. The mixer is 44100 Hz, stereo, 4-byte
            // float, so bytes2Add = 180 × 352800 = 63504000. If the mixer has decoded 10 s
            // (3528000 bytes), the sync lands at 67032000. bytes2Add is converted in the mixer's
            // format because the sync position counts mixer bytes, not file bytes.
            var length = Bass.BASS_ChannelGetLength(stream); // length in bytes
            var time = Bass.BASS_ChannelBytes2Seconds(stream, length); // the total time length
            var mixerPlaybackPos = Bass.BASS_ChannelGetPosition(_mixer, BASSMode.BASS_POS_DECODE); // decoding position in bytes
            var bytes2Add = Bass.BASS_ChannelSeconds2Bytes(_mixer, time - timePos); // timePos seconds before end
            var syncpos = mixerPlaybackPos + bytes2Add;
            var streamInfo = Bass.BASS_ChannelGetInfo(stream);
            var mixerInfo = Bass.BASS_ChannelGetInfo(_mixer);

            AddText($"Streamlen: {length} StreamTime: {time} MixerPos: {mixerPlaybackPos} StreamBytes: {bytes2Add} SyncPos: {syncpos}");
            AddText($"Stream: Channels: {streamInfo.chans} Rate: {streamInfo.freq} Flags: {streamInfo.flags}");
            AddText($"Mixer:  Channels: {mixerInfo.chans} Rate: {mixerInfo.freq} Flags: {mixerInfo.flags}");

            // Only one end sync is kept on the mixer. Without this, the sync for a stream removed
            // by Next would still fire and skip a file.
            if (_syncProc != 0)
            {
                Bass.BASS_ChannelRemoveSync(_mixer, _syncProc);
            }

            // MIXTIME runs the callback on the mixing thread as soon as the position is decoded,
            // so the next file joins without a gap. ONETIME removes the sync after it fires.
            _syncProc = Bass.BASS_ChannelSetSync(_mixer, BASSSync.BASS_SYNC_POS | BASSSync.BASS_SYNC_MIXTIME | BASSSync.BASS_SYNC_ONETIME, syncpos, PlaybackEndProcDelegate, IntPtr.Zero);
        }

        void AddText(string text)
        {
            // Lines from the mixer's thread are handed to the UI thread, which owns the text box.
            if (textBoxStatus.InvokeRequired)
            {
                // BeginInvoke does not wait, so the mixing thread is not held up while the UI
                // thread updates.
                textBoxStatus.BeginInvoke(new Action<string>(AddText), text);
                return;
            }
            text += Environment.NewLine;
            textBoxStatus.AppendText(text);
        }

        /// <summary>
        /// Called from the mixer's thread, not the UI thread; AddText hands its lines on to the UI
        /// thread.
        /// </summary>
        void PlaybackEndProc(int handle, int stream, int data, IntPtr userData)
        {
            AddText($"Playback ended: stream {stream}");
            // Wechsel zum naechsten Song

            HandleNextSong();
        }



        /// <summary>
        /// The packed level has left in the low word and right in the high word, each from 0 to
        /// 32768. For example, a left value of 16384 is about -6 dB.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            var stream = GetCurrentStream();
            if (stream == null)
                return;
            var level = Bass.BASS_ChannelGetLevel(stream.ID);


            var left  = Utils.LowWord32(level);
            var right = Utils.HighWord32(level);
            var dBL   = Utils.LevelToDB(left, 32768);
            var dBR   = Utils.LevelToDB(right, 32768);

            AddText($"L: {dBL} R: {dBR}");
        }

        /// <summary>
        /// Clamps the index into the list's range. Returns null before the first Start, when the
        /// list is empty.
        /// </summary>
        Stream GetCurrentStream()
        {
            if (CurrentStreamIndex < 0)
                CurrentStreamIndex = 0;
            else if (CurrentStreamIndex >= Streams.Count)
                CurrentStreamIndex = Streams.Count - 1;

            return Streams.Count > 0
                ? Streams[CurrentStreamIndex]
                : null;
        }

        Stream GetNextStream()
        {
            Stream currentStream = GetCurrentStream();
            Stream newStream    = new Stream(songs[songIndex]);

            if (currentStream == null)
                return newStream;

            // The slot index moves forward, wrapping from the last slot to 0. It stays put only
            // when the current stream has handle 0 and BASS reports it stopped, so that slot is
            // written over.
            if (!(currentStream.ID == 0 && Bass.BASS_ChannelIsActive(currentStream.ID) == BASSActive.BASS_ACTIVE_STOPPED))
            {
                CurrentStreamIndex++;
                if (CurrentStreamIndex >= Streams.Count)
                    CurrentStreamIndex = 0;
            }

            return newStream;
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent never assigns components, so only the base disposal does any work
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btSelectDir = new System.Windows.Forms.Button();
            this.tbMusicDir = new System.Windows.Forms.TextBox();
            this.btStart = new System.Windows.Forms.Button();
            this.btStop = new System.Windows.Forms.Button();
            this.btNext = new System.Windows.Forms.Button();
            this.comboBoxDevices = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btSelectDir
            // 
            this.btSelectDir.Location = new System.Drawing.Point(30, 28);
            this.btSelectDir.Name = "btSelectDir";
            this.btSelectDir.Size = new System.Drawing.Size(143, 23);
            this.btSelectDir.TabIndex = 0;
            this.btSelectDir.Text = "Select Music Directory";
            this.btSelectDir.UseVisualStyleBackColor = true;
            this.btSelectDir.Click += new System.EventHandler(this.btSelectDir_Click);
            // 
            // tbMusicDir
            // 
            this.tbMusicDir.Location = new System.Drawing.Point(194, 30);
            this.tbMusicDir.Name = "tbMusicDir";
            this.tbMusicDir.Size = new System.Drawing.Size(359, 20);
            this.tbMusicDir.TabIndex = 1;
            this.tbMusicDir.Text = "D:\\Temp\\Musik\\Test";
            // 
            // btStart
            // 
            this.btStart.Location = new System.Drawing.Point(30, 131);
            this.btStart.Name = "btStart";
            this.btStart.Size = new System.Drawing.Size(75, 23);
            this.btStart.TabIndex = 2;
            this.btStart.Text = "Start";
            this.btStart.UseVisualStyleBackColor = true;
            this.btStart.Click += new System.EventHandler(this.btStart_Click);
            // 
            // btStop
            // 
            this.btStop.Location = new System.Drawing.Point(132, 131);
            this.btStop.Name = "btStop";
            this.btStop.Size = new System.Drawing.Size(75, 23);
            this.btStop.TabIndex = 3;
            this.btStop.Text = "Stop";
            this.btStop.UseVisualStyleBackColor = true;
            this.btStop.Click += new System.EventHandler(this.btStop_Click);
            // 
            // btNext
            // 
            this.btNext.Location = new System.Drawing.Point(244, 131);
            this.btNext.Name = "btNext";
            this.btNext.Size = new System.Drawing.Size(75, 23);
            this.btNext.TabIndex = 4;
            this.btNext.Text = "Next File";
            this.btNext.UseVisualStyleBackColor = true;
            this.btNext.Click += new System.EventHandler(this.btNext_Click);
            // 
            // comboBoxDevices
            // 
            this.comboBoxDevices.FormattingEnabled = true;
            this.comboBoxDevices.Location = new System.Drawing.Point(194, 69);
            this.comboBoxDevices.Name = "comboBoxDevices";
            this.comboBoxDevices.Size = new System.Drawing.Size(359, 21);
            this.comboBoxDevices.TabIndex = 7;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 76);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Output Device:";
            // 
            // textBoxStatus
            // 
            this.textBoxStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxStatus.Location = new System.Drawing.Point(33, 182);
            this.textBoxStatus.Multiline = true;
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxStatus.Size = new System.Drawing.Size(897, 339);
            this.textBoxStatus.TabIndex = 9;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(961, 549);
            this.Controls.Add(this.textBoxStatus);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxDevices);
            this.Controls.Add(this.btNext);
            this.Controls.Add(this.btStop);
            this.Controls.Add(this.btStart);
            this.Controls.Add(this.tbMusicDir);
            this.Controls.Add(this.btSelectDir);
            this.Name = "Main";
            this.Text = "Bass Mixer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_Close);
            this.Load += new System.EventHandler(this.Main_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
