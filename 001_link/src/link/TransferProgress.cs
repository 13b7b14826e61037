/*
 * Holds the current file name, size, percentage and a terminate flag, shared between the transfer
 * thread that sets them and a GUI thread that reads them. Every getter and setter takes the same
 * lock.
 */
using System.Linq;

namespace Link
{
    /// <summary>
    /// Thread safe class synching the progress queries from the GUI worker thread
    /// </summary>
    public class TransferProgress
    {
        private object _ProgressLock = new object();
        private int _FileProgress = 0;
        private string _FileName = string.Empty;
        private uint _FileSize = 0;
        private bool _CloseForm = false;

        public int FileProgress
        {
            get
            {
                int ret = 0;
                lock (_ProgressLock)
                {
                    // The setter stores any value, and the getter clamps it to 0..100. A stored
                    // 120 reads back as 100 and -5 reads back as 0.
                    if (_FileProgress < 0)
                        ret = 0;
                    else if (_FileProgress > 100)
                        ret = 100;
                    else
                        ret = _FileProgress;
                }
                return ret;
            }
            set
            {
                lock (_ProgressLock)
                {
                    _FileProgress = value;
                }
            }
        }

       public string FileName
        {
            get
            {
                string ret;
                lock (_ProgressLock)
                {
                    ret = _FileName;
                }
                return ret;
            }
            set
            {
                lock (_ProgressLock)
                {
                    _FileName = value;
                }
            }
        }

        public uint FileSize
        {
            get
            {
                uint ret;
                lock (_ProgressLock)
                {
                    ret = _FileSize;
                }
                return ret;
            }
            set
            {
                lock (_ProgressLock)
                {
                    _FileSize = value;
                }
            }
        }

        /// <summary>
        /// Backed by _CloseForm and guarded by the same lock as the progress fields.
        /// </summary>
        public bool Terminate
        {
            get
            {
                bool ret;
                lock (_ProgressLock)
                {
                    ret = _CloseForm;
                }
                return ret;
            }
            set
            {
                lock (_ProgressLock)
                {
                    _CloseForm = value;
                }
            }
        }
    }
}
