// Stands in for Bass.Net's WASAPI add-on (namespace Un4seen.BassWasapi): a plain output device for
// machines that have none. A thread pulls 32-bit float data from the proc at real-time pace and
// drops it or, when the environment variable BASSWASAPI_WAV names a file, writes it there as WAV.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;
using Un4seen.Bass;

namespace Un4seen.BassWasapi
{
    [Flags]
    public enum BASSWASAPIInit
    {
        BASS_WASAPI_EXCLUSIVE = 1,
        BASS_WASAPI_AUTOFORMAT = 2
    }

    public enum BASSWASAPIVolume
    {
        BASS_WASAPI_CURVE_DB
    }

    public delegate int WASAPIPROC(IntPtr buffer, int length, IntPtr user);

    public class BASS_WASAPI_DEVICEINFO
    {
        public string name;

        public bool IsInput { get; set; }
    }

    public static class BassWasapi
    {
        static readonly object gate = new object();
        static int deviceFreq;
        static int deviceChans;
        static WASAPIPROC deviceProc;
        static IntPtr deviceUser;
        static WaveFileWriter writer;
        static volatile Thread thread;

        /// <summary>
        /// Two outputs with an input between them.
        /// </summary>
        public static BASS_WASAPI_DEVICEINFO[] BASS_WASAPI_GetDeviceInfos()
        {
            // A fixed list, whereas BassWasapi lists the machine's devices.
            return new[]
            {
                new BASS_WASAPI_DEVICEINFO { name = "Speakers (stand-in)" },
                new BASS_WASAPI_DEVICEINFO { name = "Microphone (stand-in)", IsInput = true },
                new BASS_WASAPI_DEVICEINFO { name = "Headphones (stand-in)" }
            };
        }

        /// <summary>
        /// flags, buffer and period are ignored and any format is accepted, while BASSWASAPI checks
        /// the format against the device.
        /// </summary>
        public static bool BASS_WASAPI_Init(int device, int freq, int chans, BASSWASAPIInit flags, float buffer, float period, WASAPIPROC proc, IntPtr user)
        {
            BASS_WASAPI_DEVICEINFO[] devices = BASS_WASAPI_GetDeviceInfos();
            if (device < 0 || device >= devices.Length || devices[device].IsInput)
                return Un4seen.Bass.Bass.Error(BASSError.BASS_ERROR_DEVICE);
            string file = Environment.GetEnvironmentVariable("BASSWASAPI_WAV");
            lock (gate)
            {
                // An open device is opened again only after BASS_WASAPI_Free.
                if (deviceProc != null)
                    return Un4seen.Bass.Bass.Error(BASSError.BASS_ERROR_ALREADY);
                deviceFreq = freq;
                deviceChans = chans;
                deviceProc = proc;
                deviceUser = user;
                writer = string.IsNullOrEmpty(file) ? null : new WaveFileWriter(file, WaveFormat.CreateIeeeFloatWaveFormat(freq, chans));
            }
            return Un4seen.Bass.Bass.Error(BASSError.BASS_OK);
        }

        public static bool BASS_WASAPI_Start()
        {
            lock (gate)
            {
                if (deviceProc == null)
                    return false;
                if (thread == null)
                {
                    thread = new Thread(Play) { IsBackground = true };
                    thread.Start(thread);
                }
                return true;
            }
        }

        public static bool BASS_WASAPI_IsStarted()
        {
            lock (gate)
            {
                return thread != null;
            }
        }

        /// <summary>
        /// reset is ignored here, whereas BASSWASAPI uses it to discard buffered data.
        /// </summary>
        public static bool BASS_WASAPI_Stop(bool reset)
        {
            Thread playing;
            lock (gate)
            {
                playing = thread;
                thread = null;
            }
            if (playing != null && playing != Thread.CurrentThread)
                playing.Join(1000);
            return true;
        }

        /// <summary>
        /// The volume is ignored and true is returned, whereas BASSWASAPI sets the device's volume.
        /// </summary>
        public static bool BASS_WASAPI_SetVolume(BASSWASAPIVolume curve, float volume)
        {
            return true;
        }

        public static bool BASS_WASAPI_Free()
        {
            BASS_WASAPI_Stop(true);
            lock (gate)
            {
                if (writer != null)
                    writer.Dispose();
                writer = null;
                deviceProc = null;
            }
            return true;
        }

        /// <summary>
        /// Asks the proc every 10 ms for the bytes due since the last call, paced by a Stopwatch so
        /// that it does not drift, until this thread is no longer the device's.
        /// </summary>
        static void Play(object self)
        {
            int frameBytes, freq;
            WASAPIPROC proc;
            IntPtr user;
            lock (gate)
            {
                frameBytes = deviceChans * 4;
                freq = deviceFreq;
                proc = deviceProc;
                user = deviceUser;
            }
            Stopwatch clock = Stopwatch.StartNew();
            long played = 0;
            int size = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                while (thread == self)
                {
                    Thread.Sleep(10);
                    long due = (long)(clock.Elapsed.TotalSeconds * freq) - played;
                    played += due;
                    int length = (int)due * frameBytes;
                    if (length > size)
                    {
                        Marshal.FreeHGlobal(buffer);
                        buffer = Marshal.AllocHGlobal(size = length);
                    }
                    int got = length > 0 ? proc(buffer, length, user) : 0;
                    if (got <= 0)
                        continue;
                    float[] samples = new float[Math.Min(got, length) / 4];
                    Marshal.Copy(buffer, samples, 0, samples.Length);
                    lock (gate)
                    {
                        if (thread == self && writer != null)
                        {
                            writer.WriteSamples(samples, 0, samples.Length);
                            writer.Flush();
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
