/*
 * Serves a peer's file-system requests over an aggregated link. ProcessSession reads one request
 * header at a time, then the request's arguments, and calls a handler that replies with packets
 * carrying the request's sequence number. Browsing and file indexes are relative to
 * _CurrentDirectory, which starts at the DirManager working directory and cannot move above it.
 * Files are sent through one cached read stream that any other request closes. Files are received
 * whole by PutFile, or through handles from OpenFile, WriteChunk and CloseFile. Progress goes to a
 * shared TransferProgress, and Abort can unblock the link from another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;

using ContentManager;
using ContentManager.Configuration;
using InterfaceLink;
using Utilities.Extensions;

using Logger;
using DirectoriesManager;


namespace Link
{
    /// <summary>
    /// Class managing communication link to target
    /// </summary>
    public class LinkManager : IDisposable
    {
        /// <summary>
        /// One logger per class, named after the declaring type when the static field is
        /// initialised.
        /// </summary>
        protected static EventLogger _logger = new EventLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// ChangeDirectory wire codes. Code 0 returns to the working directory and code 1 goes up
        /// one level. Any code from 2 upward selects a subdirectory by position.
        /// </summary>
        private enum ChangeDir
        {
            RootDir = 0,
            ParentDir = 1
        }

        /// <summary>
        /// Request codes read from the packet header. A code that has no case in ProcessSession is
        /// answered with a Reset.
        /// </summary>
        private enum PacketType
        {
            Reset = 0,

            Error = 0xff,

            ChangeDirectory = 2,
            GetNumberOfFiles = 3,
            GetNumberOfDirectories = 4,
            GetFileDescription = 5,
            GetDirectoryDescription = 6,
            MakeDirectory = 0x86,
            SendFilePortion = 7,
            PutFile = 0x87,
            TransferFinished = 9,
            GetCurrentState = 10,
            CleanBackStorage = 11,
            CapabilitiesNegotiation = 12,
            OpenFile = 16,
            WriteChunk = 17,
            CloseFile = 18,
        }

        /// <summary>
        /// Each response code reuses the matching request code. The Started and Finished replies
        /// for back-storage cleaning differ only in bit 0x80.
        /// </summary>
        private enum ResponseType
        {
            Reset = 0,

            NumberOfFiles = 3,
            NumberOfDirectories = 4,
            FileDescription = 5,
            DirectoryDescription = 6,
            NewDirectoryIndex = 0x86,
            FilePortion = 7,
            NewFileIndex = 0x87,
            BackstorageCleanStarted = 11,
            BackstorageCleanFinished = 0x8B,
            CapabilitiesNegotiation = 12,
            FileHandle = 16,
            ChunkWriteOk = 17,
            FileCloseOk = 18,

            Error = 0xff,
        }

        /// <summary>
        /// Storage selectors carried by CleanBackStorage. EnumTranslate maps them to content types.
        /// </summary>
        public enum eStorageType
        {
            AllStorage = 0,
            PhonebookStorage,
            SMSStorage,
            ContentStorage,
            EIStorage,
            ReportStorage,
            CalendarStorage,
            NoteStorage,
            MMSStorage,
            EmailStorage
        }

        /// <summary>
        /// Returns -1 cast to eType for any value outside the enum. Process_CleanBackStorage treats
        /// that result as an invalid index.
        /// </summary>
        public static GlobalTypes.eType EnumTranslate(eStorageType _eStorageType)
        {
            GlobalTypes.eType _return = (GlobalTypes.eType)(-1);

            switch (_eStorageType)
            {
                case eStorageType.PhonebookStorage:
                    _return = GlobalTypes.eType.TYPE_MediaPhonebook;
                    break;
                case eStorageType.SMSStorage:
                    _return = GlobalTypes.eType.TYPE_MediaTextMessage;
                    break;
                case eStorageType.EIStorage:
                    _return = GlobalTypes.eType.TYPE_EI;
                    break;
                case eStorageType.ReportStorage:
                    _return = GlobalTypes.eType.TYPE_Report;
                    break;
                case eStorageType.CalendarStorage:
                    _return = GlobalTypes.eType.TYPE_MediaCalendarEntry;
                    break;
                case eStorageType.NoteStorage:
                    _return = GlobalTypes.eType.TYPE_MediaNote;
                    break;
                case eStorageType.MMSStorage:
                    _return = GlobalTypes.eType.TYPE_MediaMultiMedia;
                    break;
                case eStorageType.EmailStorage:
                    _return = GlobalTypes.eType.TYPE_MediaEmail;
                    break;
                case eStorageType.ContentStorage:
                    _return = GlobalTypes.eType.TYPE_MediaAllEDriveData;
                    break;
                case eStorageType.AllStorage:
                    _return = GlobalTypes.eType.TYPE_MediaClean;
                    break;
            }

            return _return;
        }

        private TransferProgress Progress { get; set; }

        /// <summary>
        /// Guarded by _AbortLock so the flag can be set from another thread while the session
        /// thread runs.
        /// </summary>
        public bool bAbort
        {
            get
            {
                bool ret;
                lock (_AbortLock)
                {
                    ret = _Abort;
                }
                return ret;
            }
            set
            {
                lock (_AbortLock)
                {
                    _Abort = value;
                }
            }
        }


        /// <summary>
        /// 64 KiB is the largest piece read from or written to a file per step, and also the size
        /// of _FileBuffer.
        /// </summary>
        private const int FILE_PORTION_SIZE = 0x10000;

        /// <summary>
        /// Directory indexes on the wire start at 2 because ChangeDirectory codes 0 and 1 are
        /// taken. For example, code 2 selects GetDirectories()[0].
        /// </summary>
        private const uint _ReservedIdx = 0x02;

        private ILink _Link;
        private DirectoryInfo _CurrentDirectory;
        private ILink.PacketHeader _CurrentPacket; // Not the cleanest scheme but it is ok since only a single request is dispatched at each time
        /// <summary>
        /// Stream of the file currently being sent to the peer. It stays open across consecutive
        /// SendFilePortion requests for the same index.
        /// </summary>
        private StreamContainer _FileStream;
        private FileInfo _FileInfo;

        /// <summary>
        /// Index of the file held in _FileStream. The value uint.MaxValue means no file is open and
        /// forces a reopen on the next portion request.
        /// </summary>
        uint _FileIdx = uint.MaxValue;
        /// <summary>
        /// Scratch buffer shared by every file read and write path. Sharing works because requests
        /// are handled one at a time on the session thread.
        /// </summary>
        byte[] _FileBuffer = new byte[FILE_PORTION_SIZE];
        System.Windows.Forms.Control Owner;
        /// <summary>
        /// Set when an unknown request was answered with a Reset. The peer's next Reset is then
        /// taken as the reply and is not answered again.
        /// </summary>
        bool _IsResetSent;
        bool _IsWriteSession;
        /// <summary>
        /// Whether PutFile requests carry an extra timestamp string. Capability negotiation sets it
        /// and every Reset clears it.
        /// </summary>
        bool _IsTimeStamp;

        private object _AbortLock = new object();
        private bool _Abort;

        bool disposed;

        /// <summary>
        /// Files being received through OpenFile, WriteChunk and CloseFile, keyed by the handle
        /// sent to the peer. Handles start at 1 and grow by one per open.
        /// </summary>
        private Dictionary<uint, FileAccessInfo> OpenFiles = new Dictionary<uint, FileAccessInfo>();
        private uint CurrentHandle = 0;

        public LinkManager(TransferProgress progress, bool writeDevice)
        {
            // Constructing the aggregated link throws when no transport opens, so this constructor
            // throws too.
            _Link = new AggregatedLink();
            Progress = progress;
            _CurrentDirectory = DirManager.Instance.WorkingDir;
            _IsWriteSession = writeDevice;
            _IsTimeStamp = false;
        }

        ~LinkManager()
        {
            this.dispose(false);
        }

        public void Dispose()
        {
            this.dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The cleanup runs only once. It closes the read stream, closes files still open for
        /// writing without deleting them, and disposes the link.
        /// </summary>
        private void dispose(bool disposing)
        {
            if (!disposed)
            {
                CloseCurrentlyWrittenFile();
                ClearRemainingOpenFiles( /*deleteFiles*/ false);

                if (_Link != null)
                {
                    _Link.Dispose();
                    _Link = null;
                }

            }

            disposed = true;
        }


        /// <summary>
        /// Runs one session on the calling thread until a TransferFinished request arrives or an
        /// error occurs, and returns how the session ended. The owner control is used to show
        /// dialogs on its UI thread during PutFile.
        /// </summary>
        public eLinkManager ProcessSession(System.Windows.Forms.Control owner)
        {
            Owner = owner;
            bool bEnd = false;
            bool bResetReceived = false;

            try
            {
                while (!bEnd)
                {
                    // A null header is skipped and the loop reads again.
                    _CurrentPacket = _Link.ReadPacketHeader();
                    if (_CurrentPacket == null) continue;

                    // Any request other than a file portion ends the current file read. Only an
                    // uninterrupted run of portion requests reuses the open stream.
                    if (_CurrentPacket.Type != (byte)PacketType.SendFilePortion)
                        CloseCurrentlyWrittenFile();

                    switch ((PacketType)_CurrentPacket.Type)
                    {
                        case PacketType.Reset:
                            Process_Reset();
                            bResetReceived = true;
                            _Link.bResponded = true; //let the host know it can send get capabilities now
                            break;
                        case PacketType.Error:
                            _logger.WriteEntry("RX: Error");
                            if (bResetReceived)
                            {
                                //do not send the error packet
                                throw new LinkManagerException(_Link.ReadStringFromLink());
                            }
                            //else, keep sending reset until we are in sync
                            break;
                        case PacketType.CapabilitiesNegotiation:
                            Process_CapabilitiesNegotiation(_Link.ReadUIntFromLink());
                            break;
                        case PacketType.ChangeDirectory:
                            Process_ChangeDirectory(_Link.ReadUIntFromLink());
                            break;
                        case PacketType.GetNumberOfFiles:
                            Process_GetNumberOfFiles();
                            break;
                        case PacketType.GetNumberOfDirectories:
                            Process_GetNumberOfDirectories();
                            break;
                        case PacketType.GetFileDescription:
                            Process_GetFileDescription(_Link.ReadUIntFromLink());
                            break;
                        case PacketType.GetDirectoryDescription:
                            Process_GetDirectoryDescription(_Link.ReadUIntFromLink());
                            break;
                        case PacketType.MakeDirectory:
                            Process_MakeDirectory(_Link.ReadStringFromLink());
                            break;
                        case PacketType.SendFilePortion:
                            // C# evaluates arguments left to right, so they are read in wire
                            // order: file index, offset, size.
                            Process_SendFilePortion(_Link.ReadUIntFromLink(), _Link.ReadUIntFromLink(), _Link.ReadUIntFromLink());
                            break;
                        case PacketType.PutFile:
                            Process_PutFile(_Link.ReadStringFromLink(), _Link.ReadUIntFromLink());
                            break;
                        case PacketType.TransferFinished:
                            bEnd = true;
                            break;
                        case PacketType.CleanBackStorage:
                            Process_CleanBackStorage(_Link.ReadUIntFromLink());
                            break;
                        case PacketType.OpenFile:
                            // Read in wire order: file name, expected size, timestamp string.
                            Process_OpenFile(_Link.ReadStringFromLink(), _Link.ReadUIntFromLink(), _Link.ReadStringFromLink());
                            break;
                        case PacketType.WriteChunk:
                            Process_WriteChunk(_Link.ReadUIntFromLink(), _Link.ReadUIntFromLink());
                            break;
                        case PacketType.CloseFile:
                            Process_CloseFile(_Link.ReadUIntFromLink());
                            break;

                        default:
                            // Unknown request, answer with a reset to resync
                            _Link.WritePacket((byte)ResponseType.Reset, _CurrentPacket.SequenceNumber, null, null);
                            _IsResetSent = true;
                            break;
                    }
                } // while
            }
            catch (UsbNativeLink.LLLinkException ) //do _not_ attempt to communicate back to the other side
            {
                // A link-level failure ends the session without an error packet and without
                // deleting partial files. The finally block still closes those files.
                return eLinkManager.ConnectionError;
            }
            catch (UsbNativeLink.LLLinkAbortedException e)
            {
                // An abort reports its reason to the peer and deletes files still open for
                // writing. Execution then leaves the try and reaches the final return of Success.
                SendErrorPacket(e.Message);
                ClearRemainingOpenFiles( /*deleteFiles*/ true);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                SendErrorPacket(e.Message);
                // ResetAbort cancels the pending thread abort, so the caller keeps running after
                // this return.
                System.Threading.Thread.ResetAbort();
                return eLinkManager.ThreadError;
            }
            catch (LinkManagerException)
            {
                //just end gracefully
                return eLinkManager.UmeError;
            }
            catch (Exception e)
            {
                SendErrorPacket(e.Message);
                return eLinkManager.OtherError;
            }
            catch
            {
                SendErrorPacket("Unknown error");
                return eLinkManager.OtherError;
            }
            finally
            {
                // Whatever way the loop ended, this releases the read stream and closes files open
                // for writing, leaving them on disk.
                CloseCurrentlyWrittenFile();
                ClearRemainingOpenFiles(/*deleteFiles*/ false);
            }
            return eLinkManager.Success;
        }

        // The following "Process_****" functions are for decoding the resquests and preparing the
        // respective responses

        private void Process_Reset()
        {
            // A Reset returns browsing to the working directory and drops the timestamp
            // capability, so the peer must negotiate again.
            _CurrentDirectory = DirManager.Instance.WorkingDir;
            _IsTimeStamp = false;
            // If this side just sent a Reset for an unknown request, the incoming Reset is taken
            // as the answer to it. The flag is cleared and no reply is sent.
            if (_IsResetSent == false)
            {
                _Link.WritePacket((byte)ResponseType.Reset, _CurrentPacket.SequenceNumber, null, null);
            }
            else
            {
                _IsResetSent = false;
            }
        }

        /// <summary>
        /// The read stream is closed first because file indexes refer to the directory being left.
        /// </summary>
        private void Process_ChangeDirectory(uint ChangeDirectoryMode)
        {
            CloseCurrentlyWrittenFile();

            switch (ChangeDirectoryMode)
            {
                case (uint)ChangeDir.RootDir:
                    _CurrentDirectory = DirManager.Instance.WorkingDir;
                    break;
                // The current path is tested with its trailing separator removed, so the working
                // directory itself fails the inside test. Only its descendants can move up.
                case (uint)ChangeDir.ParentDir:
                    // The working directory is the top: the peer can't go above it.
                    if (_CurrentDirectory.Parent != null && IsInsideDirectory(_CurrentDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), DirManager.Instance.WorkingDir))
                        _CurrentDirectory = _CurrentDirectory.Parent;
                    break;
                default:
                    // Any mode from 2 upward selects a subdirectory by position. For example, mode
                    // 5 selects dirs[3]. An out-of-range index leaves the directory unchanged and
                    // raises no error. Modes 0 and 1 are handled above, so the subtraction cannot
                    // wrap.
                    DirectoryInfo[] dirs = _CurrentDirectory.GetDirectories();

                    if (ChangeDirectoryMode - _ReservedIdx < dirs.Length)
                        _CurrentDirectory = dirs[ChangeDirectoryMode - _ReservedIdx];

                    break;
            }

            // Reset the current file index since we are in new directory
            _FileIdx = uint.MaxValue;
        }

        /// <summary>
        /// File indexes in other requests are positions in this same GetFiles() listing.
        /// </summary>
        private void Process_GetNumberOfFiles()
        {
            _Link.WritePacket((byte)ResponseType.NumberOfFiles, _CurrentPacket.SequenceNumber,
                new object[] { (uint)(_CurrentDirectory.GetFiles().Length) }, null);
        }

        private void Process_GetNumberOfDirectories()
        {
            _Link.WritePacket((byte)ResponseType.NumberOfDirectories, _CurrentPacket.SequenceNumber,
                new object[] { (uint)(_CurrentDirectory.GetDirectories().Length) }, null);
        }

        /// <summary>
        /// An index at or past the file count throws, and ProcessSession answers with an error
        /// packet.
        /// </summary>
        private void Process_GetFileDescription(uint fileIdx)
        {
            FileInfo[] files = _CurrentDirectory.GetFiles();
            if (fileIdx >= files.Length)
                throw new Exception("Get File Description: index = " + fileIdx.ToString() + " is out of bounds");

            _FileInfo = files[fileIdx];
            _Link.WritePacket((byte)ResponseType.FileDescription, _CurrentPacket.SequenceNumber,
                new object[] { _FileInfo.Name, (uint)_FileInfo.Length }, null);
        }

        /// <summary>
        /// The index is a content type value, not a position in the directory. Only types present
        /// in GlobalInfo.LookUp are accepted, and the reply is the type's enum name.
        /// </summary>
        private void Process_GetDirectoryDescription(uint nDirIdx)
        {
            GlobalTypes.eType eDirType = (GlobalTypes.eType)(int)nDirIdx;

            if (!GlobalInfo.LookUp.ContainsKey(eDirType))
                throw new Exception("Get Directory Description - invalid directory index = " + nDirIdx.ToString());

            _Link.WritePacket((byte)ResponseType.DirectoryDescription, _CurrentPacket.SequenceNumber,
                           new object[] { eDirType.ToString() }, null);
        }

        /// <summary>
        /// Creates dir under the current directory if it is missing, then replies with its index in
        /// ChangeDirectory form: its position in GetDirectories() plus 2. For example, the third
        /// listed directory gets 4.
        /// </summary>
        private void Process_MakeDirectory(string dir)
        {
            try
            {
                string fullDirPath = Path.Combine(_CurrentDirectory.FullName, dir);
                // Names that resolve outside the current directory, for example through "..", are
                // rejected. The exception is swallowed below, so the peer gets no reply on this or
                // any other failure.
                if (!IsInsideDirectory(fullDirPath, _CurrentDirectory))
                    throw new Exception("Invalid directory name");
                DirectoryInfo info = new DirectoryInfo(fullDirPath);
                if (!info.Exists)
                    info.Create();

                DirectoryInfo[] dirs = _CurrentDirectory.GetDirectories();

                if (dirs != null)
                {
                    int ret = Array.FindIndex(dirs, dinfo => info.FullName.Equals(dinfo.FullName, StringComparison.OrdinalIgnoreCase));

                    // When the directory is not found in the listing, the index after the last
                    // existing one is sent.
                    if (-1 != ret)
                        ret += 2; //2 is the base index for dirs, as defined in FileAccessLib
                    else
                        ret = dirs.Length + 2;

                    _Link.WritePacket((byte)ResponseType.NewDirectoryIndex, _CurrentPacket.SequenceNumber, new object[] { (uint)ret }, null);
                }
            }
            catch
            {
                // this is ok: most case it was already there so there is no reason to inform the user
            }
        }

        /// <summary>
        /// True only for paths strictly below baseDir. The base gets a trailing separator before
        /// the case-insensitive prefix test, so a base named "work" does not match "workshop".
        /// GetFullPath resolves any ".." segments first.
        /// </summary>
        private static bool IsInsideDirectory(string path, DirectoryInfo baseDir)
        {
            string basePath = baseDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing when no file is open. Otherwise it disposes the stream, forgets the index
        /// and clears the progress display.
        /// </summary>
        private void CloseCurrentlyWrittenFile()
        {
            if (_FileStream != null)
            {
                _FileStream.Dispose();
                _FileStream = null;
                _FileIdx = uint.MaxValue;

                Progress.FileSize = 0u;
                Progress.FileProgress = 0;
                Progress.FileName = string.Empty;
            }
        }

        /// <summary>
        /// Per-file errors are ignored so every entry gets its close, and its delete when asked.
        /// The table is emptied afterwards.
        /// </summary>
        private void ClearRemainingOpenFiles(bool deleteFiles)
        {
            foreach (var openfile in OpenFiles)
            {
                try
                {
                    openfile.Value.Stream.Close();
                    if (deleteFiles)
                    {
                        File.Delete(openfile.Value.FullPath);
                    }
                }
                catch
                {
                }
            }
            OpenFiles.Clear();
        }

        /// <summary>
        /// Opens the file at fileIdx in the current listing for shared reading, makes it the cached
        /// stream, and points progress at that file.
        /// </summary>
        private bool StartWritingNewFile(uint fileIdx)
        {
            _FileInfo = _CurrentDirectory.GetFiles()[fileIdx];
            _FileStream = new StreamContainer(_FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (_FileStream == null)
                return false;

            _FileIdx = fileIdx;
            Progress.FileProgress = 0;
            Progress.FileSize = (uint)_FileInfo.Length;
            Progress.FileName = _FileInfo.Name;
            return true;
        }

        /// <summary>
        /// Sends size bytes, starting at offset, as FilePortion packets of at most 64 KiB. Every
        /// packet carries the request's sequence number. For example, a size of 150000 goes out as
        /// 65536, 65536 and 18928 bytes.
        /// </summary>
        private void Process_SendFilePortion(uint fileIdx, uint offset, uint size)
        {
            if (_CurrentDirectory == null)
                return;
            FileInfo[] files = _CurrentDirectory.GetFiles();
            if (fileIdx >= files.Length)
                throw new Exception("File index is out of bounds");

            // A different index, or no open file, replaces the cached stream. The same index
            // reuses it.
            if (_FileIdx != fileIdx)
            {
                CloseCurrentlyWrittenFile();

                if (!StartWritingNewFile(fileIdx))
                    return;
            }

            if (offset + size > _FileInfo.Length)
                throw new Exception("Chunk is out of file bounds");

            // The stream seeks on every request, so portions can be requested in any order on the
            // same stream.
            _FileStream.FStream.Seek((long)offset, SeekOrigin.Begin);

            uint OffsetInFile = 0;
            uint ChunkSize = 0;
            while (OffsetInFile < size)
            {
                ChunkSize = (uint)Math.Min((long)_FileBuffer.Length, (long)(size - OffsetInFile));
                _FileStream.FStream.Read(_FileBuffer, 0, (int)ChunkSize);
                _Link.WritePacket((byte)ResponseType.FilePortion, _CurrentPacket.SequenceNumber, new object[] { _FileBuffer }, new int[] { (int)ChunkSize });
                OffsetInFile += ChunkSize;
            }

            // Percentage of the file covered up to the end of this portion. For example, offset 0
            // and size 50000 on a 200000-byte file gives 25. Math.Max prevents division by zero
            // for an empty file.
            Progress.FileProgress = (int)(((long)(offset + size) * 100) / Math.Max(1L, _FileInfo.Length));
        }

        /// <summary>
        /// The raw file bytes follow the arguments on the link and are read directly. The reply
        /// uses the NewFileIndex code and carries the directory's file count after the store.
        /// </summary>
        private void Process_PutFile(string fileName, uint fileSize)
        {
            DateTime fileTimeStamp = DateTime.Today;
            // With negotiated timestamps the peer sends one more string after the size. It must be
            // read before the file bytes.
            if (_IsTimeStamp)
            {
                fileTimeStamp = ParseTimeStampStr(_Link.ReadStringFromLink());
            }

            Progress.FileName = fileName;
            Progress.FileSize = fileSize;
            Progress.FileProgress = 0;

            try
            {
                // For an illegal name the user chooses. OK skips the file. Any other result
                // throws, and the exception ends the session with an error packet.
                if (!Utilities.Extensions.ExFiles.IsFileNameLegal(fileName))
                {
                    System.Windows.Forms.DialogResult DResult = System.Windows.Forms.DialogResult.Cancel;
                    string message = string.Format(Localization.Properties.Resources.g_strFailedToProcessFile, fileName) + "\n" +
                                     Localization.Properties.Resources.g_strIlligalFileName + "\n" +
                                     Localization.Properties.Resources.g_strBypass;
                    // Invoke blocks this thread until the dialog closes on the UI thread. If
                    // showing the dialog fails, DResult stays Cancel and the transfer is aborted.
                    Owner.Invoke(new Action(
                        () =>
                        {
                            try
                            {
                                DResult = System.Windows.Forms.MessageBox.Show(Owner, message, AppConfig.Title,
                                    System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning);
                            }
                            catch (Exception e)
                            {
                                _logger.WriteEntry(e);
                            }

                        }));
                    // The bytes are still read off the link so the link stays aligned with the
                    // next request header.
                    if (System.Windows.Forms.DialogResult.OK == DResult)
                    {
                        // Just read and discard the file contents
                        DiscardInvalidFile(fileName, fileSize);
                    }
                    else
                    {
                        throw new Exception("Invalid file name. Transfer aborted by user");
                    }
                }
                else
                {
                    // Store file and reply "ok"
                    ProcessValidFile(fileName, fileSize);
                    // The timestamp is set after ProcessValidFile has written and closed the file.
                    if (_IsTimeStamp)
                    {
                        Utilities.Extensions.ExFiles.SetFileTimeStamp(new FileInfo(Path.Combine(_CurrentDirectory.FullName, fileName)),
                            fileTimeStamp);
                    }
                }
            }
            finally
            {
                // Progress is cleared whether or not the store worked. On an exception no reply is
                // sent, and ProcessSession sends an error packet instead.
                Progress.FileSize = 0;
                Progress.FileProgress = 0;
                Progress.FileName = string.Empty;
            }


            //reply with the new file index
            _Link.WritePacket((byte)ResponseType.NewFileIndex, _CurrentPacket.SequenceNumber, new object[] { (uint)(_CurrentDirectory.GetFiles().Length) }, null);
        }

        /// <summary>
        /// Expects at least 14 digits: four for the year, then two each for month, day, hour,
        /// minute and second. A shorter, non-numeric or out-of-range string falls back to today's
        /// date at midnight.
        /// </summary>
        private DateTime ParseTimeStampStr(string timeStampStr)
        {
            try
            {
                int year = int.Parse(timeStampStr.Substring(0, 4));
                int month = int.Parse(timeStampStr.Substring(4, 2));
                int day = int.Parse(timeStampStr.Substring(6, 2));
                int hour = int.Parse(timeStampStr.Substring(8, 2));
                int min = int.Parse(timeStampStr.Substring(10, 2));
                int second = int.Parse(timeStampStr.Substring(12, 2));

                return new DateTime(year, month, day, hour, min, second);
            }
            catch
            {
                return DateTime.Today;
            }
        }

        /// <summary>
        /// Reads and drops fileSize bytes in pieces of up to 64 KiB.
        /// </summary>
        private void DiscardInvalidFile(string fileName, uint fileSize)
        {
            // Just reading all the file portions, no saving
            uint OffsetInFile = 0;
            uint ChunkSize = 0;
            while (OffsetInFile < fileSize)
            {
                ChunkSize = (uint)Math.Min((long)(fileSize - OffsetInFile), (long)_FileBuffer.Length);
                _Link.ReadBufferFromLink(ref _FileBuffer, 0, ChunkSize);
                OffsetInFile += ChunkSize;
            }
        }

        /// <summary>
        /// Creates or overwrites the file and copies fileSize bytes from the link in pieces of up
        /// to 64 KiB. Progress uses the offset before each piece, so a 100000-byte file reports 0
        /// and then 65. A zero size skips the loop, so no division by zero occurs.
        /// </summary>
        private void ProcessValidFile(string fileName, uint fileSize)
        {
            Progress.FileName = fileName;
            Progress.FileSize = fileSize;
            Progress.FileProgress = 0;
            using (FileStream DstFile = File.Open(Path.Combine(_CurrentDirectory.FullName, fileName), FileMode.Create, FileAccess.Write))
            {
                uint OffsetInFile = 0;
                uint ChunkSize = 0;
                while (OffsetInFile < fileSize)
                {
                    ChunkSize = (uint)Math.Min((long)(fileSize - OffsetInFile), (long)_FileBuffer.Length);
                    _Link.ReadBufferFromLink(ref _FileBuffer, 0, ChunkSize);
                    DstFile.Write(_FileBuffer, 0, (int)ChunkSize);
                    Progress.FileProgress = (int)(((long)OffsetInFile * 100) / fileSize);
                    OffsetInFile += ChunkSize;
                }
            }
        }

        /// <summary>
        /// The Started reply goes out before the index is checked, so an invalid index produces
        /// Started followed by an error packet.
        /// </summary>
        private void Process_CleanBackStorage(uint dirIdx)
        {
            _Link.WritePacket((byte)ResponseType.BackstorageCleanStarted, _CurrentPacket.SequenceNumber, null, null);
            GlobalTypes.eType eDirType = EnumTranslate((eStorageType)dirIdx);
            if (-1 == (int)eDirType)
                throw new Exception("Clean Back Storage invalid index = " + dirIdx.ToString());

            switch (eDirType)
            {
                // Root subdirectories are matched case-insensitively by name against LookUp
                // values. DeepDelete runs only when the found key passes IsMediaType.
                case GlobalTypes.eType.TYPE_MediaAllEDriveData:
                    DirectoryInfo[] subDirs = DirManager.Instance.WorkingDir.GetDirectories();
                    if (subDirs != null)
                    {
                        KeyValuePair<GlobalTypes.eType, string> _pair;
                        for (int i = 0; i < subDirs.Length; ++i)
                        {
                            _pair = GlobalInfo.LookUp.FirstOrDefault(pair => pair.Value.Equals(subDirs[i].Name, StringComparison.OrdinalIgnoreCase));
                            if (-1 != (int)_pair.Key)
                            {
                                // Delete all directories only for media types from the root directory
                                if (GlobalInfo.IsMediaType(_pair.Key))
                                {
                                    subDirs[i].DeepDelete();
                                }
                            }
                        }
                    }
                    break;
                // Resets the whole working area through DirManager and moves browsing back to the
                // working directory.
                case GlobalTypes.eType.TYPE_MediaClean:
                    DirManager.Instance.Reset();
                    _CurrentDirectory = DirManager.Instance.WorkingDir;
                    break;
                // Deletes only the first root subdirectory whose name equals the type's enum name,
                // ignoring case.
                default:
                    DirectoryInfo[] dirs = DirManager.Instance.WorkingDir.GetDirectories();
                    if (dirs != null)
                    {
                        for (int i = 0; i < dirs.Length; ++i)
                        {
                            if (eDirType.ToString().Equals(dirs[i].Name, StringComparison.OrdinalIgnoreCase))
                            {
                                dirs[i].DeepDelete();
                                break;
                            }
                        }
                    }
                    break;
            }

            _Link.WritePacket((byte)ResponseType.BackstorageCleanFinished, _CurrentPacket.SequenceNumber, null, null);
        }

        /// <summary>
        /// The low byte is the requested protocol version, capped at 4. Bit 0x100 asks for
        /// timestamps and is granted only when the setting allows. For example, a request of 0x106
        /// is answered with 0x104 when the setting is on and with 4 when it is off.
        /// </summary>
        private void Process_CapabilitiesNegotiation(uint p)
        {
            uint reqCapVerVal = (p & 0xFFu);
            uint retCapVerVal = (reqCapVerVal > 4u) ? 4u : reqCapVerVal;
            if (ContentManager.Configuration.Properties.Settings.Default.UseUMETimeStamp)
            {
                _IsTimeStamp = ((p & 0x100u) != 0);
            }
            else
            {
                _IsTimeStamp = false;
            }
            uint retSupportedCapsVal = (retCapVerVal & 0xFFu);
            if (_IsTimeStamp)
            {
                retSupportedCapsVal |= 0x100u;
            }
            _Link.WritePacket((byte)ResponseType.CapabilitiesNegotiation, _CurrentPacket.SequenceNumber, new object[] { retSupportedCapsVal }, null);
        }

        /// <summary>
        /// Creates or truncates the target in the current directory and registers it under a new
        /// handle, which the peer then uses for WriteChunk and CloseFile. The timestamp string is
        /// always read here, regardless of negotiation, and is applied on close.
        /// </summary>
        private void Process_OpenFile(string fileName, uint expectedFileSize, string timeStampStr)
        {
            if (!Utilities.Extensions.ExFiles.IsFileNameLegal(fileName))
            {
                throw new Exception("Invalid file name");
            }

            uint internalFileHandle = ++this.CurrentHandle;

            FileAccessInfo File = new FileAccessInfo();
            File.Name = fileName;
            File.FullPath = Path.Combine(_CurrentDirectory.FullName, fileName);
            File.ExpectedSize = expectedFileSize;
            File.Position = 0;
            File.TimeStamp = ParseTimeStampStr(timeStampStr);

            File.Stream = System.IO.File.Open(File.FullPath, FileMode.Create, FileAccess.Write);

            OpenFiles.Add(internalFileHandle, File);
            UpdateProgress(File);

            _Link.WritePacket((byte)ResponseType.FileHandle, _CurrentPacket.SequenceNumber, new object[] { internalFileHandle }, null);
        }

        /// <summary>
        /// Reads amountToWrite bytes that follow the request and appends them, so 100000 bytes are
        /// handled as 65536 and then 34464. An unknown handle throws from the dictionary lookup,
        /// and ProcessSession turns that into an error packet.
        /// </summary>
        private void Process_WriteChunk(uint internalFileHandle, uint amountToWrite)
        {
            FileAccessInfo File = OpenFiles[internalFileHandle];

            while (amountToWrite > 0)
            {
                uint ChunkSize = Math.Min(amountToWrite, (uint)_FileBuffer.Length);
                _Link.ReadBufferFromLink(ref _FileBuffer, 0, ChunkSize);
                File.Stream.Write(_FileBuffer, 0, (int)ChunkSize);

                File.Position += ChunkSize;
                amountToWrite -= ChunkSize;
                UpdateProgress(File);
            }

            _Link.WritePacket((byte)ResponseType.ChunkWriteOk, _CurrentPacket.SequenceNumber, null, null);
        }

        private void Process_CloseFile(uint internalFileHandle)
        {
            // Closing removes the handle, so later requests that use it fail.
            FileAccessInfo File = OpenFiles[internalFileHandle];

            // Sometimes the percent doesn't reach 100% - round it up when closing a file explicitly
            File.Position = File.ExpectedSize;
            UpdateProgress(File);

            File.Stream.Close();
            OpenFiles.Remove(internalFileHandle);

            // The timestamp is applied only after the stream has been closed.
            Utilities.Extensions.ExFiles.SetFileTimeStamp(new FileInfo(File.FullPath), File.TimeStamp);

            _Link.WritePacket((byte)ResponseType.FileCloseOk, _CurrentPacket.SequenceNumber, null, null);
        }

        /// <summary>
        /// The percentage is 0 when the expected size is 0; otherwise 30000 of 120000 bytes gives
        /// 25. TransferProgress clamps any value above 100.
        /// </summary>
        private void UpdateProgress(FileAccessInfo File)
        {
            Progress.FileName = File.Name;
            Progress.FileSize = File.ExpectedSize;
            Progress.FileProgress = File.ExpectedSize > 0 ? (int)((File.Position * 100) / File.ExpectedSize) : 0;
        }

        /// <summary>
        /// Replies to the current request's sequence number, or 0 before any request, and ignores
        /// any failure to send.
        /// </summary>
        private void SendErrorPacket(string errorMsg)
        {
            if (_Link == null)
                return;

            try
            {
                _Link.WritePacket((byte)ResponseType.Error, (_CurrentPacket == null) ? (byte)0 : _CurrentPacket.SequenceNumber, new object[] { errorMsg }, null);
            }
            catch
            { }
        }

        // This function is used in order to abort an existing transaction from the main application thread,
        // while the link is blocked in DeviceIoControl
        public void Abort()
        {
            bAbort = true;

            if (_Link == null)
                return;

            // AggregatedLink.Abort aborts every transport and rethrows the last failure, so this
            // call can throw.
            _Link.Abort();
        }


    }
}
