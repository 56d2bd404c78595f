// Part of the SQL Server stand-in (see Program.cs): the TDS listener and its sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
	/// <summary>
	/// Listens on 127.0.0.1 (port 0 takes a free one) and serves each client on its own thread.
	/// </summary>
	public class TdsServer
	{
		readonly TcpListener listener;

		public int Port { get; private set; }
		public SqlEngine Engine { get; private set; }

		public TdsServer(int port, string dbFile)
		{
			Engine = new SqlEngine(dbFile);
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public void Start()
		{
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		void AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				new Thread(new TdsSession(client, Engine).Run) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>
	/// One client connection: reads TDS messages (which may span several packets) and answers
	/// each with one tabular-result message, split into packets of the negotiated size.
	/// </summary>
	class TdsSession
	{
		const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12, Reply = 0x04;
		const byte StatusEom = 0x01;
		const ushort ProcExecuteSql = 10;

		readonly TcpClient client;
		readonly SqlEngine engine;
		Stream stream;
		int packetSize = 4096;
		byte packetId;

		public TdsSession(TcpClient client, SqlEngine engine)
		{
			this.client = client;
			this.engine = engine;
		}

		public void Run()
		{
			try
			{
				using (client)
				{
					stream = client.GetStream();
					while (true)
					{
						byte type;
						byte[] msg = ReadMessage(out type);
						if (msg == null)
							return;
						switch (type)
						{
							case PreLogin: Send(PreLoginReply()); break;
							case Login7: Send(LoginReply(msg)); break;
							case SqlBatch: Send(engine.Execute(Ucs2(msg, SkipAllHeaders(msg), msg.Length), null, false)); break;
							case Rpc: Send(RpcCall(msg)); break;
							// This cancels nothing: each batch has already finished before the
							// next message is read, whereas SQL Server stops a running request.
							case Attention: Send(new TokenWriter().Done(TokenWriter.DoneToken, TokenWriter.DoneAttn, 0, 0).ToArray()); break;
							default: return;
						}
					}
				}
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
		}

		// A message is the payload of packets up to the one with the end-of-message status. The
		// reset-connection flags of a pooled connection's first packet need no action: a
		// session keeps no state of its own between requests.
		byte[] ReadMessage(out byte type)
		{
			type = 0;
			var payload = new MemoryStream();
			var header = new byte[8];
			while (true)
			{
				if (!ReadExactly(header, 8))
					return null;
				type = header[0];
				int length = (header[2] << 8) | header[3];
				var body = new byte[length - 8];
				if (!ReadExactly(body, body.Length))
					return null;
				payload.Write(body, 0, body.Length);
				if ((header[1] & StatusEom) != 0)
					return payload.ToArray();
			}
		}

		bool ReadExactly(byte[] buf, int count)
		{
			int off = 0;
			while (off < count)
			{
				int n = stream.Read(buf, off, count - off);
				if (n <= 0)
					return false;
				off += n;
			}
			return true;
		}

		void Send(byte[] data)
		{
			int chunk = packetSize - 8, off = 0;
			do
			{
				int len = Math.Min(chunk, data.Length - off);
				var packet = new byte[len + 8];
				packet[0] = Reply;
				packet[1] = (byte)(off + len >= data.Length ? StatusEom : 0);
				packet[2] = (byte)((len + 8) >> 8);
				packet[3] = (byte)(len + 8);
				packet[5] = 51;
				packet[6] = ++packetId;
				Buffer.BlockCopy(data, off, packet, 8, len);
				stream.Write(packet, 0, packet.Length);
				off += len;
			} while (off < data.Length);
			stream.Flush();
		}

		// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
		static byte[] PreLoginReply()
		{
			// Encryption is always answered as not supported, and the client's PRELOGIN options
			// are not read. SQL Server can negotiate TLS here.
			byte[][] values = { new byte[] { 15, 0, 7, 208, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			var ms = new MemoryStream();
			int offset = values.Length * 5 + 1;
			for (int i = 0; i < values.Length; i++)
			{
				ms.WriteByte((byte)i);
				ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
				ms.WriteByte(0); ms.WriteByte((byte)values[i].Length);
				offset += values[i].Length;
			}
			ms.WriteByte(0xFF);
			foreach (var v in values)
				ms.Write(v, 0, v.Length);
			return ms.ToArray();
		}

		// Any user and password: the database named in the login (or "master") is the current one.
		byte[] LoginReply(byte[] msg)
		{
			int requested = BitConverter.ToInt32(msg, 8);
			if (requested >= 512)
				packetSize = Math.Min(requested, 32767);
			int dbOffset = BitConverter.ToUInt16(msg, 68);
			string database = Ucs2(msg, dbOffset, dbOffset + 2 * BitConverter.ToUInt16(msg, 70));
			if (database.Length == 0)
				database = "master";
			// The database name is echoed back without checking that it exists. The LoginAck
			// versions are fixed bytes, whatever the client asked for.
			var w = new TokenWriter();
			w.EnvChange(1, database, "master");
			w.EnvChangeBytes(7, TokenWriter.Collation);
			w.EnvChange(4, packetSize.ToString(), "4096");
			w.LoginAck();
			w.Done(TokenWriter.DoneToken, 0, 0, 0);
			return w.ToArray();
		}

		byte[] RpcCall(byte[] msg)
		{
			var r = new TdsReader(msg, SkipAllHeaders(msg));
			ushort nameLen = r.UShort();
			bool executeSql = nameLen == 0xFFFF
				? r.UShort() == ProcExecuteSql
				: string.Equals(r.Ucs2(nameLen), "sp_executesql", StringComparison.OrdinalIgnoreCase);
			r.UShort(); // option flags
			var values = new List<KeyValuePair<string, object>>();
			while (!r.End)
				values.Add(r.Param());
			// Only sp_executesql, called by name or by its procedure id, is run; SQL Server runs
			// any stored procedure.
			if (!executeSql || values.Count == 0)
				return new TokenWriter().Error("The SQL Server stand-in runs only sp_executesql.")
					.Done(TokenWriter.DoneProcToken, TokenWriter.DoneError, 0, 0).ToArray();
			var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			// values[1], the parameter declarations, is skipped, so the declared parameter types
			// are never checked as SQL Server would.
			for (int i = 2; i < values.Count; i++)
				prms[values[i].Key] = values[i].Value;
			return engine.Execute((string)values[0].Value, prms, true);
		}

		// ALL_HEADERS (TDS 7.2 and later) begins with its own total length.
		static int SkipAllHeaders(byte[] msg)
		{
			return msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0;
		}

		static string Ucs2(byte[] msg, int from, int to)
		{
			return Encoding.Unicode.GetString(msg, from, to - from);
		}
	}

	/// <summary>
	/// Reads the parts of an RPC request: parameter names, type descriptions and values.
	/// </summary>
	class TdsReader
	{
		readonly byte[] buf;
		int pos;

		public TdsReader(byte[] buf, int pos)
		{
			this.buf = buf;
			this.pos = pos;
		}

		public bool End { get { return pos >= buf.Length; } }

		public byte Byte() { return buf[pos++]; }
		public ushort UShort() { pos += 2; return BitConverter.ToUInt16(buf, pos - 2); }
		public int Int() { pos += 4; return BitConverter.ToInt32(buf, pos - 4); }
		public long Long() { pos += 8; return BitConverter.ToInt64(buf, pos - 8); }
		public string Ucs2(int chars) { pos += chars * 2; return Encoding.Unicode.GetString(buf, pos - chars * 2, chars * 2); }

		byte[] Bytes(int n)
		{
			var b = new byte[n];
			Buffer.BlockCopy(buf, pos, b, 0, n);
			pos += n;
			return b;
		}

		public KeyValuePair<string, object> Param()
		{
			string name = Ucs2(Byte());
			Byte(); // status flags
			byte type = Byte();
			object value;
			switch (type)
			{
				// Only character, integer, float and bit parameters are read. Dates, decimals,
				// binaries and other types throw, though SQL Server accepts them. VARCHAR is
				// decoded as UTF-8 rather than by its collation's code page.
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
					ushort maxLen = UShort();
					pos += 5; // collation
					byte[] data = maxLen == 0xFFFF ? Plp() : ShortLenBytes();
					value = data == null ? null : (type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.UTF8.GetString(data));
					break;
				case 0x26: // INTN
					Byte();
					byte il = Byte();
					value = il == 0 ? null : il == 1 ? Byte() : il == 2 ? (object)(short)UShort() : il == 4 ? (object)Int() : Long();
					break;
				case 0x6D: // FLTN
					Byte();
					byte fl = Byte();
					value = fl == 0 ? null : fl == 4 ? (object)(double)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
					break;
				case 0x68: // BITN
					Byte();
					value = Byte() == 0 ? null : (object)(int)Byte();
					break;
				default:
					throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
			}
			return new KeyValuePair<string, object>(name, value);
		}

		byte[] ShortLenBytes()
		{
			ushort len = UShort();
			return len == 0xFFFF ? null : Bytes(len);
		}

		// Partially length-prefixed: a total length (all ones for NULL), then chunks up to a zero one.
		byte[] Plp()
		{
			if (Long() == -1)
				return null;
			var ms = new MemoryStream();
			int chunk;
			while ((chunk = Int()) != 0)
				ms.Write(Bytes(chunk), 0, chunk);
			return ms.ToArray();
		}
	}

	/// <summary>
	/// Writes the tokens of a tabular result (TDS 7.4).
	/// </summary>
	public class TokenWriter
	{
		public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
		public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
		public const byte TypeInt = 0x26, TypeFloat = 0x6D, TypeNVarChar = 0xE7;
		// Latin1_General, case-insensitive: the collation given to every text column.
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		readonly MemoryStream ms = new MemoryStream();

		public byte[] ToArray() { return ms.ToArray(); }

		TokenWriter Byte(int b) { ms.WriteByte((byte)b); return this; }
		TokenWriter UShort(int v) { return Byte(v).Byte(v >> 8); }
		TokenWriter Int(int v) { return Bytes(BitConverter.GetBytes(v)); }
		TokenWriter Long(long v) { return Bytes(BitConverter.GetBytes(v)); }
		TokenWriter Bytes(byte[] b) { ms.Write(b, 0, b.Length); return this; }
		TokenWriter BVarChar(string s) { return Byte(s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }
		TokenWriter UsVarChar(string s) { return UShort(s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }

		// A token whose body is preceded by its length.
		TokenWriter Sized(byte token, TokenWriter body)
		{
			var b = body.ToArray();
			return Byte(token).UShort(b.Length).Bytes(b);
		}

		public TokenWriter EnvChange(int type, string newValue, string oldValue)
		{
			return Sized(0xE3, new TokenWriter().Byte(type).BVarChar(newValue).BVarChar(oldValue));
		}

		public TokenWriter EnvChangeBytes(int type, byte[] newValue)
		{
			return Sized(0xE3, new TokenWriter().Byte(type).Byte(newValue.Length).Bytes(newValue).Byte(0));
		}

		public TokenWriter LoginAck()
		{
			return Sized(0xAD, new TokenWriter().Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 })
				.BVarChar("Microsoft SQL Server").Bytes(new byte[] { 15, 0, 7, 208 }));
		}

		public TokenWriter Done(byte token, ushort status, ushort curCmd, long rows)
		{
			return Byte(token).UShort(status).UShort(curCmd).Long(rows);
		}

		public TokenWriter Error(string message)
		{
			// Every error has the same number, state, class and line, with SqlServerStub as the
			// server name, where SQL Server reports the real values.
			return Sized(0xAA, new TokenWriter().Int(50000).Byte(1).Byte(16).UsVarChar(message)
				.BVarChar("SqlServerStub").BVarChar("").Int(1));
		}

		public TokenWriter ReturnStatus(int value)
		{
			return Byte(0x79).Int(value);
		}

		public TokenWriter ColMetaData(IList<string> names, IList<byte> types)
		{
			Byte(0x81).UShort(names.Count);
			for (int i = 0; i < names.Count; i++)
			{
				// Every column is marked nullable, and every text column is sent as NVARCHAR(MAX),
				// whatever the SQLite column holds.
				Int(0).UShort(0x0001).Byte(types[i]); // user type, flags: nullable
				if (types[i] == TypeNVarChar)
					UShort(0xFFFF).Bytes(Collation); // NVARCHAR(MAX)
				else
					Byte(types[i] == TypeInt ? 4 : 8);
				BVarChar(names[i]);
			}
			return this;
		}

		public TokenWriter Row(IList<object> values, IList<byte> types)
		{
			Byte(0xD1);
			for (int i = 0; i < values.Count; i++)
			{
				object v = values[i];
				if (types[i] == TypeNVarChar)
				{
					if (v == null)
					{
						Long(-1);
						continue;
					}
					var b = Encoding.Unicode.GetBytes((string)v);
					Long(b.Length);
					if (b.Length > 0)
						Int(b.Length).Bytes(b);
					Int(0);
				}
				else if (v == null)
					Byte(0);
				else if (types[i] == TypeInt)
					Byte(4).Int((int)v);
				else
					Byte(8).Bytes(BitConverter.GetBytes((double)v));
			}
			return this;
		}
	}
}
