/*
 * Byte-level serialization for the device socket, with every multi-byte value little-endian.
 * OutputStream collects writes in a 16 KB buffer and sends them in one call on flush. InputStream
 * blocks until each requested value's bytes have arrived and gives up with FTException after
 * repeated empty reads.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace FT
{
    public class FTException : Exception
    {
        public FTException(string message) : base(message)
        {
        }
    }

    public class OutputStream
    {
        Socket sck;
		byte[] b = new byte[1024 * 16];
		int o = 0;

        public OutputStream(Socket sck)
        {
            this.sck = sck;
        }

		/// <summary>
		/// Sends the bytes written since the last flush and resets the offset even when the socket
		/// is not connected, so unsent data is then dropped.
		/// </summary>
		public void flush()
		{
		    if( sck.Connected )
				sck.Send(b,o, 0);
			o = 0;
		}

		/// <summary>
		/// Little-endian: 0x01020304 is stored as the bytes 04 03 02 01.
		/// </summary>
		public void writeUInt(uint val)
		{
			b[o+3] = (byte)((val >> 24) & 0xFF);  
			b[o+2] = (byte)((val >> 16) & 0xFF);  
			b[o+1] = (byte)((val >>  8) & 0xFF);  
			b[o+0] = (byte) (val & 0xFF);
			o = o+4;
		}

		public void writeInt16(Int16 val)
		{
			b[o+1] = (byte)((val >> 8) & 0xFF);  
			b[o+0] = (byte) (val & 0xFF);
			o = o+2;
		}

		public void writeInt16(Int16[] arr)
		{
			foreach(Int16 i in arr)
			{
				writeInt16(i);
			}
		}


		public void writeUInt16(UInt16 val)
		{
			b[o+1] = (byte)((val >> 8) & 0xFF);  
			b[o+0] = (byte) (val & 0xFF);
			o = o+2;
		}

		public void writeBool(bool val)
		{
			b[o] = val ? (byte)1 : (byte)0;
			o = o+1;
		}
		public void writeUInt8(byte val)
		{
			b[o] = (byte) (val & 0xFF);
			o = o+1;
		}
		public void writeInt8(sbyte val)
		{
		    Console.WriteLine("writing UInt16 "+val);
			b[o] = (byte) (val & 0xFF);
			o = o+1;
		}
        /// <summary>
        /// Zero-fills the field first so a shorter string ends in zero bytes, and always advances
        /// by len.
        /// </summary>
        public void writeString(string str, int len)
        {
            byte[] ascii = Encoding.Default.GetBytes(str);
            for (int i = 0; i < len; i++)
            {
                b[o + i] = 0;
            }
            Array.Copy(ascii, 0, b, o, ascii.Length);
            o += len;
        }
    }

    public class InputStream
    {
        Socket sck;
		byte[] b = new byte[128];

        public InputStream(Socket sck)
        {
            this.sck = sck;
        }

		/// <summary>
		/// Loops on Receive until len bytes sit at the start of the buffer. Each empty receive
		/// counts as a retry: the first and every 32nd yield the thread, the first and every 128th
		/// also sleep 2 ms, and the read throws once retries pass 1024. len must not exceed the
		/// buffer's 128 bytes.
		/// </summary>
		private void read(int len)
		{
			int pos = 0;
			int retry = 0;
			while(true)
			{
				int n = sck.Receive(b, pos, len - pos, 0);
				pos += n;
				if( n == 0 )
				{
					if( retry % 32 ==0 )
						Thread.Yield();
					if( retry % 128 == 0 )
						Thread.Sleep(2);
					if( retry > 1024 )
						throw new FTException("error while reading data");

					retry++;
				}

				if( pos == len ) break;
			}
		}
		public uint readUInt()
		{
			read(4);
			return (((UInt32)b[3]) << 24) | (((UInt32)b[2]) << 16) | (((UInt32)b[1]) << 8) | (((UInt32)b[0]) << 0);
		}

		public Int16 readInt16()
		{
			read(2);
			// Combines the two bytes low byte first, then casts, so the bytes FF FF read as -1.
			return (Int16)((((UInt16)b[1]) << 8) | (((UInt16)b[0]) << 0));
		}

		public void readInt16(Int16[] arr)
		{
			for(int i=0; i<arr.Length; i++)
			{
				arr[i] = readInt16();
			}
		}

		public UInt16 readUInt16()
		{
			read(2);
			return (UInt16)((((UInt16)b[1]) << 8) | (((UInt16)b[0]) << 0));
		}
		public SByte readInt8()
		{
			read(1);
			return (SByte)b[0];
		}
		public byte readUInt8()
		{
			read(1);
			return b[0];
		}

        public String readString(int len)
        {
            read(len);
            // Reads exactly len bytes and decodes them with the system default encoding, including
            // any zero padding.
            return Encoding.Default.GetString(b, 0, len);
        }
	}
}
