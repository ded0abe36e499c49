using System;
using System.Collections;

namespace AudioReceiverServer {
	/// <summary>
	/// An entry of a TarFile; its names follow System.IO.FileSystemInfo.
	/// </summary>
	public class TarFileEntryInfo {
		// type bits of the mode in NFS version 2 attributes (RFC 1094)
		private const uint S_IFCHR = 0x2000;	// 0020000
		private const uint S_IFDIR = 0x4000;	// 0040000
		private const uint S_IFBLK = 0x6000;	// 0060000
		private const uint S_IFREG = 0x8000;	// 0100000
		private const uint S_IFLNK = 0xA000;	// 0120000

		private string fullName;
		private uint fileId;
		/// <summary>
		/// The type flag decides the kind of entry: '5' is a directory, '2' a symbolic link, '3' a
		/// character device and '4' a block device. Mode treats any other flag as a regular file.
		/// </summary>
		internal char typeFlag = '5';
		internal uint permissions = 0x1ED;	// 0755
		internal uint size;
		internal DateTime lastWriteTimeUtc;
		internal string linkName = "";
		internal int deviceMajor;
		internal int deviceMinor;
		internal long dataOffset;
		internal ArrayList children = new ArrayList();

		/// <summary>
		/// Instantiate a directory entry, until the archive's header for it says more.
		/// </summary>
		internal TarFileEntryInfo(string fullName, uint fileId, DateTime lastWriteTimeUtc) {
			this.fullName = fullName;
			this.fileId = fileId;
			this.lastWriteTimeUtc = lastWriteTimeUtc;
		}

		public string FullName {
			get { return fullName; }
		}

		public string Name {
			// A name without '/' is returned whole, since LastIndexOf gives -1. A name ending in
			// '/' gives "".
			get { return fullName.Substring(fullName.LastIndexOf('/') + 1); }
		}

		public string LinkName {
			get { return linkName; }
		}

		/// <summary>
		/// Returns the entries directly inside this directory.
		/// </summary>
		public TarFileEntryInfo[] GetFiles() {
			return (TarFileEntryInfo[])children.ToArray(typeof(TarFileEntryInfo));
		}

		public uint FileId {
			get { return fileId; }
		}

		public bool IsDirectory {
			get { return typeFlag == '5'; }
		}

		public bool IsSymbolicLink {
			get { return typeFlag == '2'; }
		}

		public bool IsBlockSpecialDevice {
			get { return typeFlag == '4'; }
		}

		public bool IsCharSpecialDevice {
			get { return typeFlag == '3'; }
		}

		public int DeviceMajor {
			get { return deviceMajor; }
		}

		public int DeviceMinor {
			get { return deviceMinor; }
		}

		public uint Size {
			get { return size; }
		}

		/// <summary>
		/// The size in TarFile blocks, rounded up.
		/// </summary>
		public uint Blocks {
			// An empty entry takes 0 blocks, and one byte more than a block takes 2.
			get { return (uint)((size + TarFile.BLOCK_SIZE - 1) / TarFile.BLOCK_SIZE); }
		}

		/// <summary>
		/// The permission bits with the type bits of NFS version 2 attributes.
		/// </summary>
		public uint Mode {
			get {
				switch (typeFlag) {
					case '5': return S_IFDIR | permissions;
					case '2': return S_IFLNK | permissions;
					case '3': return S_IFCHR | permissions;
					case '4': return S_IFBLK | permissions;
					// Permissions 0644 on a regular file give 0100644.
					default: return S_IFREG | permissions;
				}
			}
		}

		/// <summary>
		/// The entry keeps only one time, so the access, write and creation times are all the write
		/// time.
		/// </summary>
		public DateTime LastAccessTimeUtc {
			get { return lastWriteTimeUtc; }
		}

		public DateTime LastWriteTimeUtc {
			get { return lastWriteTimeUtc; }
		}

		public DateTime CreationTimeUtc {
			get { return lastWriteTimeUtc; }
		}
	}
}
