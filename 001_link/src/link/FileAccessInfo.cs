/*
 * Holds the stream, name, full path, expected size, write position and timestamp of one file being
 * received under a handle.
 */
using System;
using System.IO;

namespace Link
{
    public class FileAccessInfo
    {
        public FileStream Stream;
        public string Name;
        public string FullPath;
        public DateTime TimeStamp;

        public uint ExpectedSize;
        public uint Position;
    }
}
