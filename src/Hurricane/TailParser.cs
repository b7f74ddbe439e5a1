namespace uneX.Hurricane.IO.Parser
{
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Follows one log file as "tail -f" does: while enabled, a timer checks the file a few times a
    /// second and raises OnChange with the bytes written since the last check.
    /// </summary>
    public class TailParser
    {
        public delegate void TailChange(byte[] buffer, string text);

        private const int Interval = 250;

        private readonly string _fileName;
        private readonly object _padLock = new object();

        private Timer _timer;
        private long _position;

        public event TailChange OnChange;

        public TailParser(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Set true, following starts at the file's current end, or at 0 where the file does not
        /// exist yet.
        /// </summary>
        public bool IsEnabled
        {
            get { return _timer != null; }
            set
            {
                lock (_padLock)
                {
                    if (value == IsEnabled)
                    {
                        return;
                    }

                    if (value)
                    {
                        _position = File.Exists(_fileName) ? new FileInfo(_fileName).Length : 0;
                        _timer = new Timer(Check, null, Interval, Timeout.Infinite);
                    }
                    else
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        /// <summary>
        /// The game keeps the file open for writing, so it is read with FileShare.ReadWrite. A file
        /// shorter than what was read has been started anew, and is read again from 0.
        /// </summary>
        private void Check(object state)
        {
            byte[] buffer = null;
            lock (_padLock)
            {
                if (_timer == null)
                {
                    return;
                }

                try
                {
                    if (File.Exists(_fileName))
                    {
                        using (var stream = new FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            if (stream.Length < _position)
                            {
                                _position = 0;
                            }

                            buffer = new byte[stream.Length - _position];
                            stream.Position = _position;
                            _position += stream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // The file is tried again at the next check.
                }
            }

            if (buffer != null && buffer.Length > 0)
            {
                OnChange?.Invoke(buffer, Encoding.Default.GetString(buffer));
            }

            // The next check is set only now, so the handlers of one check never overlap those of
            // the next.
            lock (_padLock)
            {
                _timer?.Change(Interval, Timeout.Infinite);
            }
        }
    }
}
