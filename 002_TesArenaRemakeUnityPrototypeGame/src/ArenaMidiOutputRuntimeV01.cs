/*
 * Plays standard MIDI files by sending short channel messages straight to a device: a winmm output
 * on Windows, or a raw MIDI node under /dev/snd on Linux. Configure must open a device before
 * Play, which throws otherwise. Parse turns the file bytes into events timed in seconds plus a
 * total duration. Play loads those events, and the caller must then call Update repeatedly with a
 * clock in seconds; each call sends every event that is due relative to startedAt. Suspension,
 * looping and gain all work by adjusting that shared start time, the event cursor, or the volume
 * controller messages that are sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// DeviceId carries a "winmm:" or "linux:" prefix, which Configure parses to decide how to open
    /// the device.
    /// </summary>
    public sealed class ArenaMidiOutputDeviceV01(string deviceId, string displayName)
    {
        public string DeviceId { get; } = deviceId;
        public string DisplayName { get; } = displayName;
    }

    /// <summary>Direct Windows MIDI/ALSA RawMIDI output.</summary>
    public sealed class ArenaMidiOutputRuntimeV01 : IDisposable
    {
        /// <summary>
        /// Events are sorted by time. nextEvent indexes the first unsent event, and startedAt is
        /// the clock value that counts as elapsed zero.
        /// </summary>
        private readonly List<ScheduledEvent> events = [];
        private string configuredDeviceId = "";
        private nint windowsHandle;
        private FileStream? linuxStream;
        private int nextEvent;
        private double startedAt;
        private double durationSeconds;
        private float gain = 1f;
        private bool suspended;
        private double suspendedAt;

        public bool IsPlaying { get; private set; }
        public bool Loop { get; set; }
        public string DeviceId => configuredDeviceId;

        /// <summary>
        /// On Windows the ids are device indexes, and a device whose capabilities query fails is
        /// skipped. A missing winmm library yields an empty list. On Linux the matching device
        /// nodes are sorted ordinally. Any other platform gets an empty list.
        /// </summary>
        public static IReadOnlyList<ArenaMidiOutputDeviceV01> EnumerateDevices()
        {
            var result = new List<ArenaMidiOutputDeviceV01>();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                try
                {
                    for (uint count = midiOutGetNumDevs(), i = 0; i < count; i++)
                        if (midiOutGetDevCaps((nint)i, out var caps, (uint)Marshal.SizeOf<MidiOutCaps>()) == 0)
                            result.Add(new($"winmm:{i}", caps.Name.TrimEnd('\0')));
                }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && Directory.Exists("/dev/snd"))
                try
                {
                    foreach (var path in Directory.GetFiles("/dev/snd", "midiC*D*").OrderBy(value => value, StringComparer.Ordinal))
                        result.Add(new($"linux:{path}", Path.GetFileName(path)));
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            return result;
        }

        /// <summary>
        /// Re-enumerates devices on every call. An unknown id falls back to the id itself, or to
        /// "Unavailable" when the id is blank.
        /// </summary>
        public static string DisplayName(string deviceId) => EnumerateDevices().FirstOrDefault(value => value.DeviceId == deviceId)?.DisplayName
            ?? (string.IsNullOrWhiteSpace(deviceId) ? "Unavailable" : deviceId);

        internal static (int EventCount, double DurationSeconds) ValidateMidiForTesting(byte[] bytes)
        {
            var parsed = Parse(bytes);
            return (parsed.Events.Count, parsed.DurationSeconds);
        }

        /// <summary>
        /// Returns early only when this same id is already open. Otherwise any current output is
        /// closed first, so a failed open leaves nothing open and the id empty.
        /// </summary>
        public void Configure(string deviceId)
        {
            if (configuredDeviceId == deviceId && OutputOpen) return;
            CloseOutput();
            var device = EnumerateDevices().FirstOrDefault(value => value.DeviceId == deviceId)
                ?? throw new InvalidOperationException($"MIDI_OUTPUT_DEVICE_UNAVAILABLE:{deviceId}");
            if (device.DeviceId.StartsWith("winmm:", StringComparison.Ordinal))
            {
                var id = uint.Parse(device.DeviceId["winmm:".Length..], CultureInfo.InvariantCulture);
                var result = midiOutOpen(out windowsHandle, id, IntPtr.Zero, IntPtr.Zero, 0);
                if (result != 0 || windowsHandle == IntPtr.Zero) throw new InvalidOperationException($"MIDI_OUTPUT_OPEN_FAILED:{result}");
            }
            else if (device.DeviceId.StartsWith("linux:", StringComparison.Ordinal))
            {
                // Opens for writing with a small, write-through buffer. SendShort also flushes
                // after each message, so bytes reach the device immediately.
                linuxStream = new(device.DeviceId["linux:".Length..], FileMode.Open, FileAccess.Write, FileShare.ReadWrite,
                    bufferSize: 256, FileOptions.WriteThrough);
            }
            else throw new InvalidOperationException($"MIDI_OUTPUT_DEVICE_INVALID:{device.DeviceId}");
            configuredDeviceId = device.DeviceId;
        }

        /// <summary>
        /// Stop runs first to silence the previous file and drop its events.
        /// </summary>
        public void Play(string path, bool loop, float volume, double now)
        {
            if (!OutputOpen) throw new InvalidOperationException("MIDI_OUTPUT_NOT_CONFIGURED");
            Stop();
            var parsed = Parse(File.ReadAllBytes(path));
            events.Clear(); events.AddRange(parsed.Events); durationSeconds = parsed.DurationSeconds;
            Loop = loop; gain = Math.Clamp(volume, 0f, 1f); nextEvent = 0; startedAt = now;
            // If playback starts while suspended, the pause is treated as beginning now, so
            // resuming does not shift timing by time spent before Play.
            if (suspended) suspendedAt = now;
            // Channel volume goes out before any events, and Update sends the events at time zero
            // at once unless playback is suspended.
            IsPlaying = true; SendChannelVolume(); Update(now);
        }

        public void SetGain(float volume)
        {
            // The clamped gain scales later volume controller events and is also sent now to all
            // 16 channels as 127 × gain.
            gain = Math.Clamp(volume, 0f, 1f);
            if (OutputOpen) SendChannelVolume();
        }

        public void Update(double now)
        {
            if (!IsPlaying || suspended) return;
            // Every due event is sent in one burst, so a late call catches up instead of skipping
            // events.
            var elapsed = Math.Max(0, now - startedAt);
            while (nextEvent < events.Count && events[nextEvent].Seconds <= elapsed) Send(events[nextEvent++]);
            // At the end the notes are silenced. Looping restarts from event 0 with startedAt set
            // to now, so overshoot past the end is not carried into the next pass.
            if (elapsed < durationSeconds) return;
            AllNotesOff();
            if (!Loop) { IsPlaying = false; return; }
            nextEvent = 0; startedAt = now; SendChannelVolume();
        }

        /// <summary>
        /// Pausing records the time and silences notes, and resuming moves startedAt forward by the
        /// paused span. For example, started at 10, paused at 12 and resumed at 15 gives startedAt
        /// 13, so elapsed at 15 is 2. Notes cut at the pause are not sent again.
        /// </summary>
        public void SetSuspended(bool value, double now)
        {
            if (suspended == value) return;
            suspended = value;
            if (value)
            {
                suspendedAt = now;
                if (IsPlaying && OutputOpen) AllNotesOff();
            }
            else if (IsPlaying)
            {
                startedAt += Math.Max(0, now - suspendedAt);
                if (OutputOpen) SendChannelVolume();
            }
        }

        /// <summary>
        /// Leaves the device open; only Dispose or Configure closes it.
        /// </summary>
        public void Stop()
        {
            if (OutputOpen) AllNotesOff();
            IsPlaying = false; nextEvent = 0; events.Clear(); durationSeconds = 0; suspendedAt = 0;
        }

        public void Dispose()
        {
            Stop();
            CloseOutput();
        }

        private bool OutputOpen => windowsHandle != IntPtr.Zero || linuxStream != null;
        /// <summary>
        /// A winmm handle is reset and then closed. The Linux stream gets all-notes-off before it
        /// is disposed.
        /// </summary>
        private void CloseOutput()
        {
            if (windowsHandle != IntPtr.Zero) { midiOutReset(windowsHandle); midiOutClose(windowsHandle); windowsHandle = IntPtr.Zero; }
            if (linuxStream != null) AllNotesOff();
            linuxStream?.Dispose(); linuxStream = null; configuredDeviceId = "";
        }

        private void Send(ScheduledEvent value)
        {
            var data2 = value.Data2;
            // Only channel volume (controller 7) is scaled by gain. For example, a value of 100 at
            // gain 0.5 is sent as 50.
            if ((value.Status & 0xF0) == 0xB0 && value.Data1 == 7) data2 = (byte)Math.Round(data2 * gain);
            SendShort(value.Status, value.Data1, data2, value.Length);
        }

        private void SendChannelVolume()
        {
            // At gain 0.5, 63.5 rounds to even, giving 64.
            var volume = (byte)Math.Round(127f * gain);
            for (byte channel = 0; channel < 16; channel++) SendShort((byte)(0xB0 | channel), 7, volume, 3);
        }

        private void AllNotesOff()
        {
            // Controller 123 is the MIDI all-notes-off message, sent to each of the 16 channels.
            for (byte channel = 0; channel < 16; channel++) SendShort((byte)(0xB0 | channel), 123, 0, 3);
        }

        /// <summary>
        /// An open winmm handle wins over the Linux path. winmm packs the status into the low byte
        /// and the data bytes above it, with length deciding which are included. Linux writes 2 or
        /// 3 raw bytes, and a nonzero winmm result throws.
        /// </summary>
        private void SendShort(byte status, byte data1, byte data2, int length)
        {
            if (windowsHandle != IntPtr.Zero)
            {
                uint message = status;
                if (length > 1) message |= (uint)data1 << 8;
                if (length > 2) message |= (uint)data2 << 16;
                var result = midiOutShortMsg(windowsHandle, message);
                if (result != 0) throw new InvalidOperationException($"MIDI_OUTPUT_WRITE_FAILED:{result}");
                return;
            }
            if (linuxStream == null) throw new InvalidOperationException("MIDI_OUTPUT_NOT_OPEN");
            var bytes = length == 2 ? new[] { status, data1 } : new[] { status, data1, data2 };
            linuxStream.Write(bytes, 0, bytes.Length);
            linuxStream.Flush();
        }

        /// <summary>
        /// Reads the header, then every track, collecting messages and tempo changes with absolute
        /// ticks. The ticks are then converted to seconds. Only ticks-per-quarter timing is
        /// accepted; a division with its high bit set is rejected.
        /// </summary>
        private static ParsedMidi Parse(byte[] bytes)
        {
            var offset = 0;
            RequireTag(bytes, ref offset, "MThd");
            var headerSize = ReadInt32(bytes, ref offset);
            if (headerSize < 6 || offset + headerSize > bytes.Length) throw new InvalidDataException("MIDI_HEADER_INVALID");
            // Skips the format field; tracks are read the same way whatever the format.
            _ = ReadInt16(bytes, ref offset);
            var trackCount = ReadInt16(bytes, ref offset);
            var division = ReadInt16(bytes, ref offset);
            if (trackCount <= 0 || division <= 0 || (division & 0x8000) != 0) throw new InvalidDataException("MIDI_TIMING_UNSUPPORTED");
            // Eight covers the tag and length fields, so any header bytes beyond six are skipped.
            offset = 8 + headerSize;
            var raw = new List<RawEvent>();
            long endTick = 0;
            var sequence = 0;
            for (var track = 0; track < trackCount; track++)
            {
                RequireTag(bytes, ref offset, "MTrk");
                var trackLength = ReadInt32(bytes, ref offset);
                // The checked addition throws on overflow. A length with its high bit set reads as
                // negative and is rejected.
                var end = checked(offset + trackLength);
                if (trackLength < 0 || end > bytes.Length) throw new InvalidDataException("MIDI_TRACK_INVALID");
                long tick = 0;
                byte running = 0;
                while (offset < end)
                {
                    tick += ReadVariable(bytes, ref offset, end);
                    // Tracks the latest tick of any event, including meta events such as end of
                    // track, so trailing silence counts toward the duration.
                    endTick = Math.Max(endTick, tick);
                    var header = ReadByte(bytes, ref offset, end);
                    byte? explicitData1 = null;
                    byte status;
                    if (header < 0x80)
                    {
                        // A data byte in place of a status byte reuses the previous channel status
                        // and becomes that message's first data byte.
                        if (running == 0) throw new InvalidDataException("MIDI_RUNNING_STATUS_INVALID");
                        status = running;
                        explicitData1 = header;
                    }
                    else status = header;

                    if (status == 0xFF)
                    {
                        running = 0;
                        var metaType = ReadByte(bytes, ref offset, end);
                        var metaLength = ReadVariable(bytes, ref offset, end);
                        if (metaLength < 0 || offset + metaLength > end) throw new InvalidDataException("MIDI_META_INVALID");
                        // A tempo meta event is kept only with exactly 3 bytes and a positive
                        // value, in microseconds per quarter note. All other meta events are
                        // skipped.
                        if (metaType == 0x51 && metaLength == 3)
                        {
                            var tempo = (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2];
                            if (tempo > 0) raw.Add(RawEvent.Tempo(tick, sequence++, tempo));
                        }
                        offset += metaLength;
                        continue;
                    }
                    if (status == 0xF0 || status == 0xF7)
                    {
                        // Meta and sysex events clear running status, so a following data byte
                        // without a status byte is rejected.
                        running = 0;
                        var size = ReadVariable(bytes, ref offset, end);
                        if (size < 0 || offset + size > end) throw new InvalidDataException("MIDI_SYSEX_INVALID");
                        offset += size;
                        continue;
                    }
                    if (status >= 0xF0) throw new InvalidDataException("MIDI_SYSTEM_EVENT_UNSUPPORTED");
                    running = status;
                    // Program change and channel pressure carry one data byte, and every other
                    // channel message carries two.
                    var length = (status & 0xF0) == 0xC0 || (status & 0xF0) == 0xD0 ? 2 : 3;
                    var data1 = explicitData1 ?? ReadByte(bytes, ref offset, end);
                    var data2 = length == 3 ? ReadByte(bytes, ref offset, end) : (byte)0;
                    raw.Add(RawEvent.Message(tick, sequence++, status, data1, data2, length));
                }
                // The bytes a track's events consume must match its declared length exactly.
                if (offset != end) throw new InvalidDataException("MIDI_TRACK_BOUNDARY_INVALID");
            }
            var sorted = new List<ScheduledEvent>();
            long currentTick = 0;
            double seconds = 0;
            // Defaults to 500000 microseconds per quarter note until a tempo event appears.
            var tempoMicroseconds = 500000;
            // Ties on the same tick keep parse order through Sequence, so earlier tracks come
            // first.
            foreach (var group in raw.OrderBy(value => value.Tick).ThenBy(value => value.Sequence).GroupBy(value => value.Tick))
            {
                // Time up to this tick uses the tempo in force before it, and a tempo set at this
                // tick only affects later gaps. For example, with division 480 at the default
                // tempo, tick 960 lands at 960 × 500000 / 480000000 = 1.0 s.
                seconds += (group.Key - currentTick) * tempoMicroseconds / (division * 1_000_000d);
                currentTick = group.Key;
                foreach (var tempo in group.Where(value => value.IsTempo)) tempoMicroseconds = tempo.TempoValue;
                foreach (var value in group.Where(value => !value.IsTempo)) sorted.Add(new(seconds, value.Status, value.Data1, value.Data2, value.Length));
            }
            seconds += (endTick - currentTick) * tempoMicroseconds / (division * 1_000_000d);
            // Adds a 0.05 s tail, so even an empty file has a positive duration.
            return new(sorted, Math.Max(seconds + 0.05, 0.05));
        }

        private static byte ReadByte(byte[] bytes, ref int offset, int end)
        {
            // Checks both the chunk end and the array end, so one track cannot read into the next.
            if (offset >= end || offset >= bytes.Length) throw new InvalidDataException("MIDI_TRUNCATED");
            return bytes[offset++];
        }

        /// <summary>
        /// Reads up to four bytes of 7 bits each, stopping at the first byte without its high bit;
        /// 0x81 0x00 gives 128. A fifth continuation byte throws.
        /// </summary>
        private static int ReadVariable(byte[] bytes, ref int offset, int end)
        {
            var value = 0;
            for (var i = 0; i < 4; i++)
            {
                var byteValue = ReadByte(bytes, ref offset, end);
                value = (value << 7) | (byteValue & 0x7F);
                if ((byteValue & 0x80) == 0) return value;
            }
            throw new InvalidDataException("MIDI_VARIABLE_LENGTH_INVALID");
        }

        private static void RequireTag(byte[] bytes, ref int offset, string tag)
        {
            if (offset + 4 > bytes.Length || bytes[offset] != tag[0] || bytes[offset + 1] != tag[1]
                || bytes[offset + 2] != tag[2] || bytes[offset + 3] != tag[3])
                throw new InvalidDataException($"MIDI_CHUNK_MISSING:{tag}");
            offset += 4;
        }

        /// <summary>
        /// Big-endian, as the file format stores integers.
        /// </summary>
        private static int ReadInt16(byte[] bytes, ref int offset)
        {
            if (offset + 2 > bytes.Length) throw new InvalidDataException("MIDI_TRUNCATED");
            var value = (bytes[offset] << 8) | bytes[offset + 1];
            offset += 2;
            return value;
        }

        private static int ReadInt32(byte[] bytes, ref int offset)
        {
            if (offset + 4 > bytes.Length) throw new InvalidDataException("MIDI_TRUNCATED");
            var value = (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
            offset += 4;
            return value;
        }

        /// <summary>
        /// Callers treat a zero result as success and anything else as failure.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Auto)] private static extern int midiOutGetDevCaps(nint deviceId, out MidiOutCaps caps, uint size);
        [DllImport("winmm.dll")] private static extern int midiOutOpen(out nint handle, uint deviceId, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")] private static extern int midiOutShortMsg(nint handle, uint message);
        [DllImport("winmm.dll")] private static extern int midiOutReset(nint handle);
        [DllImport("winmm.dll")] private static extern int midiOutClose(nint handle);

        /// <summary>
        /// Name is a fixed 32-character buffer, and EnumerateDevices trims its trailing nulls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MidiOutCaps
        {
            public ushort ManufacturerId, ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string? Name;
            public ushort Technology, Voices, Notes, ChannelMask;
            public uint Support;
        }

        private sealed class ParsedMidi(IReadOnlyList<ScheduledEvent> events, double durationSeconds)
        {
            public IReadOnlyList<ScheduledEvent> Events { get; } = events;
            public double DurationSeconds { get; } = durationSeconds;
        }
        /// <summary>
        /// Seconds is measured from the start of playback and is compared against elapsed time in
        /// Update.
        /// </summary>
        private sealed class ScheduledEvent(double seconds, byte status, byte data1, byte data2, int length)
        {
            public double Seconds { get; } = seconds;
            public byte Status { get; } = status;
            public byte Data1 { get; } = data1;
            public byte Data2 { get; } = data2;
            public int Length { get; } = length;
        }
        /// <summary>
        /// Holds either a tempo change (IsTempo, with TempoValue in microseconds) or a channel
        /// message. Sequence records parse order for tie-breaking between events on the same tick.
        /// </summary>
        private sealed class RawEvent
        {
            private RawEvent(long tick, int sequence, bool isTempo, int tempoValue, byte status, byte data1, byte data2, int length)
            {
                Tick = tick;
                Sequence = sequence;
                IsTempo = isTempo;
                TempoValue = tempoValue;
                Status = status;
                Data1 = data1;
                Data2 = data2;
                Length = length;
            }

            public long Tick { get; }
            public int Sequence { get; }
            public bool IsTempo { get; }
            public int TempoValue { get; }
            public byte Status { get; }
            public byte Data1 { get; }
            public byte Data2 { get; }
            public int Length { get; }

            public static RawEvent Tempo(long tick, int sequence, int value) => new(tick, sequence, true, value, 0, 0, 0, 0);
            public static RawEvent Message(long tick, int sequence, byte status, byte data1, byte data2, int length) =>
                new(tick, sequence, false, 0, status, data1, data2, length);
        }
    }
}
