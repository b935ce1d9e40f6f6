using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Velretra.GyStation.UI.App.ProcessWatch
{
    /// <summary>
    /// Watches the running processes and raises GameDetected for each one whose program Windows
    /// records as a game: the games its game bar knows, under the user's GameConfigStore key.
    /// </summary>
    public class GameProcessDetector : IDisposable
    {
        public class GameProcessDetectedEventArgs : EventArgs
        {
            /// <summary>
            /// Set by a handler once the game is dealt with; until then it is raised again at the
            /// next check.
            /// </summary>
            public bool Handled { get; set; }
        }

        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

        private readonly Func<Process[]> _getProcesses;
        private readonly string _gameListKeyPath;
        private readonly HashSet<int> _checkedProcessIds = new HashSet<int>();
        private DispatcherTimer _timer;

        public event EventHandler<GameProcessDetectedEventArgs> GameDetected;

        public GameProcessDetector() : this(Process.GetProcesses, @"System\GameConfigStore\Children")
        {
        }

        internal GameProcessDetector(Func<Process[]> getProcesses, string gameListKeyPath)
        {
            _getProcesses = getProcesses;
            _gameListKeyPath = gameListKeyPath;
        }

        /// <summary>
        /// Checks at once, so a game already running is found, then every few seconds on the
        /// calling (UI) thread.
        /// </summary>
        public void Start()
        {
            _timer = new DispatcherTimer { Interval = CheckInterval };
            _timer.Tick += (_, __) => Check();
            _timer.Start();
            Check();
        }

        internal void Check()
        {
            HashSet<string> gamePaths = null;
            var processes = _getProcesses();
            // Ids of processes that ended are forgotten, so a new process that gets one is checked.
            _checkedProcessIds.IntersectWith(processes.Select(process => process.Id));
            foreach (var process in processes)
            {
                using (process)
                {
                    if (_checkedProcessIds.Contains(process.Id))
                    {
                        continue;
                    }
                    var path = GetPath(process);
                    gamePaths = gamePaths ?? LoadGamePaths();
                    if (path != null && gamePaths.Contains(path))
                    {
                        var args = new GameProcessDetectedEventArgs();
                        GameDetected?.Invoke(this, args);
                        if (!args.Handled)
                        {
                            continue;
                        }
                    }
                    _checkedProcessIds.Add(process.Id);
                }
            }
        }

        private static string GetPath(Process process)
        {
            try
            {
                return process.MainModule?.FileName;
            }
            catch (Exception)
            {
                // Processes of other users or elevated ones can't be read and are no concern here.
                return null;
            }
        }

        private HashSet<string> LoadGamePaths()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var games = Registry.CurrentUser.OpenSubKey(_gameListKeyPath))
            {
                foreach (var name in games?.GetSubKeyNames() ?? new string[0])
                {
                    using (var game = games.OpenSubKey(name))
                    {
                        if (game?.GetValue("MatchedExeFullPath") is string path)
                        {
                            paths.Add(path);
                        }
                    }
                }
            }
            return paths;
        }

        public void Dispose()
        {
            _timer?.Stop();
        }
    }
}
