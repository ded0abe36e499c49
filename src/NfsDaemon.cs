/*
 * Serves the archive as a read-only NFS version 2 file system. Each handler decodes a fixed-size
 * file handle and asks the shared TarFile for that entry's info. It then writes a status word and
 * the procedure's result. GETATTR, LOOKUP and READ share WriteFileAttributes, so the attribute
 * block has the same layout in each. Only read-side procedures get handlers, so a call such as
 * SETATTR or WRITE passes the base checks but is dropped by the dispatch with no reply.
 */
using System;
using System.Diagnostics;

namespace AudioReceiverServer {
	/// <summary>
	/// The SunRPC network file system ("NFS") daemon
	/// </summary>
	internal class NfsDaemon : SunRpcDaemon {
		/// <summary>
		/// The port we listen to for NFS requests
		/// </summary>
		private const int NFS_PORT = 2049;
		private const uint PROG_NFS = 100003;

		private const uint NFSPROC_NULL = 0;
		private const uint NFSPROC_GETATTR = 1;
		private const uint NFSPROC_SETATTR = 2;
		private const uint NFSPROC_ROOT = 3;	// obsolete
		private const uint NFSPROC_LOOKUP = 4;
		private const uint NFSPROC_READLINK = 5;
		private const uint NFSPROC_READ = 6;
		private const uint NFSPROC_WRITECACHE = 7;	// obsolete
		private const uint NFSPROC_WRITE = 8;
		private const uint NFSPROC_CREATE = 9;
		private const uint NFSPROC_REMOVE = 10;
		private const uint NFSPROC_RENAME = 11;
		private const uint NFSPROC_LINK = 12;
		private const uint NFSPROC_SYMLINK = 13;
		private const uint NFSPROC_MKDIR = 14;
		private const uint NFSPROC_RMDIR = 15;
		private const uint NFSPROC_READDIR = 16;
		private const uint NFSPROC_STATFS = 17;
		/// <summary>
		/// Higher procedure numbers get PROC_UNAVAIL from the base class, while unregistered
		/// numbers up to this one get no reply at all.
		/// </summary>
		private const uint NFSPROC_MAX = 17;

		private const uint NFS_VERSION = 2;

		private const uint NFS_OK = 0;
		private const uint NFSERR_PERM = 1;
		private const uint NFSERR_NOENT = 2;
		private const uint NFSERR_IO = 5;
		private const uint NFSERR_NXIO = 6;
		private const uint NFSERR_ACCES = 13;
		private const uint NFSERR_EXIST = 17;
		private const uint NFSERR_NODEV = 19;
		private const uint NFSERR_NOTDIR = 20;
		private const uint NFSERR_ISDIR = 21;
		private const uint NFSERR_FBIG = 27;
		private const uint NFSERR_NOSPC = 28;
		private const uint NFSERR_ROFS = 30;
		private const uint NFSERR_NAMETOOLONG = 63;
		private const uint NFSERR_NOTEMPTY = 66;
		private const uint NFSERR_DQUOT = 69;
		private const uint NFSERR_STALE = 70;
		private const uint NFSERR_WFLUSH = 99;

		/// <summary>
		/// WriteFileAttributes chooses among the directory, link, block, character and regular
		/// codes, and never writes NFNON.
		/// </summary>
		private const uint NFNON = 0;
		private const uint NFREG = 1;
		private const uint NFDIR = 2;
		private const uint NFBLK = 3;
		private const uint NFCHR = 4;
		private const uint NFLNK = 5;

		TarFile tarFile;
		
		/// <summary>
		/// Instantiate a new NfsDaemon.
		/// </summary>
		/// <param name="tarFile">the TarFile object we're serving.</param>
		public NfsDaemon(PortMapper portMapper, TarFile tarFile) : base("nfsd", PROG_NFS, NFS_VERSION, NFSPROC_MAX, NFS_PORT) {
			portMapper.RegisterPort(PROG_NFS, NFS_PORT);
			RegisterHandler(NFSPROC_NULL, new RpcHandler(IgnoreRequest));
			RegisterHandler(NFSPROC_GETATTR, new RpcHandler(HandleGetAttrRequest));
			RegisterHandler(NFSPROC_LOOKUP, new RpcHandler(HandleLookupRequest));
			RegisterHandler(NFSPROC_READLINK, new RpcHandler(HandleReadLinkRequest));
			RegisterHandler(NFSPROC_READ, new RpcHandler(HandleReadRequest));
			RegisterHandler(NFSPROC_READDIR, new RpcHandler(HandleReadDirRequest));
			RegisterHandler(NFSPROC_STATFS, new RpcHandler(HandleStatFsRequest));
			this.tarFile = tarFile;
		}

