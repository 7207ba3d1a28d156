/*
 * A plain holder that copies one 7z entry's header values, such as name, sizes, CRC and times,
 * plus the folder its archive was found in, so searching and copying use values read while the
 * archive is open.
 */
using SharpCompress.Archives.SevenZip;
using System;

namespace SharpCompress.Archives.SevenZip
{
    public class SevenZipArchiveEntry2
    {
        public long Crc { get; set; }
  
        public string Key { get; set; }
        public string? LinkTarget { get; set; }

        public long CompressedSize{get;set;}

        public long Size { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public DateTime? CreatedTime { get; set; }
        public DateTime? LastAccessedTime { get; set; }
        public DateTime? ArchivedTime { get; set; }

        public bool IsEncrypted { get; set; }
        public bool IsDirectory { get; set; }

        public string Folder { get; set; }
    }
}
