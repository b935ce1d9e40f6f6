/*
 * Encodes timestamped audio buffers to an MP3 file on a background task. Callers never touch the
 * writer: the public methods only add events to a blocking queue and check whether the loop has
 * faulted. The Encoder loop takes events one at a time and moves an immutable state record from
 * Initial (buffers held, waiting for the first frame's timestamp) to Initialized (writer open) to
 * Finished. Audio at or before that timestamp is discarded, and the gap up to the first kept
 * buffer is filled with silence. Finalize waits for the loop to close the file and reports whether
 * anything was written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;
using NAudio.Wave;

namespace Velretra.VelretraGIF.Model.Audio;

public class MP3BufferSink : IBufferSink<TimeBuffer>
{
    /// <summary>
    /// Only channel between caller threads and the encoder loop, so events are handled strictly in
    /// the order they were added.
    /// </summary>
    private readonly BlockingCollection<Event> _eventQueue;
    /// <summary>
    /// Checked by EnsureNotError, so an exception inside the loop reaches the caller on its next
    /// call.
    /// </summary>
    private readonly Task                      _loopTask;

    public WaveFormat WaveFormat { get; init; }
    public AudioSource AudioSource { get; init; }
    public int         BitRate     { get; init; }
    public string      OutputPath  { get; init; }

    /// <summary>
    /// Stays false until Finalize completes, and becomes true only if the writer was ever created.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public MP3BufferSink(WaveFormat waveFormat, AudioSource audioSource, int bitRate, string outputPath)
    {
        WaveFormat  = waveFormat;
        AudioSource = audioSource;
        BitRate     = bitRate;
        OutputPath  = outputPath;

        _eventQueue = new BlockingCollection<Event>();

        // The loop gets its own copies of the settings and holds the writer and state alone, so
        // nothing mutable is shared with callers.
        _loopTask = Task.Run(() => Encoder.RunLoop(_eventQueue, waveFormat, bitRate, outputPath))!;
    }

    public void Dispose()
    {
        this.EnsureNotError();

        // Queued behind any pending buffers, so those are still handled first, and the loop's
        // finally block still closes an open writer.
        _eventQueue.Add(new Event.CancelEvent());

        // The wait is capped at three seconds; if the loop is still busy after that, Dispose
        // returns anyway.
        _loopTask.Wait(TimeSpan.FromSeconds(3));
    }

    public void AddBuffer(TimeBuffer buffer)
    {
        this.EnsureNotError();

        _eventQueue.Add(new Event.BufferEvent(buffer));
    }

    public async Task Finalize()
    {
        this.EnsureNotError();

        var taskCompletionSource = new TaskCompletionSource<bool>();

        _eventQueue.Add(new Event.FinalizeEvent(taskCompletionSource));

        // Completed by the loop, so any buffers added before this call are handled first.
        IsAvailable = await taskCompletionSource.Task;
    }

    public void SetInitialTimestamp(TimeSpan initialTimestamp)
    {
        this.EnsureNotError();

        _eventQueue.Add(new Event.InitialTimestampEvent(initialTimestamp));
    }

    private void EnsureNotError()
    {
        // Rethrows the task's AggregateException rather than the inner exception.
        if (_loopTask.IsFaulted)
            throw _loopTask.Exception!;
    }

    private abstract record Event
    {
        public sealed record BufferEvent(TimeBuffer Buffer) : Event;

        public sealed record InitialTimestampEvent(TimeSpan InitialTimestamp) : Event;

        public sealed record FinalizeEvent(TaskCompletionSource<bool> TaskCompletionSource) : Event;

        public sealed record CancelEvent : Event;
    }

    private static class Encoder
    {
        internal static void RunLoop(BlockingCollection<Event> eventQueue, WaveFormat waveFormat, int bitRate, string outputPath)
        {
            // The queue is mutated in place, and the `with` copy made by
            // ProcessInitialTimestampEvent keeps the same Queue instance.
            var state = (State)new State.Initial(new Queue<TimeBuffer>(), null);
            try
            {
                while (true)
                {
                    var @event = eventQueue.Take();
                    switch (@event)
                    {
                        case Event.BufferEvent bufferEvent:
                            state = ProcessBufferEvent(state, bufferEvent, waveFormat, bitRate, outputPath);
                            break;

                        case Event.InitialTimestampEvent initialTimestampEvent:
                            state = ProcessInitialTimestampEvent(state, initialTimestampEvent);
                            break;

                        case Event.FinalizeEvent finalizeEvent:
                            // Returns whatever the state was, so events added later are never
                            // taken.
                            state = ProcessFinalizeEvent(state, finalizeEvent);

                            return;

                        case Event.CancelEvent:
                            return;
                    }
                }
            }
            finally
            {
                // Runs on cancel and on exceptions; after Finalize the state is Finished, so the
                // writer is not disposed twice.
                if (state is State.Initialized s)
                    s.MP3Writer.Dispose();
            }
        }

        private static State ProcessBufferEvent(State state, Event.BufferEvent bufferEvent, WaveFormat waveFormat, int bitRate, string outputPath)
        {
            switch (state)
            {
                case State.Initial initialState:
                    initialState.UnprocessedBuffers.Enqueue(bufferEvent.Buffer);

                    if (initialState.InitialFrameTimestamp.HasValue)
                    {
                        // Strict comparison: with the timestamp at 1.0 s and buffers at 0.8, 1.2
                        // and 1.4 s, only the last two are written, preceded by 0.2 s of silence.
                        var bufferMayBeProcessed = initialState.UnprocessedBuffers.Where(b => b.Timestamp > initialState.InitialFrameTimestamp.Value).ToList();
                        if (bufferMayBeProcessed.Count > 0)
                        {
                            var mp3Writer = new StereoConvertingMP3Writer(outputPath, waveFormat, bitRate);

                            WriteInitialEmptySound(mp3Writer, waveFormat, initialState.InitialFrameTimestamp.Value, bufferMayBeProcessed[0].Timestamp);

                            WriteBuffers(mp3Writer, bufferMayBeProcessed);

                            // The held queue is dropped with the Initial state, together with any
                            // buffers at or before the timestamp.
                            state = new State.Initialized(mp3Writer);
                        }
                    }

                    break;

                case State.Initialized initializedState:
                {
                    // Once the writer exists, buffers are written as they come, without any
                    // timestamp check.
                    var buffer = bufferEvent.Buffer.Data;

                    initializedState.MP3Writer.Write(buffer, 0, buffer.Length);
                }
                    break;
            }

            return state;
        }

        private static void WriteBuffers(StereoConvertingMP3Writer mp3Writer, IEnumerable<TimeBuffer> buffers)
        {
            foreach (var buffer in buffers)
            {
                mp3Writer.Write(buffer.Data, 0, buffer.Data.Length);
            }
        }

        /// <summary>
        ///     最初の sample と最初のフレームの間の完全な無音区間を挿入する
        /// </summary>
        private static void WriteInitialEmptySound(StereoConvertingMP3Writer mp3Writer, WaveFormat waveFormat, TimeSpan initialFrameTimestamp, TimeSpan initialBufferTimestamp)
        {
            var gap = initialBufferTimestamp - initialFrameTimestamp;

            // At 176400 bytes per second and a 0.0123 s gap this gives 2169 bytes (truncated from
            // 2169.72).
            var buffLength = (int)(waveFormat.AverageBytesPerSecond * gap.TotalSeconds);
            // Rounds down to whole sample blocks; with BlockAlign 4, 2169 becomes 2168, so no
            // sample frame is split.
            buffLength = buffLength / waveFormat.BlockAlign * waveFormat.BlockAlign;

            mp3Writer.Write(new byte[buffLength], 0, buffLength);
        }

        private static State ProcessInitialTimestampEvent(State state, Event.InitialTimestampEvent initialTimestampEvent)
        {
            if (state is State.Initial s)
                state = s with {InitialFrameTimestamp = initialTimestampEvent.InitialTimestamp};

            return state;
        }

        private static State ProcessFinalizeEvent(State state, Event.FinalizeEvent finalizeEvent)
        {
            if (state is State.Initialized s)
            {
                s.MP3Writer.Dispose();

                finalizeEvent.TaskCompletionSource.SetResult(true);

                state = new State.Finished();
            }
            else
            {
                // Reached when no buffer ever came after the initial timestamp, or no timestamp
                // was ever set.
                finalizeEvent.TaskCompletionSource.SetResult(false);

                state = new State.Finished();
            }

            return state;
        }

        internal abstract record State
        {
            public sealed record Initial(Queue<TimeBuffer> UnprocessedBuffers, TimeSpan? InitialFrameTimestamp) : State;

            public sealed record Initialized(StereoConvertingMP3Writer MP3Writer) : State;

            public sealed record Finished : State;
        }
    }
}
