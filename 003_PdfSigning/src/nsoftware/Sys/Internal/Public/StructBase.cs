using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Base of the classes that view a native structure through offsets. The block at p is either
	/// allocated here (Size bytes from the HGlobal heap, grown with ReAlloc) or handed in by the
	/// caller; Dispose frees it when autoFree was asked for.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal abstract class StructBase : IDisposable
	{
		/// <summary>
		/// The width of a native pointer in the running process: 4 or 8.
		/// </summary>
		internal static readonly int PTR_SIZE = IntPtr.Size;

		/// <summary>
		/// Start of the native block.
		/// </summary>
		protected IntPtr p = IntPtr.Zero;

		private int allocated;
		private bool zeroInit;
		private bool autoFree;
		private bool disposed;

		/// <summary>
		/// The native size of the structure, used for the first allocation; subclasses give their
		/// layout's size, the base answers with the bytes it holds.
		/// </summary>
		protected virtual int Size { get { return allocated; } }

		/// <summary>
		/// Allocates Size bytes, zero-filled when zeroInit is set.
		/// </summary>
		protected StructBase(bool zeroInit, bool autoFree)
		{
			this.zeroInit = zeroInit;
			this.autoFree = autoFree;
			ReAlloc(Size);
		}

		/// <summary>
		/// Views the block at handle; nothing is allocated.
		/// </summary>
		protected StructBase(bool zeroInit, bool autoFree, IntPtr handle)
		{
			this.zeroInit = zeroInit;
			this.autoFree = autoFree;
			p = handle;
		}

		~StructBase()
		{
			Dispose();
		}

		/// <summary>
		/// Replaces the block with one of size bytes; bytes already held are kept up to the new size.
		/// A viewed block is left to its owner and a new one is allocated in its place.
		/// </summary>
		protected void ReAlloc(int size)
		{
			if (size <= 0)
				size = 1;
			IntPtr block = Marshal.AllocHGlobal(size);
			if (zeroInit || allocated == 0)
				ZeroMemory(block, size);
			if (p != IntPtr.Zero && allocated > 0)
			{
				CopyMemory(p, block, Math.Min(allocated, size));
				Marshal.FreeHGlobal(p);
			}
			p = block;
			allocated = size;
		}

		/// <summary>
		/// Frees the block when this instance allocated it and autoFree was asked for.
		/// </summary>
		public virtual void Dispose()
		{
			if (disposed)
				return;
			disposed = true;
			if (autoFree && allocated > 0 && p != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(p);
				p = IntPtr.Zero;
				allocated = 0;
			}
			GC.SuppressFinalize(this);
		}

		private static void ZeroMemory(IntPtr block, int size)
		{
			for (int i = 0; i < size; i++)
				Marshal.WriteByte(block, i, 0);
		}

		private static void CopyMemory(IntPtr source, IntPtr target, int count)
		{
			byte[] bytes = new byte[count];
			Marshal.Copy(source, bytes, 0, count);
			Marshal.Copy(bytes, 0, target, count);
		}

		private IntPtr At(int offset)
		{
			return new IntPtr(p.ToInt64() + offset);
		}

		protected byte ReadByte(int offset)
		{
			return Marshal.ReadByte(p, offset);
		}

		protected short ReadInt16(int offset)
		{
			return Marshal.ReadInt16(p, offset);
		}

		protected int ReadInt32(int offset)
		{
			return Marshal.ReadInt32(p, offset);
		}

		protected long ReadInt64(int offset)
		{
			return Marshal.ReadInt64(p, offset);
		}

		/// <summary>
		/// Reads an unsigned little-endian integer of size bytes (1 to 8).
		/// </summary>
		protected long ReadLong(int offset, int size)
		{
			long value = 0;
			for (int i = size - 1; i >= 0; i--)
				value = (value << 8) | Marshal.ReadByte(p, offset + i);
			return value;
		}

		protected IntPtr ReadIntPtr(int offset)
		{
			return Marshal.ReadIntPtr(p, offset);
		}

		/// <summary>
		/// The address of a structure of size bytes held inline at offset.
		/// </summary>
		protected IntPtr ReadStruct(int offset, int size)
		{
			if (allocated > 0 && offset + size > allocated)
				throw new ArgumentOutOfRangeException("offset");
			return At(offset);
		}

		protected byte[] ReadBString(int offset, int length)
		{
			return ReadBString(At(offset), length);
		}

		internal static byte[] ReadBString(IntPtr source, int length)
		{
			if (length < 0)
				length = 0;
			byte[] bytes = new byte[length];
			if (length > 0)
				Marshal.Copy(source, bytes, 0, length);
			return bytes;
		}

		/// <summary>
		/// Reads a string held inline in a buffer of length bytes, up to its terminator: ANSI
		/// characters by default, UTF-16 ones when ansi is false.
		/// </summary>
		protected string ReadCString(int offset, int length, bool ansi = true)
		{
			byte[] bytes = ReadBString(offset, length);
			int end = 0;
			if (ansi)
			{
				while (end < bytes.Length && bytes[end] != 0)
					end++;
				return Encoding.Default.GetString(bytes, 0, end);
			}
			while (end + 1 < bytes.Length && (bytes[end] != 0 || bytes[end + 1] != 0))
				end += 2;
			return Encoding.Unicode.GetString(bytes, 0, end);
		}

		/// <summary>
		/// Reads the ANSI string that the pointer at offset points to; a null pointer gives "".
		/// </summary>
		protected string ReadPCHARString(int offset)
		{
			IntPtr text = ReadIntPtr(offset);
			return text == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(text);
		}

		/// <summary>
		/// Reads the UTF-16 string that the pointer at offset points to; a null pointer gives "".
		/// </summary>
		protected string ReadPWCHARString(int offset)
		{
			IntPtr text = ReadIntPtr(offset);
			return text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(text);
		}

		protected void WriteInt16(int offset, short value)
		{
			Marshal.WriteInt16(p, offset, value);
		}

		protected void WriteInt32(int offset, int value)
		{
			Marshal.WriteInt32(p, offset, value);
		}

		internal static void WriteInt32(IntPtr target, int offset, int value)
		{
			Marshal.WriteInt32(target, offset, value);
		}

		protected void WriteInt64(int offset, long value)
		{
			Marshal.WriteInt64(p, offset, value);
		}

		protected void WriteIntPtr(int offset, IntPtr value)
		{
			Marshal.WriteIntPtr(p, offset, value);
		}

		/// <summary>
		/// Writes the first count bytes of value at offset.
		/// </summary>
		protected void WriteBString(int offset, byte[] value, int count)
		{
			Marshal.Copy(value, 0, At(offset), count);
		}

		internal static void WriteBString(IntPtr target, byte[] value)
		{
			Marshal.Copy(value, 0, target, value.Length);
		}
	}
} // end of namespace nsoftware.Sys.Internal.Public