		private void HandleGetAttrRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("HandleGetAttrRequest");
			FileHandle fileHandle = new FileHandle(requestReader.ReadBytes(FileHandle.SIZE));
			TarFileEntryInfo info = tarFile.GetFileInfo(fileHandle);
			Trace.WriteLine(String.Format("fhandle {0} refers to {1}", fileHandle, info.FullName));
			// The status is NFS_OK unconditionally, followed by the attribute block of the entry
			// named by the handle.
			replyWriter.Write(NFS_OK);
			WriteFileAttributes(replyWriter, info);
		}

		private void HandleLookupRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("HandleLookupRequest");
			FileHandle parentFileHandle = new FileHandle(requestReader.ReadBytes(FileHandle.SIZE));
			string childName = requestReader.ReadString();
			Trace.WriteLine(String.Format("HandleLookupRequest: childName = {0}", childName));
			TarFileEntryInfo parentInfo = tarFile.GetFileInfo(parentFileHandle);
			// Joins parent and child with one slash: parent "/" and child "music" give "/music",
			// and "/music" with "a.mp3" gives "/music/a.mp3".
			string childPath = parentInfo.FullName;
			if (!childPath.EndsWith("/"))
				childPath += '/';
			childPath += childName;
			Trace.WriteLine(String.Format("HandleLookupRequest: childPath = {0}", childPath));
			// A missing child gets NFSERR_NOENT alone. On success the reply is the status, the
			// child's raw handle bytes, then its attributes, fetched through the new handle.
			if (tarFile.FileExists(childPath)) {
				FileHandle childFileHandle = tarFile.GetFileHandle(childPath);
				replyWriter.Write(NFS_OK);
				replyWriter.Write(childFileHandle.GetBytes());
				TarFileEntryInfo childFileInfo = tarFile.GetFileInfo(childFileHandle);
				WriteFileAttributes(replyWriter, childFileInfo);
			} else {
				replyWriter.Write(NFSERR_NOENT);
			}
		}

		private void HandleReadLinkRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("HandleReadLinkRequest");
			FileHandle fileHandle = new FileHandle(requestReader.ReadBytes(FileHandle.SIZE));
			TarFileEntryInfo info = tarFile.GetFileInfo(fileHandle);
			replyWriter.Write(NFS_OK);
			// The link target goes out as an XDR string: length, ASCII bytes, then zero padding to
			// four bytes.
			replyWriter.Write(info.LinkName);
		}

		private void HandleReadRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("HandleReadRequest");
			FileHandle fileHandle = new FileHandle(requestReader.ReadBytes(FileHandle.SIZE));
			uint offset = requestReader.ReadUInt32();
			uint count = requestReader.ReadUInt32();
			uint totalCount = requestReader.ReadUInt32();
			TarFileEntryInfo info = tarFile.GetFileInfo(fileHandle);
			// The read reply puts the file attributes before the data, and the data is
			// length-prefixed and padded by WriteVariableLengthData.
			replyWriter.Write(NFS_OK);
			WriteFileAttributes(replyWriter, info);
			byte[] data = tarFile.ReadFile(fileHandle, offset, count);
			replyWriter.WriteVariableLengthData(data);
		}

		private void HandleReadDirRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("HandleReadDirRequest");
			FileHandle parentHandle = new FileHandle(requestReader.ReadBytes(FileHandle.SIZE));
			uint readDirCookie = requestReader.ReadUInt32();
			uint maxCount = requestReader.ReadUInt32();
			Trace.WriteLine(String.Format("parentHandle = {0}", parentHandle));
			Trace.WriteLine(String.Format("cookie = {0:x}", readDirCookie));
			Trace.WriteLine(String.Format("count = {0:x}", maxCount));
			// if cookie is zero, then client wants entries from start of directory;
			// if cookie is non-zero, then client wants next set of entries, as of previous read
			TarFileEntryInfo parentInfo = tarFile.GetFileInfo(parentHandle);
			Trace.WriteLine(String.Format("parentInfo = {0}", parentInfo.FullName));
			TarFileEntryInfo[] infoArray = parentInfo.GetFiles();
			replyWriter.Write(NFS_OK);
			// Cookies number entries from 1 by their position in GetFiles. The client sends back
			// the last cookie it saw, and entries at or below it are skipped, so cookie 0 starts
			// from the first entry. GetFiles' order must stay the same across calls.
			int cookie = 1;
			// Starts at 8 for the closing zero word and the eof word.
			uint replySize = 8;	// the end of the list and eof
			uint eof = 1;
			foreach (TarFileEntryInfo info in infoArray) {
				if (cookie <= readDirCookie) {	// sent in a previous read
					cookie++;
					continue;
				}
				string childName = info.Name;
				// Each entry costs 16 bytes for marker, file id, name length and cookie, plus the
				// name rounded up to four: "a" adds 20 and "song.mp3" adds 24.
				replySize += (uint)(16 + (childName.Length + 3) / 4 * 4);
				// The size is checked before writing, so the overflowing entry is not sent and its
				// cookie is not used. The next call, carrying the last written cookie, starts with
				// that entry. An empty directory gives just the 0 marker and eof 1.
				if (replySize > maxCount) {	// the rest goes in the next read
					eof = 0;
					break;
				}
				Trace.WriteLine(String.Format("childName = {0} ({1})", childName, info.FullName));
				// An int 1 says another entry follows; the 0 after the loop ends the list.
				replyWriter.Write(1);
				replyWriter.Write(info.FileId);
				replyWriter.Write(childName);
				replyWriter.Write(cookie++);
			}
			replyWriter.Write(0);
			replyWriter.Write(eof);	// eof
		}
		
		private void HandleStatFsRequest(RpcRequestReader requestReader, RpcReplyWriter replyWriter) {
			Trace.WriteLine("HandleStatFsRequest");
			FileHandle fileHandle = new FileHandle(requestReader.ReadBytes(FileHandle.SIZE));
			Trace.WriteLine(String.Format("fhandle = {0}", fileHandle));
			uint tsize = 1024 * 4;
			uint bsize = (uint)tarFile.BlockSize;
			// Integer division: a size of 10240 with block size 512 gives 20. Free and available
			// blocks are reported as zero, so the file system shows as full.
			uint blocks = (uint)(tarFile.Size / tarFile.BlockSize);
			uint bfree = 0;
			uint bavail = 0;
			Trace.WriteLine(String.Format("tsize = {0}", tsize));
			Trace.WriteLine(String.Format("bsize = {0}", bsize));
			Trace.WriteLine(String.Format("blocks = {0}", blocks));
			Trace.WriteLine(String.Format("bfree = {0}", bfree));
			Trace.WriteLine(String.Format("bavail = {0}", bavail));
			replyWriter.Write(NFS_OK);
			replyWriter.Write(tsize);
			replyWriter.Write(bsize);
			replyWriter.Write(blocks);
			replyWriter.Write(bfree);
			replyWriter.Write(bavail);
		}
		
		/// <summary>
		/// Whole seconds since the Unix epoch; the cast drops fractions, and earlier times give
		/// negative values.
		/// </summary>
		private int UnixTimeFromDateTime(DateTime dateTime) {
			return (int)((dateTime - new DateTime(1970, 1, 1)).TotalSeconds);
		}
		
		private void WriteFileAttributes(RpcReplyWriter replyWriter, TarFileEntryInfo info) {
			// Fields follow the NFS version 2 attribute order, each a four-byte big-endian word.
			// The type tests run directory, link, block, character, so an entry with several flags
			// gets the first match.
			replyWriter.Write(info.IsDirectory ? NFDIR : info.IsSymbolicLink ? NFLNK : info.IsBlockSpecialDevice ? NFBLK : info.IsCharSpecialDevice ? NFCHR : NFREG);	// nfs file type
			replyWriter.Write(info.Mode);
			replyWriter.Write(1);			// link count
			replyWriter.Write(0);			// uid
			replyWriter.Write(0);			// gid
			replyWriter.Write(info.Size);		// size
			replyWriter.Write(tarFile.BlockSize);	// block size (arbitrary)
			if (info.IsBlockSpecialDevice || info.IsCharSpecialDevice) {
				// Major in the upper bits, minor in the low eight: major 3, minor 1 gives 0x301,
				// or 769.
				int dev = info.DeviceMajor << 8 | info.DeviceMinor;
				replyWriter.Write(dev);		// device number
			} else {
				replyWriter.Write(0);		// device number (not relevant)
			}
			replyWriter.Write(info.Blocks);		// number of blocks
			replyWriter.Write(1);			// filesystem id
			replyWriter.Write(info.FileId);		// file id number
			replyWriter.Write(UnixTimeFromDateTime(info.LastAccessTimeUtc));	// access secs
			replyWriter.Write(0);			// access usecs
			replyWriter.Write(UnixTimeFromDateTime(info.LastWriteTimeUtc));	// lastmodify secs
			replyWriter.Write(0);			// lastmodify usecs
			// The attribute-change time comes from the entry's creation time.
			replyWriter.Write(UnixTimeFromDateTime(info.CreationTimeUtc));	// last attribute change secs
			replyWriter.Write(0);			// last attribute change usecs
		}
	}
}
