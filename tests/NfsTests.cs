/*
 * Exercises the port mapper, mount and NFS version 2 programs over UDP with SunRPC calls built by
 * Server.Call. The replies are checked word by word against the archive named by the
 * receiverArchive setting. Xdr encodes the arguments, and Result reads reply words after the fixed
 * header. RootHandle, Lookup and Handle walk from the mount's root handle down to the handle of
 * any path.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AudioReceiverServer.Tests
{
	/// <summary>
	/// The Receiver's NFS calls, answered from stubs/receiver.arf.
	/// </summary>
	[Collection("Server")]
	public class NfsTests
	{
		private const uint PORTMAPPER = 100000;
		private const uint MOUNTD = 100005;
		private const uint NFSD = 100003;

		/// <summary>
		/// XDR of uints, strings and opaque bytes.
		/// </summary>
		public static byte[] Xdr(params object[] items)
		{
			MemoryStream stream = new MemoryStream();
			RpcReplyWriter writer = new RpcReplyWriter(stream);
			foreach (object item in items)
			{
				if (item is uint)
					writer.Write((uint)item);
				else if (item is string)
					writer.Write((string)item);
				else
					writer.Write((byte[])item);
			}
			return stream.ToArray();
		}

		/// <summary>
		/// The word at that index of a reply's results, after the 24 bytes of the accepted reply's header.
		/// </summary>
		private static uint Result(byte[] reply, int index)
		{
			// The 24 bytes are the xid, the message type, the reply status, the verifier's flavor
			// and length, and the accept status, so index 0 is the procedure's own status.
			return EndianConverter.BigEndianToUInt32(reply, 24 + 4 * index);
		}

		private static byte[] Nfs(uint proc, params object[] args)
		{
			return Server.Call(2049, NFSD, 2, proc, Xdr(args));
		}

		private static byte[] RootHandle()
		{
			// MNT of "/": the 28 skipped bytes are the reply header and the status word, and the
			// 32 taken bytes are the file handle.
			return Server.Call(699, MOUNTD, 1, 1, Xdr("/")).Skip(28).Take(32).ToArray();
		}

		/// <summary>
		/// The reply to LOOKUP of each part of a path in turn, from the root.
		/// </summary>
		private static byte[] Lookup(string path)
		{
			// An empty path leaves reply null.
			byte[] reply = null;
			byte[] handle = RootHandle();
			foreach (string name in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Each LOOKUP reply holds the child's handle at the same offset, and that handle
				// becomes the directory for the next name.
				reply = Nfs(4, handle, name);
				handle = reply.Skip(28).Take(32).ToArray();
			}
			return reply;
		}

		private static byte[] Handle(string path)
		{
			return Lookup(path).Skip(28).Take(32).ToArray();
		}

		private static string Seq(int from, int to)
		{
			// Lines "from" to "to", each ending in a newline: Seq(1, 3000) is 18 + 270 + 3600 +
			// 10005 = 13893 characters, the text that lib/player's data is compared with.
			return string.Concat(Enumerable.Range(from, to - from + 1).Select(i => i + "\n"));
		}

		[Fact]
		public void PortMapperGetPort_AnswersMountdAndNfsdPorts()
		{
			// The arguments are program, version, protocol 17 (UDP) and port 0; an answer of 0
			// means no such registration.
			Assert.Equal(699u, Result(Server.Call(111, PORTMAPPER, 2, 3, Xdr(MOUNTD, 1u, 17u, 0u)), 0));
			Assert.Equal(2049u, Result(Server.Call(111, PORTMAPPER, 2, 3, Xdr(NFSD, 2u, 17u, 0u)), 0));
			Assert.Equal(0u, Result(Server.Call(111, PORTMAPPER, 2, 3, Xdr(100021u, 1u, 17u, 0u)), 0));	// not registered
		}

		[Fact]
		public void CallsOfAnotherRpcVersionProgramOrProgramVersion_AreRefused()
		{
			byte[] args = Xdr(MOUNTD, 1u, 17u, 0u);
			// Drops the first word, the xid, and keeps the rest of the reply as words.
			uint[] words(byte[] reply) => Enumerable.Range(0, reply.Length / 4).Select(i => EndianConverter.BigEndianToUInt32(reply, 4 * i)).Skip(1).ToArray();
			// denied, RPC_MISMATCH, versions 2 to 2
			Assert.Equal(new uint[] { 1, 1, 0, 2, 2 }, words(Server.Call(111, PORTMAPPER, 2, 3, args, 3)));
			// accepted, PROG_UNAVAIL
			Assert.Equal(new uint[] { 1, 0, 0, 0, 1 }, words(Server.Call(111, MOUNTD, 2, 3, args)));
			// accepted, PROG_MISMATCH, versions 2 to 2
			Assert.Equal(new uint[] { 1, 0, 0, 0, 2, 2, 2 }, words(Server.Call(111, PORTMAPPER, 3, 3, args)));
		}

		[Fact]
		public void Mnt_AnswersOkAndTheRootHandle()
		{
			byte[] reply = Server.Call(699, MOUNTD, 1, 1, Xdr("/"));
			Assert.Equal(0u, Result(reply, 0));
			TarFile tarFile = new TarFile(ConfigurationManager.AppSettings["receiverArchive"]);
			Assert.Equal(tarFile.GetRootHandle().GetBytes(), reply.Skip(28).ToArray());
			tarFile.Close();
		}

		[Fact]
		public void GetAttr_OfRootFileAndDevice_GivesTypeModeSizeAndDeviceNumber()
		{
			byte[] root = Nfs(1, RootHandle());
			Assert.Equal(new uint[] { 0, 2, 0x41ED }, new uint[] { Result(root, 0), Result(root, 1), Result(root, 2) });
			byte[] file = Nfs(1, Handle("etc/issue"));
			// Indices 1, 2 and 6 are the type, mode and size: type 1 is a regular file, and 0x81A4
			// is a regular file with permissions 0644.
			Assert.Equal(new uint[] { 0, 1, 0x81A4, 33 }, new uint[] { Result(file, 0), Result(file, 1), Result(file, 2), Result(file, 6) });
			byte[] device = Nfs(1, Handle("dev/console"));
			// 0x21A4 is a character device with permissions 0644; index 8, the device number, is
			// major 5 and minor 1 as 5 << 8 | 1 = 1281.
			Assert.Equal(new uint[] { 0x21A4, 5 << 8 | 1 }, new uint[] { Result(device, 2), Result(device, 8) });
		}

		[Fact]
		public void Lookup_OfAChildGivesItsHandleAndAttributes_OfAMissingNameNoEnt()
		{
			// The reply holds the status, then the 32-byte handle at indices 1 to 8, then the
			// attributes from index 9.
			byte[] reply = Nfs(4, RootHandle(), "lib");
			Assert.Equal(0u, Result(reply, 0));
			Assert.Equal(2u, Result(Nfs(1, reply.Skip(28).Take(32).ToArray()), 1));
			Assert.Equal(2u, Result(reply, 9));	// type: directory, though only implied by lib/player
			// Status 2 is NFS's "no such file or directory".
			Assert.Equal(2u, Result(Nfs(4, RootHandle(), "missing"), 0));
		}

		[Fact]
		public void Read_AtAnOffsetInsideTheLargeFile_GivesExactlyThoseBytes()
		{
			// The arguments are offset, count and total count; index 18 is the returned length,
			// after the status and the 17 attribute words, and the data starts at index 19.
			byte[] reply = Nfs(6, Handle("lib/player"), 10000u, 1000u, 0u);
			Assert.Equal(0u, Result(reply, 0));
			Assert.Equal(1000u, Result(reply, 18));
			Assert.Equal(Seq(1, 3000).Substring(10000, 1000), Encoding.ASCII.GetString(reply, 24 + 4 * 19, 1000));
		}

		[Fact]
		public void Read_OfAHardLinkGivesItsTarget_AndStopsAtTheEnd()
		{
			byte[] reply = Nfs(6, Handle("etc/issue.net"), 4u, 100u, 0u);
			// The hard link reads as its 33-byte target, so 100 bytes asked for from offset 4
			// yield 33 - 4 = 29.
			Assert.Equal(29u, Result(reply, 18));
			Assert.Equal("Receiver software (stand-in)\n", Encoding.ASCII.GetString(reply, 24 + 4 * 19, 29));
			// Offset 20000 lies past lib/player's 13893 bytes, giving an empty read rather than an
			// error.
			Assert.Equal(0u, Result(Nfs(6, Handle("lib/player"), 20000u, 100u, 0u), 18));
		}

		[Fact]
		public void ReadDir_OfTheRoot_ListsEveryNameThenTheEnd_InPartsAsTheCountAllows()
		{
			(string, uint) list(uint cookie, uint count)
			{
				// READDIR takes a cookie to resume from and a byte count that bounds the reply.
				byte[] reply = Nfs(16, RootHandle(), cookie, count);
				Assert.Equal(0u, Result(reply, 0));
				string names = "";
				int index = 1;
				// Each entry is a flag of 1, the file id, the name length, the name padded to
				// whole words and the entry's cookie; a flag of 0 ends the list, and the word
				// after it is eof.
				while (Result(reply, index) == 1)
				{
					int length = (int)Result(reply, index + 2);
					names += Encoding.ASCII.GetString(reply, 24 + 4 * (index + 3), length) + " ";
					index += 3 + (length + 3) / 4 + 1;
				}
				return (names, Result(reply, index + 1));
			}
			Assert.Equal(("bin dev etc lib ", 1u), list(0, 8192));
			// each entry takes 20 bytes here, and the end of the list and eof 8
			Assert.Equal(("bin dev ", 0u), list(0, 48));
			// Cookie 2 resumes after the first two entries, and this part reaches the end.
			Assert.Equal(("etc lib ", 1u), list(2, 48));
		}

		[Fact]
		public void ReadLink_OfTheSymbolicLink_GivesItsTarget()
		{
			byte[] reply = Nfs(5, Handle("bin/sh"));
			Assert.Equal(new uint[] { 0, 13 }, new uint[] { Result(reply, 0), Result(reply, 1) });
			// The 13-byte target starts at byte 32, after the header, the status and the length
			// word.
			Assert.Equal("../lib/player", Encoding.ASCII.GetString(reply, 32, 13));
		}

		[Fact]
		public void StatFs_GivesBlockSize512AndTheArchivesBlockCount()
		{
			byte[] reply = Nfs(17, RootHandle());
			long blocks = new FileInfo(ConfigurationManager.AppSettings["receiverArchive"]).Length / 512;
			// Index 2 is the block size and index 3 the block count, which is the archive's length
			// divided by 512.
			Assert.Equal(new uint[] { 0, 512, (uint)blocks }, new uint[] { Result(reply, 0), Result(reply, 2), Result(reply, 3) });
		}
	}
}
