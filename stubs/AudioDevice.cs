// Stand-in for the PC's audio devices and their loopback capture, which only Windows has: two
// fixed devices whose Read gives 16-bit stereo 48 kHz silence at the rate it plays.
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;

namespace AudioConnect.Devices
{
    public class AudioDevice
    {
        private static readonly AudioDevice[] Devices =
        {
            new AudioDevice("speakers", "Speakers"),
            new AudioDevice("headphones", "Headphones")
        };

        private readonly BehaviorSubject<float> _volume = new BehaviorSubject<float>(1);

        private AudioDevice(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        public float Volume
        {
            get => _volume.Value;
            set => _volume.OnNext(value);
        }

        public static IReadOnlyList<AudioDevice> All() => Devices;

        public IObservable<float> VolumeStream() => _volume;

        public void Read(byte[] buffer)
        {
            Array.Clear(buffer, 0, buffer.Length);
            Thread.Sleep(buffer.Length * 1000 / (48000 * 4));
        }
    }
}
