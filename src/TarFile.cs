using System;
using System.Collections;
using System.IO;
using System.Text;

namespace AudioReceiverServer {
	/// <summary>
	/// A tar archive (ustar or old GNU headers) whose entries the mount and NFS daemons serve.
	/// </summary>
	public class TarFile {
		/// <summary>
		/// The size of a tar header and of the blocks that hold an entry's data.
		/// </summary>
		internal const int BLOCK_SIZE = 512;

		private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1);

		private FileStream stream;

		/// <summary>
		/// Every entry, at the index of its file id less one.
		/// </summary>
		private ArrayList entries = new ArrayList();

		/// <summary>
		/// Maps rooted full names to their entries.
		/// </summary>
		private Hashtable entriesByName = new Hashtable();

		/// <summary>
		/// Open a tar archive and read all its headers.
		/// </summary>
		/// <param name="path">the path of the archive.</param>
		public TarFile(string path) {
			stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			DateTime archiveTime = File.GetLastWriteTimeUtc(path);
			GetEntry("/", archiveTime);
			byte[] header = new byte[BLOCK_SIZE];
			while (stream.Read(header, 0, BLOCK_SIZE) == BLOCK_SIZE && header[0] != 0) {
				string name = ReadString(header, 0, 100);
				if (ReadString(header, 257, 6) == "ustar" && header[345] != 0)
					name = ReadString(header, 345, 155) + "/" + name;
				TarFileEntryInfo entry = GetEntry(Normalize(name), archiveTime);
				entry.typeFlag = (char)header[156];
				entry.permissions = (uint)ReadOctal(header, 100, 8) & 0xFFF;
				entry.size = (uint)ReadOctal(header, 124, 12);
				entry.lastWriteTimeUtc = UNIX_EPOCH.AddSeconds(ReadOctal(header, 136, 12));
				entry.linkName = ReadString(header, 157, 100);
				entry.deviceMajor = (int)ReadOctal(header, 329, 8);
				entry.deviceMinor = (int)ReadOctal(header, 337, 8);
				entry.dataOffset = stream.Position;
				stream.Seek((long)entry.Blocks * BLOCK_SIZE, SeekOrigin.Current);
				if (entry.typeFlag == '1') {	// a hard link reads as the file it links to
					TarFileEntryInfo target = (TarFileEntryInfo)entriesByName[Normalize(entry.linkName)];
					entry.size = target.size;
					entry.dataOffset = target.dataOffset;
				}
			}
		}

		/// <summary>
		/// Returns the entry of that name, adding it as a directory (and its parents) where it isn't there yet.
		/// </summary>
		private TarFileEntryInfo GetEntry(string fullName, DateTime impliedTime) {
			TarFileEntryInfo entry = (TarFileEntryInfo)entriesByName[fullName];
			if (entry == null) {
				entry = new TarFileEntryInfo(fullName, (uint)entries.Count + 1, impliedTime);
				entries.Add(entry);
				entriesByName[fullName] = entry;
				if (fullName != "/") {
					int slash = fullName.LastIndexOf('/');
					GetEntry(slash == 0 ? "/" : fullName.Substring(0, slash), impliedTime).children.Add(entry);
				}
			}
			return entry;
		}

		/// <summary>
		/// Roots a name as the archive gives it and drops any trailing slash: "./bin/ls", "bin/ls" and "/bin/ls" become "/bin/ls".
		/// </summary>
		private static string Normalize(string name) {
			if (name == "." || name.StartsWith("./"))
				name = name.Substring(1);
			return "/" + name.Trim('/');
		}

		private static string ReadString(byte[] header, int offset, int length) {
			int end = Array.IndexOf(header, (byte)0, offset, length);
			return Encoding.ASCII.GetString(header, offset, (end < 0 ? offset + length : end) - offset);
		}

		private static long ReadOctal(byte[] header, int offset, int length) {
			string s = ReadString(header, offset, length).Trim();
			return s.Length == 0 ? 0 : Convert.ToInt64(s, 8);
		}

		public FileHandle GetRootHandle() {
			return GetFileHandle("/");
		}

		/// <summary>
		/// Returns a handle whose first bytes hold the entry's file id.
		/// </summary>
		public FileHandle GetFileHandle(string fullName) {
			byte[] bytes = new byte[FileHandle.SIZE];
			EndianConverter.GetBytes(((TarFileEntryInfo)entriesByName[fullName]).FileId).CopyTo(bytes, 0);
			return new FileHandle(bytes);
		}

		public bool FileExists(string fullName) {
			return entriesByName.Contains(fullName);
		}

		public TarFileEntryInfo GetFileInfo(FileHandle fileHandle) {
			return (TarFileEntryInfo)entries[(int)EndianConverter.BigEndianToUInt32(fileHandle.GetBytes(), 0) - 1];
		}

		/// <summary>
		/// Reads at most count bytes of an entry's data from offset: fewer at its end, none past it.
		/// </summary>
		public byte[] ReadFile(FileHandle fileHandle, uint offset, uint count) {
			TarFileEntryInfo info = GetFileInfo(fileHandle);
			byte[] data = new byte[Math.Max(0, Math.Min((long)count, (long)info.size - offset))];
			lock (stream) {
				stream.Seek(info.dataOffset + offset, SeekOrigin.Begin);
				stream.Read(data, 0, data.Length);
			}
			return data;
		}

		public int BlockSize {
			get { return BLOCK_SIZE; }
		}

		/// <summary>
		/// The archive's length in bytes.
		/// </summary>
		public long Size {
			get { return stream.Length; }
		}

		public void Close() {
			stream.Close();
		}
	}
}
