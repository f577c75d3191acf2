using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace LogSaver
{
    public class LogTxtSaver
    {
        private static readonly object _createLockObj = new object();
        private static LogTxtSaver _instance;

        public static LogTxtSaver GetInstance()
        {
            if (_instance == null)
            {
                lock (_createLockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new LogTxtSaver();
                    }
                }
            }

            return _instance;
        }

        private readonly ConcurrentQueue<string> _txtLineQueue = new ConcurrentQueue<string>();
        private readonly string _saveDir;
        private int _isCalling;

        public LogTxtSaver()
        {
            // The date folder is fixed when the instance is built, so a long-running process keeps
            // writing under its start date.
            _saveDir = Path.Combine(Environment.CurrentDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd"));
        }

        public LogTxtSaver(string saveDir)
        {
            _saveDir = saveDir;
        }

        public void Save(string content)
        {
            _txtLineQueue.Enqueue(content);
            _write();
        }

        public void Save(string content, DateTime time)
        {
            _txtLineQueue.Enqueue(timeLog(time) + content);
            _write();
        }

        private static string timeLog(DateTime time)
        {
            return "[" + time.ToString("MM-dd HH:mm:ss") + "] ";
        }

        private void _write()
        {
            // Only one caller drains the queue at a time; a caller that finds the flag already set
            // returns at once and leaves its line queued for the active drain. A line enqueued
            // after the drain loop ends but before the flag resets is drained by the check below.
            if (Interlocked.Exchange(ref _isCalling, 1) == 0)
            {
                bool written = false;
                // Any IO failure drops the lines dequeued so far and closes the file; lines not
                // yet dequeued stay queued for the next call.
                try
                {
                    using var fStream = _createNewFileStream(FileName);
                    using var sw = new StreamWriter(fStream);

                    while (_txtLineQueue.TryDequeue(out var line))
                    {
                        sw.WriteLine(line);
                    }

                    sw.Close();
                    fStream.Close();
                    written = true;
                }
                catch (Exception)
                {
                    // ignored
                }

                // Reset outside the try so a failed write never leaves the flag stuck at 1, which
                // would block every later drain.
                Interlocked.Exchange(ref _isCalling, 0);
                if (written && !_txtLineQueue.IsEmpty)
                {
                    _write();
                }
            }
        }


        private FileStream _createNewFileStream(string fileName)
        {
            return new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.None, 8,
                FileOptions.Asynchronous);
        }

        private string _fileName;
        private const int FILELIMIT = 10 * 1024 * 1024; // 10M

        public string FileName
        {
            get
            {
                if (_fileName == null)
                {
                    _fileName = _createNewFileName();
                }
                else
                {
                    var fileInfo = new FileInfo(_fileName);
                    // Checked before each drain, so a file can grow past 10 MB by one batch. Two
                    // rollovers within the same second yield the same name and keep appending to
                    // one file.
                    if (fileInfo.Length > FILELIMIT)
                    {
                        _fileName = _createNewFileName();
                    }
                }

                return _fileName;
            }
        }

        private string _createNewFileName()
        {
            if (!Directory.Exists(_saveDir))
            {
                Directory.CreateDirectory(_saveDir);
            }

            // Example: "Log 2024-03-05 14_07_09.txt"; underscores replace colons, which Windows
            // disallows in file names.
            return Path.Combine(_saveDir, string.Format("Log {0}.txt", DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss")));
        }
    }
}
