/*
 * Reports a finished recording's file path; IsSuccess starts true and stays settable, so a handler
 * can clear it later.
 */
using System;

namespace com.daldator.eqall.windows.Args
{
    public class FileRecordingCompletedEventArgs : EventArgs
    {
        public FileRecordingCompletedEventArgs(string filePath)
        {
            FilePath = filePath;
            IsSuccess = true;
        }

        public string FilePath { get; private set; }

        public bool IsSuccess { get; set; }
    }
}
