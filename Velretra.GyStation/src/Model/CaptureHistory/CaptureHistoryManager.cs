using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Reactive.Bindings;
using Velretra.Model;

namespace Velretra.GyStation.Model.CaptureHistory
{
    /// <summary>
    /// One uploaded capture in the history, as the video program reported it, with the id that
    /// removes it.
    /// </summary>
    public class CaptureHistory : AppendCaptureHistoryRequest
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// The capture history, kept in a file of the user's application data. A change shows in
    /// CaptureHistories at once and is written in the background; Close waits for the writes.
    /// </summary>
    public class CaptureHistoryManager
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra", "CaptureHistories.json");

        private readonly ReactivePropertySlim<List<CaptureHistory>> _captureHistories;
        private readonly object _lock = new object();
        private Task _writing = Task.CompletedTask;

        public CaptureHistoryManager()
        {
            List<CaptureHistory> histories = null;
            try
            {
                histories = JsonConvert.DeserializeObject<List<CaptureHistory>>(File.ReadAllText(FilePath));
            }
            catch (Exception)
            {
                // A missing or unreadable file starts an empty history.
            }
            _captureHistories = new ReactivePropertySlim<List<CaptureHistory>>(histories ?? new List<CaptureHistory>());
        }

        public IReadOnlyReactiveProperty<List<CaptureHistory>> CaptureHistories => _captureHistories;

        public void AppendHistory(AppendCaptureHistoryRequest request)
        {
            var history = JsonConvert.DeserializeObject<CaptureHistory>(request.ToJSON());
            history.Id = Guid.NewGuid().ToString();
            Update(histories => histories.Append(history));
        }

        public void RemoveHistory(string id)
        {
            Update(histories => histories.Where(history => history.Id != id));
        }

        /// <summary>
        /// Waits until every change is written; cancelling ends the wait with TaskCanceledException.
        /// </summary>
        public async Task Close(CancellationToken cancellationToken)
        {
            Task writing;
            lock (_lock)
            {
                writing = _writing;
            }
            if (await Task.WhenAny(writing, Task.Delay(Timeout.Infinite, cancellationToken)) != writing)
            {
                throw new TaskCanceledException();
            }
        }

        private void Update(Func<IEnumerable<CaptureHistory>, IEnumerable<CaptureHistory>> change)
        {
            lock (_lock)
            {
                var histories = change(_captureHistories.Value).ToList();
                _captureHistories.Value = histories;
                // Written one after another, each with the list it was made with; a failed write
                // leaves the next one to try again.
                _writing = _writing.ContinueWith(_ => Write(histories), TaskScheduler.Default);
            }
        }

        private static void Write(List<CaptureHistory> histories)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(histories));
        }
    }
}
