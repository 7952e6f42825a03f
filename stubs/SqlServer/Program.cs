// Stand-in for SQL Server (not the real product), so that NQueue's SqlClient calls run on
// this machine: listens on 127.0.0.1 at the port its command line gives, runs
// Database/NQueue.sql when it starts, and speaks the TDS that SqlClient sends: PRELOGIN
// (answered with encryption not supported), LOGIN7 (any login), SQL batches, RPC calls of
// stored procedures and of sp_executesql, and transaction begin, commit and rollback.
// The data work is done by SQLite (see TSql.cs), one connection and transaction per client.
// Usage: dotnet SqlServer.dll <port> [<script, default Database/NQueue.sql>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	static class Program
	{
		static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			var db = new Database(Path.Combine(Path.GetTempPath(), "nqueue-sqlserver-" + port + ".db"));
			db.RunScript(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine("Database", "NQueue.sql")));
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new Session(db, client).Run()) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>One client connection: TDS messages in, token streams out.</summary>
	class Session : IOutput
	{
		const int PacketSize = 4096;
		readonly Database _db;
		readonly TcpClient _client;
		readonly Stream _stream;
		SqliteConnection _cn;
		bool _inTransaction;
		long _transactionID;
		MemoryStream _tokens = new MemoryStream();
		BinaryWriter _w;
		bool _failed, _inProc;

		public Session(Database db, TcpClient client)
		{
			_db = db;
			_client = client;
			_stream = client.GetStream();
			_w = new BinaryWriter(_tokens, Encoding.Unicode);
		}

		public void Run()
		{
			try
			{
				_cn = _db.Open();
				while (true)
				{
					byte type;
					byte[] message = ReadMessage(out type, out bool reset);
					if (message == null) break;
					// A reset-connection flag only rolls back an open transaction here, whereas
					// SQL Server also clears the session's state, such as its SET options and
					// temporary tables.
					if (reset) EndTransaction("ROLLBACK");
					switch (type)
					{
						case 0x12: PreLogin(); break;
						case 0x10: Login(); break;
						case 0x01: SqlBatch(message); break;
						case 0x03: Rpc(message); break;
						case 0x0E: TransactionManager(message); break;
						// An attention is acknowledged without cancelling anything, because each
						// request runs to completion before the next message is read; SQL Server
						// cancels the running request.
						case 0x06: Done(0xFD, 0x0020, 0, 0); Send(0x04); break;
						default: throw new InvalidDataException("TDS message type not supported: " + type);
					}
				}
			}
			catch (IOException) { }
			catch (Exception e) { Console.Error.WriteLine(e); }
			finally
			{
				_cn?.Dispose();
				_client.Close();
			}
		}

		byte[] ReadMessage(out byte type, out bool reset)
		{
			var message = new MemoryStream();
			var header = new byte[8];
			type = 0;
			reset = false;
			while (true)
			{
				if (!ReadFully(header, 8)) return null;
				type = header[0];
				reset |= (header[1] & 0x18) != 0;
				int length = (header[2] << 8) | header[3];
				var body = new byte[length - 8];
				if (!ReadFully(body, body.Length)) return null;
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return message.ToArray();
			}
		}

		bool ReadFully(byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = _stream.Read(buffer, read, count - read);
				if (n <= 0) return false;
				read += n;
			}
			return true;
		}

		void Send(byte type)
		{
			byte[] data = _tokens.ToArray();
			_tokens.SetLength(0);
			int offset = 0;
			byte packet = 1;
			do
			{
				int chunk = Math.Min(PacketSize - 8, data.Length - offset);
				bool last = offset + chunk >= data.Length;
				var header = new byte[] { type, (byte)(last ? 1 : 0), (byte)((chunk + 8) >> 8), (byte)((chunk + 8) & 0xFF), 0, 0, packet++, 0 };
				_stream.Write(header, 0, 8);
				_stream.Write(data, offset, chunk);
				offset += chunk;
			} while (offset < data.Length);
			_stream.Flush();
		}

		void PreLogin()
		{
			// VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS, then the terminator
			byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
			byte[] tokens = { 0, 1, 2, 4 };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				_w.Write(tokens[i]);
				_w.Write((byte)(offset >> 8)); _w.Write((byte)offset);
				_w.Write((byte)0); _w.Write((byte)options[i].Length);
				offset += options[i].Length;
			}
			_w.Write((byte)0xFF);
			foreach (byte[] o in options) _w.Write(o);
			Send(0x04);
		}

		void Login()
		{
			EnvChange(1, "NQueue", "master");
			// collation: LCID 1033, case-insensitive, sort id 52
			_w.Write((byte)0xE3); _w.Write((ushort)8); _w.Write((byte)7);
			_w.Write((byte)5); _w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); _w.Write((byte)0);
			EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
			string name = "SQL Server stand-in";
			_w.Write((byte)0xAD); _w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
			_w.Write((byte)1);
			_w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			BVarChar(name);
			_w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
			Done(0xFD, 0, 0, 0);
			Send(0x04);
		}

		void EnvChange(byte type, string newValue, string oldValue)
		{
			_w.Write((byte)0xE3);
			_w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
			_w.Write(type);
			BVarChar(newValue);
			BVarChar(oldValue);
		}

		void BVarChar(string s) { _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

		void Done(byte token, ushort status, ushort command, long rows)
		{
			_w.Write(token); _w.Write(status); _w.Write(command); _w.Write(rows);
		}

		static int SkipAllHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

		void SqlBatch(byte[] message)
		{
			int start = SkipAllHeaders(message);
			string text = Encoding.Unicode.GetString(message, start, message.Length - start);
			_failed = false;
			_inProc = false;
			Within(() => new Batch(_db, _cn, this).RunText(text));
			Done(0xFD, (ushort)(_failed ? 2 : 0), 0, 0);
			Send(0x04);
		}

		void Rpc(byte[] message)
		{
			var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			r.BaseStream.Position = SkipAllHeaders(message);
			ushort nameLength = r.ReadUInt16();
			string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
			r.ReadUInt16(); // option flags
			var names = new List<string>();
			var values = new List<object>();
			var defaults = new List<bool>();
			while (r.BaseStream.Position < message.Length)
			{
				string paramName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				byte status = r.ReadByte();
				names.Add(paramName);
				values.Add(ReadValue(r));
				defaults.Add((status & 0x02) != 0);
			}
			_failed = false;
			_inProc = true;
			int returnValue = 0;
			Within(() =>
			{
				var batch = new Batch(_db, _cn, this);
				if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
				{
					for (int i = 2; i < names.Count; i++) batch.Set(names[i], values[i]);
					batch.RunText((string)values[0]);
				}
				else
				{
					Procedure proc;
					lock (_db.Procedures) _db.Procedures.TryGetValue(name, out proc);
					if (proc == null) { Error(new SqlError("Could not find stored procedure '" + name + "'.", 2812)); return; }
					var arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
					for (int i = 0; i < names.Count; i++) if (!defaults[i]) arguments[names[i]] = values[i];
					batch.Call(proc, arguments);
				}
				returnValue = batch.ReturnValue ?? 0;
			});
			// Every RPC reply carries a return status, 0 when the procedure set none. No output
			// parameter values are sent back, whereas SQL Server returns the value of each OUTPUT
			// parameter.
			_w.Write((byte)0x79); _w.Write(returnValue);
			Done(0xFE, (ushort)(_failed ? 2 : 0), 0, 0);
			Send(0x04);
		}

		/// <summary>Runs a request in the connection's transaction, or in one of its own.</summary>
		void Within(Action action)
		{
			bool own = !_inTransaction;
			// A request with no client transaction takes SQLite's write lock through BEGIN
			// IMMEDIATE, so such requests from all sessions run one at a time. Its statements are
			// committed together in the finally block, even after an error, whereas SQL Server
			// takes row and page locks and commits each statement on its own.
			if (own) Exec("BEGIN IMMEDIATE");
			try { action(); }
			finally { if (own) Exec("COMMIT"); }
		}

		void Exec(string sql)
		{
			using (var cmd = new SqliteCommand(sql, _cn) { CommandTimeout = 60 })
				cmd.ExecuteNonQuery();
		}

		static object ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26: // INTN
				{
					r.ReadByte();
					int len = r.ReadByte();
					return len == 0 ? null : len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : (object)r.ReadInt64();
				}
				case 0x68: // BITN
					r.ReadByte();
					return r.ReadByte() == 0 ? null : (object)(r.ReadByte() != 0);
				case 0x6F: // DATETIMN
				{
					r.ReadByte();
					int len = r.ReadByte();
					if (len == 0) return null;
					int days = r.ReadInt32();
					return Dates.FromTds(days, r.ReadInt32());
				}
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
				{
					bool unicode = type == 0xE7 || type == 0xEF;
					ushort max = r.ReadUInt16();
					r.ReadBytes(5);
					byte[] data;
					if (max == 0xFFFF)
					{
						ulong total = r.ReadUInt64();
						if (total == ulong.MaxValue) return null;
						var plp = new MemoryStream();
						for (uint chunk; (chunk = r.ReadUInt32()) != 0;) plp.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
						data = plp.ToArray();
					}
					else
					{
						ushort len = r.ReadUInt16();
						if (len == 0xFFFF) return null;
						data = r.ReadBytes(len);
					}
					return unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
				}
				default:
					throw new InvalidDataException("TDS parameter type not supported: 0x" + type.ToString("X2"));
			}
		}

		void TransactionManager(byte[] message)
		{
			ushort request = BitConverter.ToUInt16(message, SkipAllHeaders(message));
			byte[] id = BitConverter.GetBytes(_transactionID);
			_w.Write((byte)0xE3);
			if (request == 5)
			{
				// The isolation level and transaction name in a begin request are not read,
				// whereas SQL Server applies them.
				Exec("BEGIN IMMEDIATE");
				_inTransaction = true;
				id = BitConverter.GetBytes(++_transactionID);
				_w.Write((ushort)11); _w.Write((byte)8); _w.Write((byte)8); _w.Write(id); _w.Write((byte)0);
			}
			else
			{
				EndTransaction(request == 7 ? "COMMIT" : "ROLLBACK");
				_w.Write((ushort)11); _w.Write((byte)(request == 7 ? 9 : 10)); _w.Write((byte)0); _w.Write((byte)8); _w.Write(id);
			}
			Done(0xFD, 0, 0, 0);
			Send(0x04);
		}

		void EndTransaction(string sql)
		{
			if (!_inTransaction) return;
			_inTransaction = false;
			Exec(sql);
		}

		// IOutput: what the statements hand back, as TDS tokens

		public void Result(ResultSet result)
		{
			_w.Write((byte)0x81);
			_w.Write((ushort)result.Names.Count);
			for (int i = 0; i < result.Names.Count; i++)
			{
				_w.Write(0u);
				_w.Write((ushort)0x0001); // nullable
				switch (result.Types[i])
				{
					case SqlType.Int: _w.Write((byte)0x26); _w.Write((byte)4); break;
					case SqlType.BigInt: _w.Write((byte)0x26); _w.Write((byte)8); break;
					case SqlType.Bit: _w.Write((byte)0x68); _w.Write((byte)1); break;
					case SqlType.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
					case SqlType.Guid: _w.Write((byte)0x24); _w.Write((byte)16); break;
					default: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
				}
				BVarChar(result.Names[i]);
			}
			foreach (object[] row in result.Rows)
			{
				_w.Write((byte)0xD1);
				for (int i = 0; i < row.Length; i++) WriteValue(result.Types[i], row[i]);
			}
		}

		void WriteValue(SqlType type, object v)
		{
			if (v == null)
			{
				if (type == SqlType.NVarChar) _w.Write(ulong.MaxValue);
				else _w.Write((byte)0);
				return;
			}
			switch (type)
			{
				case SqlType.Int: _w.Write((byte)4); _w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
				case SqlType.BigInt: _w.Write((byte)8); _w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
				case SqlType.Bit: _w.Write((byte)1); _w.Write((byte)(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); break;
				case SqlType.DateTime:
					Dates.ToTds(v is DateTime d ? d : Dates.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)), out int days, out int ticks);
					_w.Write((byte)8); _w.Write(days); _w.Write(ticks);
					break;
				case SqlType.Guid: _w.Write((byte)16); _w.Write(Guid.Parse(Convert.ToString(v)).ToByteArray()); break;
				default:
					byte[] data = Encoding.Unicode.GetBytes(v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture));
					_w.Write((ulong)data.Length);
					if (data.Length > 0) { _w.Write((uint)data.Length); _w.Write(data); }
					_w.Write(0u);
					break;
			}
		}

		public void Done(long rowCount, bool isSelect) =>
			Done(_inProc ? (byte)0xFF : (byte)0xFD, (ushort)(0x0010 | (_inProc ? 0 : 0x0001)), (ushort)(isSelect ? 0xC1 : 0), rowCount);

		public void Error(SqlError error)
		{
			_failed = true;
			string server = "localhost";
			_w.Write((byte)0xAA);
			_w.Write((ushort)(4 + 1 + 1 + 2 + error.Message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
			_w.Write(error.Number);
			_w.Write((byte)1);
			_w.Write((byte)error.Class);
			_w.Write((ushort)error.Message.Length); _w.Write(Encoding.Unicode.GetBytes(error.Message));
			BVarChar(server);
			_w.Write((byte)0);
			_w.Write(1);
		}
	}
}
