/*
 * Runs the Main forms of the programs referenced through the aliases Mixer001 and Mixer002 on the
 * test thread, which thereby becomes their UI thread. Each test instance gets its own temporary
 * folder and output file: the constructor sets them up before any form exists, and Dispose removes
 * them. A test opens a form through Open or Start, presses buttons through Click, and pumps
 * messages with WaitFor while playback runs on another thread. It checks the log text, the WAV
 * file that the device wrote (Played), a stream position read by reflection (Position) and
 * BASS_WASAPI_IsStarted.
 */
extern alias Mixer001;
extern alias Mixer002;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassWasapi;
using Xunit;
using Main001 = Mixer001::BassMixer.Main;
using Main002 = Mixer002::BassMixer.Main;

// The forms share BASS's state, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BassMixer.Tests
{
    /// <summary>
    /// Each test runs a program's form as a user does: a folder of WAV files written for it, the
    /// device picked in the combo, buttons pressed by name. The stand-in device writes what it
    /// plays to a WAV file; the log is the console for 001 and textBoxStatus for 002.
    /// </summary>
    public class MainTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps each test's files apart; the played WAV sits beside this
        /// folder, so Dispose deletes it separately.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "bassmixer-" + Guid.NewGuid().ToString("N"));
        readonly string played;
        readonly TextWriter stdout = Console.Out;
        readonly StringWriter console = new StringWriter();
        Form form;

        public MainTests()
        {
            Directory.CreateDirectory(folder);
            played = folder + ".wav";
            // This must be set before a form starts the device, because BASS_WASAPI_Init reads the
            // variable on each call and opens its writer then.
            Environment.SetEnvironmentVariable("BASSWASAPI_WAV", played);
            // Synchronized, so lines written from other threads do not interleave with each other
            // or with Log reading the text.
            Console.SetOut(TextWriter.Synchronized(console));
            // A control touched from a thread other than its own throws, so no test misses it.
            Control.CheckForIllegalCrossThreadCalls = true;
        }

        /// <summary>
        /// Tests often close the form themselves, and a closed form that was shown is already
        /// disposed, so it is closed only if it is still alive.
        /// </summary>
        public void Dispose()
        {
            if (!form.IsDisposed)
                form.Close();
            form.Dispose();
            Console.SetOut(stdout);
            Directory.Delete(folder, true);
            File.Delete(played);
        }

        [Fact]
        public void EachWindowListsOnlyTheOutputDevicesWithTheirIndexes()
        {
            Open(new Main001());
            // Each alias has its own Item type, so the cast is per program. Index 1 is missing
            // because the device list marks it as an input.
            Assert.Equal(new[] { "0 Speakers (stand-in)", "2 Headphones (stand-in)" }, Devices().Cast<Mixer001::BassMixer.Item>().Select(i => i.deviceNum + " " + i));
            form.Close();
            Open(new Main002());
            Assert.Equal(new[] { "0 Speakers (stand-in)", "2 Headphones (stand-in)" }, Devices().Cast<Mixer002::BassMixer.Item>().Select(i => i.deviceNum + " " + i));
        }

        [Fact]
        public void Start001PlaysTheFolderBackToBackAt88200Hz5Channels()
        {
            // One file at another rate: it is resampled to twice its length.
            Write("one.wav", 44100, 1, Enumerable.Repeat(0.5f, 4410).ToArray());
            // 13230 frames at 88200 Hz is 0.15 s. The first file's 4410 frames at 44100 Hz step
            // 0.5 per mixer frame, giving 8820 frames, so 22050 are expected.
            Write("two.wav", 88200, 1, Enumerable.Repeat(0.5f, 13230).ToArray());
            PlaysBothBackToBack(new Main001(), 88200, 5, 8820 + 13230);
        }

        [Fact]
        public void Start002PlaysTheFolderBackToBackAt44100Hz2Channels()
        {
            Write("one.wav", 44100, 1, Enumerable.Repeat(0.5f, 4410).ToArray());
            Write("two.wav", 44100, 1, Enumerable.Repeat(0.5f, 6615).ToArray());
            // At the mixer's own rate nothing is resampled: 4410 + 6615 = 11025 frames, or 0.25 s.
            PlaysBothBackToBack(new Main002(), 44100, 2, 4410 + 6615);
        }

        [Fact]
        public void StartWithNoDeviceOrNoFolderChosenDoesNothing()
        {
            Write("one.wav", 44100, 1, new float[4410]);
            foreach (Form main in new Form[] { new Main001(), new Main002() })
            {
                Open(main);
                // The combo has no selection yet, so this press has no device.
                Click("btStart");
                form.Controls["tbMusicDir"].Text = "";
                ((ComboBox)form.Controls["comboBoxDevices"]).SelectedIndex = 1;
                // Now the device is chosen but the folder is empty; neither press may start output
                // or log anything.
                Click("btStart");
                Assert.False(BassWasapi.BASS_WASAPI_IsStarted());
                Assert.Equal("", Log());
                form.Close();
            }
        }

        [Fact]
        public void StartLogsAFileThatIsNotWavAndGoesOnWithTheNext()
        {
            Write("one.wav", 44100, 1, new float[4410]);
            Write("two.wav", 44100, 1, new float[4410]);
            // The file that the folder lists first, and the programs queue first, cannot be read.
            File.WriteAllText(Directory.GetFiles(folder, "*.*")[0], "not a sound");
            foreach (Form main in new Form[] { new Main001(), new Main002() })
            {
                Start(main);
                // The unreadable file is logged, and the single "added to Mixer" shows that the
                // other file still played.
                Assert.Contains("Error: BASS_ERROR_FILEFORM", Log());
                Assert.Single(Regex.Matches(Log(), "added to Mixer"));
                form.Close();
            }
        }

        [Fact]
        public void StartAfterStopPlaysTheFolderAgain()
        {
            // Three seconds of silence keeps the file playing while Stop and Start are pressed.
            Write("one.wav", 44100, 1, new float[3 * 44100]);
            foreach (Form main in new Form[] { new Main001(), new Main002() })
            {
                Start(main);
                Click("btStop");
                Click("btStart");
                Assert.True(BassWasapi.BASS_WASAPI_IsStarted());
                // The log keeps the lines of both runs, so two additions mean the folder was
                // queued again.
                Assert.Equal(2, Regex.Matches(Log(), "added to Mixer").Count);
                form.Close();
            }
        }

        [Fact]
        public void Stop001EndsTheOutput()
        {
            Write("one.wav", 44100, 1, new float[3 * 44100]);
            Start(new Main001());
            EndsTheOutput();
        }

        [Fact]
        public void Stop002EndsTheOutputAndTheLevelLines()
        {
            Write("one.wav", 44100, 1, new float[3 * 44100]);
            Start(new Main002());
            Assert.True(WaitFor(() => Log().Contains("L: "), 3));
            EndsTheOutput();
            // Counts the level lines, then pumps messages for 1.5 s; an unchanged count shows that
            // the meter stopped with the output.
            int lines = Regex.Matches(Log(), "L: ").Count;
            WaitFor(() => false, 1.5);
            Assert.Equal(lines, Regex.Matches(Log(), "L: ").Count);
        }

        [Fact]
        public void Next001PlaysTheNextFileAtOnce()
        {
            PlaysTheNextFileAtOnce(new Main001());
        }

        [Fact]
        public void Next002PlaysTheNextFileAtOnce()
        {
            PlaysTheNextFileAtOnce(new Main002());
        }

        [Fact]
        public void SkipMovesThePlayingFile15sOnUnlessThatReachesItsEnd()
        {
            Write("one.wav", 8000, 1, new float[20 * 8000]);
            Start(new Main001());
            double before = Position();
            Click("buttonFF");
            // Between the two reads playback goes on, so up to half a second beyond 15 s is
            // allowed.
            Assert.InRange(Position() - before, 15, 15.5);
            // The second skip below adds no "SyncPos" line, so the count stays at 2.
            Assert.Equal(2, Regex.Matches(Log(), "SyncPos").Count);
            // From past 15 s, another 15 s would reach the end of the 20 s file.
            Click("buttonFF");
            Assert.InRange(Position(), 15, 16);
            Assert.Equal(2, Regex.Matches(Log(), "SyncPos").Count);
        }

        [Fact]
        public void Pos140MovesThePlayingFileTo100sAndReArmsItsEndSync()
        {
            // 101 s at 8000 Hz is 808000 frames, written as 16-bit PCM to halve the file. From 100
            // s only 1 s is left, so the end sync should fire within the 2 s wait.
            Write("one.wav", 8000, 1, new float[101 * 8000], 16);
            Start(new Main001());
            Click("buttonPos140");
            Assert.InRange(Position(), 100, 100.5);
            Assert.True(WaitFor(() => Log().Contains("Playback ended"), 2));
        }

        [Fact]
        public void LevelMeter002ShowsTheLeftAndRightLevelInDb()
        {
            // Left at half of full scale, right at a quarter.
            float[] samples = new float[2 * 3 * 44100];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (float)((i % 2 == 0 ? 0.5 : 0.25) * Math.Sin(2 * Math.PI * 440 * (i / 2) / 44100));
            Write("sine.wav", 44100, 2, samples);
            Start(new Main002());
            Assert.True(WaitFor(() => Log().Contains("L: "), 3));
            Match level = Regex.Match(Log(), @"L: (\S+) R: (\S+)");
            // 20 * log10(0.5) is about -6.02 dB and 20 * log10(0.25) about -12.04 dB; the ranges
            // allow for sampled peaks falling just short of the crest. The current culture is used
            // to parse, so a comma decimal separator also reads.
            Assert.InRange(double.Parse(level.Groups[1].Value, CultureInfo.CurrentCulture), -6.2, -5.9);
            Assert.InRange(double.Parse(level.Groups[2].Value, CultureInfo.CurrentCulture), -12.2, -11.9);
        }

        void PlaysBothBackToBack(Form main, int freq, int chans, int frames)
        {
            Start(main);
            Assert.True(WaitFor(() => Regex.Matches(Log(), "Playback ended").Count == 2, 5));
            string log = Log();
            // The last addition comes after the first end, so the second file was added only when
            // the first finished. The log is passed as the failure message.
            Assert.True(log.LastIndexOf("added to Mixer") > log.IndexOf("Playback ended"), log);
            form.Close();
            using (WaveFileReader reader = new WaveFileReader(played))
            {
                Assert.Equal(freq, reader.WaveFormat.SampleRate);
                Assert.Equal(chans, reader.WaveFormat.Channels);
            }
            // Both files hold 0.5 throughout: one run of 0.5 means no gap and no overlap.
            float[] left = Played();
            // Output may start with silence before the mix has data, so the run is measured from
            // the first non-zero sample.
            int first = Array.FindIndex(left, v => v != 0);
            Assert.Equal(frames, Array.FindLastIndex(left, v => v != 0) - first + 1);
            Assert.All(left.Skip(first).Take(frames), v => Assert.Equal(0.5f, v));
        }

        void EndsTheOutput()
        {
            // Waits until the file has grown past its header, that is, until audio has been
            // written.
            Assert.True(WaitFor(() => File.Exists(played) && new FileInfo(played).Length > 1000, 3));
            Click("btStop");
            Assert.False(BassWasapi.BASS_WASAPI_IsStarted());
            long length = new FileInfo(played).Length;
            // The writer flushes after each block, so a file length that is unchanged after 0.3 s
            // means nothing more was played.
            WaitFor(() => false, 0.3);
            Assert.Equal(length, new FileInfo(played).Length);
        }

        void PlaysTheNextFileAtOnce(Form main)
        {
            // 0.25 and 0.5 sum to 0.75, so any overlap of the two files would show in the maximum.
            Write("one.wav", 44100, 1, Enumerable.Repeat(0.25f, 3 * 44100).ToArray());
            Write("two.wav", 44100, 1, Enumerable.Repeat(0.5f, 3 * 44100).ToArray());
            Start(main);
            Click("btNext");
            Assert.Equal(2, Regex.Matches(Log(), "added to Mixer").Count);
            // Two additions but no end: the second file came from the button, not from the first
            // file finishing.
            Assert.DoesNotContain("Playback ended", Log());
            WaitFor(() => false, 0.3);
            form.Close();
            // The first file left the mix: the two are never summed.
            Assert.True(Played().Max() <= 0.5f);
        }

        void Open(Form main)
        {
            form = main;
            form.Show();
            form.Controls["tbMusicDir"].Text = folder;
        }

        void Start(Form main)
        {
            Open(main);
            ((ComboBox)form.Controls["comboBoxDevices"]).SelectedIndex = 1;
            Click("btStart");
        }

        /// <summary>
        /// A message box would wait for a user: a timer closes it, and the test fails on it.
        /// </summary>
        void Click(string button)
        {
            string shown = null;
            // A Windows Forms timer ticks through the message loop that a modal box runs, so it
            // can fire while PerformClick is still blocked inside the box.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 500 })
            {
                closer.Tick += (sender, e) =>
                {
                    // ToArray copies the list first, because closing a form changes
                    // Application.OpenForms during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.Modal).ToArray())
                    {
                        shown = box.GetType().Name;
                        box.Close();
                    }
                };
                closer.Start();
                ((Button)form.Controls[button]).PerformClick();
            }
            // Fails with the type name of any box that appeared.
            Assert.Null(shown);
        }

        ComboBox.ObjectCollection Devices()
        {
            return ((ComboBox)form.Controls["comboBoxDevices"]).Items;
        }

        string Log()
        {
            return form is Main002 ? form.Controls["textBoxStatus"].Text : console.ToString();
        }

        /// <summary>
        /// Where the form's current file plays, in seconds.
        /// </summary>
        double Position()
        {
            // GetCurrentStream is a private instance method; the ID of its result is used as a
            // BASS handle. For example, at 8000 Hz mono float a position of 480000 bytes is 120000
            // frames, or 15 s.
            object stream = form.GetType().GetMethod("GetCurrentStream", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            int handle = (int)stream.GetType().GetProperty("ID").GetValue(stream);
            return Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(handle, BassMix.BASS_Mixer_ChannelGetPosition(handle));
        }

        /// <summary>
        /// Pumps the form's messages until done or the time is up.
        /// </summary>
        static bool WaitFor(Func<bool> done, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                // DoEvents lets the form's timers and invoked callbacks run on this thread, which
                // owns the form.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checked once more after the loop, so a condition met right at the deadline still
            // counts.
            return done();
        }

        void Write(string name, int freq, int chans, float[] samples, int bits = 32)
        {
            // 32 bits means IEEE float; any other depth gives PCM, and WriteSamples converts the
            // floats to it.
            WaveFormat format = bits == 32 ? WaveFormat.CreateIeeeFloatWaveFormat(freq, chans) : new WaveFormat(freq, bits, chans);
            using (WaveFileWriter writer = new WaveFileWriter(Path.Combine(folder, name), format))
            {
                writer.WriteSamples(samples, 0, samples.Length);
            }
        }

        /// <summary>
        /// The first channel of what the device played.
        /// </summary>
        float[] Played()
        {
            using (WaveFileReader reader = new WaveFileReader(played))
            {
                // Four bytes per sample fits the float format in which the device writes.
                float[] all = new float[reader.Length / 4];
                reader.ToSampleProvider().Read(all, 0, all.Length);
                // Keeps every Channels-th sample from index 0, that is, channel 0 of each frame.
                return all.Where((v, i) => i % reader.WaveFormat.Channels == 0).ToArray();
            }
        }
    }
}
