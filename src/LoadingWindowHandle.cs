using System;

namespace DWGExporter
{
    /// <summary>
    /// A handle on a progress dialog shown during a selection pass: progress goes to the dialog's
    /// reporter until the handle is closed, and closing runs the dialog's close action once.
    /// </summary>
    internal sealed class LoadingWindowHandle
    {
        private readonly IProgressReporter _reporter;
        private readonly Action _close;
        private bool _closed;

        public LoadingWindowHandle(IProgressReporter reporter, Action close)
        {
            _reporter = reporter;
            _close = close;
        }

        public void UpdateProgress(string status, double current, double total, string detail)
        {
            if (!_closed)
            {
                _reporter.UpdateProgress(status, current, total, detail);
            }
        }

        public void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            _close();
        }
    }
}
