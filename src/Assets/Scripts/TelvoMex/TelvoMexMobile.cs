/*
 * Talks to devices reached through a pluggable ITransacter by building binary command frames in a
 * shared write buffer and parsing replies from a shared read buffer. Each public command method
 * clears _abWrite, puts the command byte at index 0 and its parameters after it, and sets
 * _cntWrite. It then calls Transact, which opens the device by serial, splits the frame into
 * 64-byte packets, and puts the reply's data back together in _abRead. On a zero result the method
 * decodes fields from _abRead, mostly little-endian, starting at index 1 because index 0 echoes
 * the command byte. All methods share these two buffers, so only one command may run at a time.
 */
using System;
using System.Text;
using System.Linq;

using UnityEngine;

namespace TelvoMex
{
	public class TelvoMexMobile : ITelvoMex
	{
		/// <summary>
		/// Passed with the serial to Open, and to List, to pick out the devices.
		/// </summary>
		private readonly ushort vid = 0x1209;
		private readonly ushort pid = 0xB151;
		private ITransacter _transacter;
		/// <summary>
		/// Swapping the transacter calls Exit on the old one before replacing it and Init on the
		/// new one; assigning null only exits the current one.
		/// </summary>
		public virtual ITransacter Transacter

		{
			get
			{
				return _transacter;
			}

			set
			{
				if (_transacter != null)
				{
					_transacter.Exit();
				}

				_transacter = value;

				if (value != null)
				{
					_transacter.Init();
				}
			}
		}

		public virtual void Clear() { }

		/// <summary>
		/// Outgoing frame (command byte plus parameters) and reassembled reply data; both sized so
		/// a 16-bit total length always fits.
		/// </summary>
		private byte[] _abWrite = new byte[65535];
		private byte[] _abRead = new byte[65535];
		/// <summary>
		/// Number of frame bytes Transact sends, and the total reply length the device reported.
		/// </summary>
		private int _cntWrite = 0;
		private int _cntRead = 0;

		enum COMMAND : byte
		{
			GET_DEVICE_INFO = 0x02,
			ENUMERATE = 0x35,
			GET_DEVICE_STATUS = 0x03,
			GET_DEVICE_STATUS_BUFFERED = 0x53,
			GET_PD_DATA = 0x04,
			SET_TEST_STATE = 0x05,
			GET_ASSAY_INFO = 0x37,
			WRITE_ASSAY = 0x38,
			SET_ASSAY_STATUS = 0x39,
			GET_INCLINATION = 0x3A,
			GET_NVM_DATA = 0x40,
			SET_NVM_DATA = 0x41,
			GET_ERRORS = 0x45,
			SET_DISPLAYED_DATA = 0x46,
			GET_POWER_INFO = 0x49,
			GET_HEATER_DATA = 0x7,
			GET_HEATER_PARAM = 0x8,
			SET_HEATER_PARAM = 0x9,
			HEAT_CONTROL = 0x10,
			GET_RAW_DETECTOR_DATA = 0x22,
			DETECTOR_CONTROL = 0x34,
			ERROR_RESET = 0x78,
			CONFIRM = 0x42
		}

		enum ERROR : byte
		{
			COMMAND_SPECIFIC = 0xA0,
			INVALID_HEADER = 0xC0,
			INVALID_PACKET_SEQUENCE = 0xC1,
			WRONG_CRYPT_SIZE = 0xD1,
			CRYPT_CRC = 0xD0,
			UNKNOWN_COMMAND = 0x5,
			WRONG_ADDRESS = 0xA,
			CLUSTER_CHANGED = 0xB
		}

		/// <summary>
		/// Returns 0 on success, 1 on any transport, length or echo failure, 11 for
		/// CLUSTER_CHANGED, and otherwise a byte from the device's error reply; callers cast the
		/// value to byte and then to their result enum. The device is opened here and closed on
		/// every path after Open succeeds, so no connection outlives one call.
		/// </summary>
		private int Transact(SAddress adr, uint nTimeout = 0)
		{
			if (nTimeout == 0)
			{
				nTimeout = 1000;
			}

			if (_transacter.Open(vid, pid, adr.sSerial) != 0)
			{
				return 1;
			}

			// Each packet has 64 bytes: a 7-byte header and up to 57 data bytes.
			int cntHeader = 7;
			int cntPacket = 0x40;
			int cntMaxDataInPacket = cntPacket - cntHeader;
			byte[] arrayWrite;
			byte[] arrayRead;

			// Example: a 100-byte frame goes as two packets, at offset 0 with 57 bytes and at
			// offset 57 with 43 bytes; a 30-byte frame fits in one.
			for (int i = 0; i < _cntWrite; i += cntMaxDataInPacket)
			{
				int cntSend = (_cntWrite - i) < cntMaxDataInPacket ? (_cntWrite - i) : cntMaxDataInPacket;
				// The written array is one byte longer than a packet; index 0 is left zero and the
				// header starts at index 1.
				int cntArray = 1 + cntPacket;
				arrayWrite = new byte[cntArray];
				Array.Copy(_abWrite, i, arrayWrite, 1 + cntHeader, cntSend);
				int index = 1;
				// Header: chunk offset (16-bit), total frame length (16-bit), chunk length, a
				// constant 1, then the target address.
				arrayWrite[index++] = (byte)i;
				arrayWrite[index++] = (byte)(i >> 8);
				arrayWrite[index++] = (byte)_cntWrite;
				arrayWrite[index++] = (byte)(_cntWrite >> 8);
				arrayWrite[index++] = (byte)(cntSend);
				arrayWrite[index++] = (byte)1;
				arrayWrite[index++] = (byte)adr.nAddress;

				if (_transacter.Write(arrayWrite) != 0)
				{
					_transacter.Close();
					return 1;
				}
			}

			arrayRead = new byte[cntPacket];
			// Zeroing the read buffer means that any field a parser reads beyond the received data
			// comes back as 0 rather than as stale bytes from an earlier reply.
			Array.Clear(_abRead, 0, _abRead.Length);
			_cntRead = 0;
			if (_transacter.Read(out arrayRead, nTimeout) == -1)
			{
				_transacter.Close();
				return 1;
			}

			// At least the header plus three data bytes are needed, because an error reply is read
			// at offsets 7 and 9.
			if (arrayRead == null || arrayRead.Length < cntHeader + 3)
			{
				_transacter.Close();
				return 1;
			}

			// Bit 0x80 of header byte 5 marks an error reply; its first data byte gives the error
			// kind and the third data byte is returned as the result code.
			if ((arrayRead[5] & 0x80) != 0)
			{
				var error = (ERROR)arrayRead[cntHeader];

				switch (error)
				{
					case ERROR.UNKNOWN_COMMAND:
					case ERROR.WRONG_ADDRESS:
						{
							_transacter.Close();
							return arrayRead[cntHeader + 2];
						}

					case ERROR.CLUSTER_CHANGED:
						{
							_transacter.Close();
							return 11;
						}

					default:
					case ERROR.COMMAND_SPECIFIC:
					case ERROR.CRYPT_CRC:
					case ERROR.INVALID_HEADER:
					case ERROR.INVALID_PACKET_SEQUENCE:
					case ERROR.WRONG_CRYPT_SIZE:
						{
							_transacter.Close();
							return arrayRead[cntHeader + 2];
						}
				}
			}

			// The first data byte must echo the command that was sent; otherwise the reply belongs
			// to something else and is rejected.
			if (arrayRead[cntHeader] != _abWrite[0])
			{
				_transacter.Close();
				return 1;
			}

			// Reply header bytes 2–3 carry the total reply length and byte 4 the length of the
			// data in this packet.
			_cntRead = (int)(arrayRead[2] | (arrayRead[3] << 8));
			byte cntRead = arrayRead[4];
			if (cntHeader + cntRead > arrayRead.Length || cntRead > _abRead.Length)
			{
				_transacter.Close();
				return 1;
			}
			Array.Copy(arrayRead, cntHeader, _abRead, 0, cntRead);

			// Each further packet's data goes to offset i, which counts on every chunk before it
			// having carried a full 57 bytes; the loop ends once i reaches the total length from
			// the first packet.
			for (int i = cntRead; i < _cntRead; i += cntMaxDataInPacket)
			{
				if (_transacter.Read(out arrayRead, nTimeout) != 0)
				{
					_transacter.Close();
					return 1;
				}

				if (arrayRead == null || arrayRead.Length < cntHeader)
				{
					_transacter.Close();
					return 1;
				}

				cntRead = arrayRead[4];
				if (cntHeader + cntRead > arrayRead.Length || i + cntRead > _abRead.Length)
				{
					_transacter.Close();
					return 1;
				}
				Array.Copy(arrayRead, cntHeader, _abRead, i, cntRead);
			}

			_transacter.Close();
			return 0;
		}

		/// <summary>
		/// Lists serials of the attached devices that match the vendor and product identifiers.
		/// </summary>
		public virtual int GetClusters(out string[] serials)
		{
			return _transacter.List(vid, pid, out serials);
		}

		public virtual Result GetDeviceInfo(SAddress adr, out SDeviceInfo di)
		{
			di = new SDeviceInfo();
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_DEVICE_INFO;
			_cntWrite = 1;

			// The int result is cut to a byte; codes from Transact all fit.
			byte b = (byte)Transact(adr);

			if (b == 0)
			{
				di.nProtocolVersion = (ushort)(_abRead[1] | (_abRead[2] << 8));
				di.nHardwareVersion = (ushort)(_abRead[3] | (_abRead[4] << 8));
				di.nFirmwareVersion = (ushort)(_abRead[5] | (_abRead[6] << 8));
				di.nProductionMonth = _abRead[7];
				di.nProductionYear = _abRead[8];
				// The 8-byte serial is big-endian, unlike the little-endian 16- and 32-bit fields
				// around it.
				di.nSerial = ((ulong)_abRead[9] << 56) | ((ulong)_abRead[10] << 48) | ((ulong)_abRead[11] << 40) | ((ulong)_abRead[12] << 32) | ((ulong)_abRead[13] << 24) | ((ulong)_abRead[14] << 16) | ((ulong)_abRead[15] << 8) | _abRead[16];
				di.nRevision = (uint)(_abRead[17] | (_abRead[18] << 8) | (_abRead[19] << 16) | (_abRead[20] << 24));
				di.nCommandMaxSize = (ushort)(_abRead[21] | (_abRead[22] << 8));
				di.nCntDetChannels = _abRead[23];
				di.nCntHeatChannels = _abRead[24];
				di.nFirmwareRevisionFlag = _abRead[25];

				// Each of reply bytes 26–33 becomes one char, so the string always has exactly 8
				// chars, including any zero bytes.
				var builder = new StringBuilder();
				builder.Length = 8;
				builder[0] = (char)_abRead[26];
				builder[1] = (char)_abRead[27];
				builder[2] = (char)_abRead[28];
				builder[3] = (char)_abRead[29];
				builder[4] = (char)_abRead[30];
				builder[5] = (char)_abRead[31];
				builder[6] = (char)_abRead[32];
				builder[7] = (char)_abRead[33];
				di.szMfgSerial = builder.ToString();
			}

			return (Result)b;
		}

		public virtual Result Enumerate(SAddress adr, out SDevice[] records, out int cntDevices)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.ENUMERATE;
			_cntWrite = 1;

			// Enumeration gets a 2000 ms timeout instead of the default 1000 ms.
			var result = (Result)(byte)Transact(adr, 2000);

			if (result == Result.OK)
			{
				// The reply has a count byte and then 9-byte records: an address and a big-endian
				// serial. Example: 2 devices fill bytes 2–19.
				cntDevices = _abRead[1];
				records = new SDevice[cntDevices];

				int j = 2;
				for (int i = 0; i < cntDevices; i++)
				{
					records[i].nAddress = _abRead[j++];
					records[i].nSerial = ((ulong)_abRead[j + 0] << 56) | ((ulong)_abRead[j + 1] << 48) | ((ulong)_abRead[j + 2] << 40) | ((ulong)_abRead[j + 3] << 32) | ((ulong)_abRead[j + 4] << 24) | ((ulong)_abRead[j + 5] << 16) | ((ulong)_abRead[j + 6] << 8) | _abRead[j + 7];
					j += 8;
				}

				// Records come back sorted by address, whatever order the device sent them in.
				records = records.OrderBy(c => c.nAddress).ToArray();
			}
			else
			{
				cntDevices = 0;
				records = new SDevice[0];
			}

			return result;
		}

		/// <summary>
		/// Sends subcommand 3 of the point-data command with a row and a 16-bit counter, padded
		/// with two zero bytes to the 7-byte frame used by the other point-data requests.
		/// </summary>
		public virtual GP_Result SetPointCounter(SAddress adr, int row, int counter)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_PD_DATA;
			_abWrite[1] = 3;
			_abWrite[2] = (byte)row;
			_abWrite[3] = (byte)(counter);
			_abWrite[4] = (byte)(counter >> 8);
			_abWrite[5] = _abWrite[6]=0;
			_cntWrite = 7;

			return (GP_Result)(byte)Transact(adr);
		}

        public virtual StatusMode DefaultStatusMode { get; set; }

        public virtual Result GetDeviceStatus(SAddress adr, out SDeviceStatus ds)
		{
			ds = new SDeviceStatus();
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_DEVICE_STATUS;
			_cntWrite = 1;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				ds.status = (DeviceStatus)_abRead[1];
				ds.assayStatus = (AssayStatus)_abRead[2];
				ds.uSecFromStart = (ushort)(_abRead[3] | (_abRead[4] << 8));
				ds.uPercentComplete = (ushort)(_abRead[5] | (_abRead[6] << 8));
				ds.uTemp = (ushort)(_abRead[7] | (_abRead[8] << 8));
				ds.uCntPoints = (ushort)(_abRead[9] | (_abRead[10] << 8));
				ds.Flags = (Flag)(_abRead[11] | (_abRead[12] << 8));
				ds.uPercentBatteryCharge = (byte)(_abRead[13]);
				ds.uLastError = (ushort)(_abRead[14] | (_abRead[15] << 8));
				ds.uCntErrors = (ushort)(_abRead[16] | (_abRead[17] << 8));
				ds.uPretreatmentStep = (ushort)(_abRead[18] | (_abRead[19] << 8));
				ds.uNpressPoint = (ushort)(_abRead[20] | (_abRead[21] << 8));
			}

			return (Result)b;
		}

		/// <summary>
		/// Fills one entry per address in the buffered status reply; entries with no matching
		/// record keep default values.
		/// </summary>
		public virtual Result GetDeviceStatus(SAddress adr, int cnt, out SDeviceStatus[] ads)
		{
			ads = new SDeviceStatus[cnt];
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_DEVICE_STATUS_BUFFERED;
			_cntWrite = 1;

			var result = (Result)(byte)Transact(adr);
			if (result == Result.OK)
			{
				// Each record is a length byte, an address byte, then status fields; length counts
				// the address byte, so j += length - 1 reaches the next record's length byte.
				for (int i = 0, j = 1; i < ads.Length; i++)
				{
					// Stops before a record could run past the read buffer.
					if (j + 22 >= _abRead.Length)
					{
						break;
					}

					byte length = _abRead[j++];
					byte nAddress = _abRead[j++];

					// Records whose address is outside the array are skipped, but they still use
					// up one of the cnt loop passes.
					if (nAddress >= ads.Length)
					{
						j += (length - 1);
						continue;
					}

					ads[nAddress].status = (DeviceStatus)_abRead[j];
					ads[nAddress].assayStatus = (AssayStatus)_abRead[j + 1];
					ads[nAddress].uSecFromStart = (ushort)(_abRead[j + 2] | (_abRead[j + 3] << 8));
					ads[nAddress].uPercentComplete = (ushort)(_abRead[j + 4] | (_abRead[j + 5] << 8));
					ads[nAddress].uTemp = (ushort)(_abRead[j + 6] | (_abRead[j + 7] << 8));
					ads[nAddress].uCntPoints = (ushort)(_abRead[j + 8] | (_abRead[j + 9] << 8));
					ads[nAddress].Flags = (Flag)(_abRead[j + 10] | (_abRead[j + 11] << 8));
					ads[nAddress].uPercentBatteryCharge = (byte)(_abRead[j + 12]);
					ads[nAddress].uLastError = (ushort)(_abRead[j + 13] | (_abRead[j + 14] << 8));
					ads[nAddress].uCntErrors = (ushort)(_abRead[j + 15] | (_abRead[j + 16] << 8));

					// The two trailing fields are read only when the record is long enough to
					// carry them.
					if (length > 18)
					{
						ads[nAddress].uPretreatmentStep = (ushort)(_abRead[j + 17] | (_abRead[j + 18] << 8));
					}
					if (length > 20)
					{
						ads[nAddress].uNpressPoint = (ushort)(_abRead[j + 19] | (_abRead[j + 20] << 8));
					}

					j += (length - 1);
				}
			}

			return result;
		}

		/// <summary>
		/// Requests cnt points of a row starting at index from (subcommand 1); each point in the
		/// reply is four 16-bit values.
		/// </summary>
		public virtual GP_Result GetPoints(SAddress adr, int row, int from, int cnt, out ushort[,] points, out int cntPoints)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_PD_DATA;
			_abWrite[1] = (byte)1;
			_abWrite[2] = (byte)row;
			_abWrite[3] = (byte)from;
			_abWrite[4] = (byte)(from >> 8);
			_abWrite[5] = (byte)cnt;
			_abWrite[6] = (byte)(cnt >> 8);
			_cntWrite = 7;

			byte b = (byte)Transact(adr);

			if (b == 0)
			{
				int i = 3;
				// Bytes 3–4 give the point count; the two increments inside this expression are
				// overwritten when i is then set to index 7, where point data begins.
				cntPoints = (int)(_abRead[i++] | (_abRead[i++] << 8));
				i = 5;
				i++;
				i++;

				// Caps the count at what the read buffer can hold, (65535 − 7) / 8 = 8191 points.
				cntPoints = Math.Min(cntPoints, (_abRead.Length - i) / (4 * 2));
				points = new ushort[cntPoints, 4];
				// Copies the raw bytes into the ushort array in the machine's byte order.
				Buffer.BlockCopy(_abRead, i, points, 0, cntPoints * 4 * 2);
				return (GP_Result)b;
			}

			points = new ushort[0, 0];
			cntPoints = 0;

			return (GP_Result)b;
		}

		/// <summary>
		/// Same reply layout as GetPoints, but uses subcommand 2 with only a row and a count.
		/// </summary>
		public virtual GP_Result GetPointsRemains(SAddress adr, int row, int cnt, out ushort[,] points, out int cntPoints)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_PD_DATA;
			_abWrite[1] = 2;
			_abWrite[2] = (byte)row;
			_abWrite[3] = (byte)(cnt);
			_abWrite[4] = (byte)(cnt >> 8);
			_abWrite[5] = _abWrite[6] = 0;
			_cntWrite = 7;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				int i = 3;
				cntPoints = (int)(_abRead[i++] | (_abRead[i++] << 8));
				i = 5;
				i++;
				i++;

				cntPoints = Math.Min(cntPoints, (_abRead.Length - i) / (4 * 2));
				points = new ushort[cntPoints, 4];
				Buffer.BlockCopy(_abRead, i, points, 0, cntPoints * 4 * 2);
				return (GP_Result)b;
			}

			points = new ushort[0, 0];
			cntPoints = 0;

			return (GP_Result)b;
		}

		/// <summary>
		/// Reads cnt bytes of assay info from offset from; the reply gives the byte count at 1–2
		/// and the data from index 3.
		/// </summary>
		public virtual GAI_Result GetAssayInfo(SAddress adr, int from, int cnt, out byte[] bytesOut, out int cntReaded)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			int i = 0;

			_abWrite[i++] = (byte)COMMAND.GET_ASSAY_INFO;
			_abWrite[i++] = (byte)from;
			_abWrite[i++] = (byte)(from >> 8);
			_abWrite[i++] = (byte)cnt;
			_abWrite[i++] = (byte)(cnt >> 8);
			_cntWrite = 5;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				cntReaded = (int)(_abRead[1] | (_abRead[2] << 8));
				// The cap keeps the copy inside _abRead whatever count the device reports.
				cntReaded = Math.Min(cntReaded, _abRead.Length - 3);
				bytesOut = new byte[cntReaded];
				Array.Copy(_abRead, 3, bytesOut, 0, cntReaded);
				return (GAI_Result)b;
			}
			else
			{
				bytesOut = new byte[0];
				cntReaded = 0;
				return (GAI_Result)b;
			}
		}

		public virtual GAI_Result GetAssayInfo(SAddress adr, out string sResult, out string sSampleId)
		{
			byte[] _bytesOut;
			int _cntReaded = 0;
			// Reads 27 bytes from offset 28 and splits them into a 4-char result and a 20-char
			// sample id.
			GAI_Result result = GetAssayInfo(adr, 28, 27, out _bytesOut, out _cntReaded);
			if (result == GAI_Result.OK)
			{
				// Padding to 24 chars lets both substrings be taken even when fewer bytes arrive;
				// the trailing '\0' characters are then trimmed off.
				var data = Encoding.ASCII.GetString(_bytesOut).PadRight(4 + 20, '\0').ToCharArray();
				int ind = 0;

				sResult = new string(data, ind, 4).TrimEnd('\0');
				ind += 4;

				sSampleId = new string(data, ind, 20).TrimEnd('\0');
				ind += 20;
			}
			else
			{
				sResult = "";
				sSampleId = "";
			}
			return result;
		}

		/// <summary>
		/// The frame is a 5-byte header followed by cnt bytes from bytes, so bytes needs at least
		/// cnt entries; the reply's bytes 1–2 give the count written.
		/// </summary>
		public virtual WA_Result WriteAssay(SAddress adr, int from, int cnt, byte[] bytes, out int cntWritted)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			int i = 0;

			_abWrite[i++] = (byte)COMMAND.WRITE_ASSAY;
			_abWrite[i++] = (byte)from;
			_abWrite[i++] = (byte)(from >> 8);
			_abWrite[i++] = (byte)cnt;
			_abWrite[i++] = (byte)(cnt >> 8);
			Array.Copy(bytes, 0, _abWrite, i, cnt);
			_cntWrite = 5 + cnt;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				cntWritted = (int)(_abRead[1] | (_abRead[2] << 8));
				return (WA_Result)b;
			}
			else
			{
				cntWritted = 0;
				return (WA_Result)b;
			}
		}

		/// <summary>
		/// Writes two ranges of the serialized assay: 5 bytes at offset 27 and 20 bytes at offset
		/// 32. The serialized array therefore needs at least 52 bytes.
		/// </summary>
		public virtual WA_Result WriteAssay(SAddress adr, SAssayInfo ai)
		{
			byte[] data = ai.Serialize();

			int cntId = 5;
			byte[] bytesId = new byte[cntId];
			Array.Copy(data, 27, bytesId, 0, cntId);

			int cntId1 = 0;
			// Both writes are sent no matter how the first one ends; the first write's failure is
			// reported ahead of the second's.
			WA_Result result1 = WriteAssay(adr, 27, cntId, bytesId, out cntId1);

			int cntResult = 20;
			byte[] bytesResult = new byte[cntResult];
			Array.Copy(data, 32, bytesResult, 0, cntResult);

			int cntResult2 = 0;
			WA_Result result2 = WriteAssay(adr, 32, cntResult, bytesResult, out cntResult2);

			if (result1 != WA_Result.OK)
			{
				return result1;
			}
			if (result2 != WA_Result.OK)
			{
				return result2;
			}

			return result1;
		}

		public virtual SAS_Result SetAssayStatus(SAddress adr, AssayStatus stat)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.SET_ASSAY_STATUS;
			_abWrite[1] = (byte)stat;
			_cntWrite = 2;

			return (SAS_Result)(byte)Transact(adr);
		}

		/// <summary>
		/// The frame carries subcommand 1 and the 16-bit seconds value only.
		/// </summary>
		public virtual S_Result Start(SAddress adr, int secTime, int temperature)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
			_abWrite[1] = 1;
			
			Debug.Log($"START:::temperature = {temperature}");

			_abWrite[2] = (byte)secTime;
			_abWrite[3] = (byte)(secTime >> 8);
			_cntWrite = 4;

			return (S_Result)(byte)Transact(adr);
		}

		/// <summary>
		/// Subcommand 2 of the same test-state command, with the seconds field set to zero.
		/// </summary>
		public virtual S_Result Stop(SAddress adr)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
			_abWrite[1] = 2;
			_abWrite[2] = _abWrite[3] = 0;
			_cntWrite = 4;

			return (S_Result)(byte)Transact(adr);
		}

		public virtual E_Result ResetErrors(SAddress adr)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.ERROR_RESET;
			_cntWrite = 1;

			return (E_Result)(byte)Transact(adr);
		}

		/// <summary>
		/// Uses subcommand 2 of the errors command to send a 16-bit counter.
		/// </summary>
		public virtual Result SetErrorCounter(SAddress adr, int counter)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_ERRORS;
			_abWrite[1] = (byte)2;
			_abWrite[2] = (byte)(counter);
			_abWrite[3] = (byte)(counter >> 8);
			_cntWrite = 4;

			return (Result)(byte)Transact(adr);
		}

		/// <summary>
		/// Asks for up to cnt error records (subcommand 0); the reply gives a count at 1–2 and then
		/// 8-byte records: a 32-bit time, a 16-bit code and a 16-bit parameter.
		/// </summary>
		public virtual Result GetErrors(SAddress adr, int cnt, out SError[] errors, out int cntReaded)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.GET_ERRORS;
			_abWrite[1] = (byte)0;
			_abWrite[2] = (byte)(cnt);
			_abWrite[3] = (byte)(cnt >> 8);
			_cntWrite = 4;

			Result result = (Result)(byte)Transact(adr);
			if (result == Result.OK)
			{
				cntReaded = (int)(_abRead[1] | (_abRead[2] << 8));
				// Caps the count at (65535 − 3) / 8 = 8191 records.
				cntReaded = Math.Min(cntReaded, (_abRead.Length - 3) / 8);
				errors = new SError[cntReaded];

				int i = 3;
				for (int j = 0; j < cntReaded; j++)
				{
					errors[j].uTime = (uint)(_abRead[i] | (_abRead[i + 1] << 8) | (_abRead[i + 2] << 16) | (_abRead[i + 3] << 24)); i += 4;
					errors[j].uErrorCode = (ushort)(_abRead[i] | (_abRead[i + 1] << 8)); i += 2;
					errors[j].uParams = (ushort)(_abRead[i] | (_abRead[i + 1] << 8)); i += 2;
				}
			}
			else
			{
				errors = new SError[0];
				cntReaded = 0;
			}

			return result;
		}

		/// <summary>
		/// The frame is always 4 bytes long; bytes a display type does not use stay zero from the
		/// clear, and types not listed send only the type byte.
		/// </summary>
		public virtual SDD_Result SetDisplayedData(SAddress adr, DisplayType dt, byte nPingTime, ushort nLineNumber, byte nVolume, byte nDuration)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.SET_DISPLAYED_DATA;
			_abWrite[1] = (byte)dt;

			switch (dt)
			{
				case DisplayType.PingTimeSec:
					{
						_abWrite[2] = nPingTime;
						break;
					}

				case DisplayType.LineNumber:
					{
						_abWrite[2] = (byte)nLineNumber;
						_abWrite[3] = (byte)(nLineNumber >> 8);
						break;
					}

				case DisplayType.Sound:
					{
						_abWrite[2] = nVolume;
						_abWrite[3] = nDuration;

						break;
					}
			}
			_cntWrite = 4;

			return (SDD_Result)(byte)Transact(adr);
		}

		public virtual Result GetInclination(SAddress adr, out SInclination incl)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			incl = new SInclination();

			_abWrite[0] = (byte)COMMAND.GET_INCLINATION;
			_cntWrite = 1;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				// Casting to short makes these values signed; for example, bytes 0xFF 0xFF give
				// −1.
				incl.Alpha = (short)(_abRead[1] | (_abRead[2] << 8));
				incl.Beta = (short)(_abRead[3] | (_abRead[4] << 8));
				incl.AccelX = ((int)(_abRead[5] | (_abRead[6] << 8) | (_abRead[7] << 16) | (_abRead[8] << 24)));
				incl.AccelY = ((int)(_abRead[9] | (_abRead[10] << 8) | (_abRead[11] << 16) | (_abRead[12] << 24)));
				incl.AccelZ = ((int)(_abRead[13] | (_abRead[14] << 8) | (_abRead[15] << 16) | (_abRead[16] << 24)));
			}

			return (Result)b;
		}

		public virtual Result GetPowerInfo(SAddress adr, out SPowerInfo pi)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			pi = new SPowerInfo();

			// Byte 1 is a zero subcommand; the reply fields start at index 2.
			_abWrite[0] = (byte)COMMAND.GET_POWER_INFO;
			_abWrite[1] = 0;
			_cntWrite = 2;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				pi.Status = _abRead[2];
				pi.Voltage = (ushort)(_abRead[3] | (_abRead[4] << 8));
				// Current and temperature are signed 16-bit values; the other fields are unsigned.
				pi.Current = (short)(_abRead[5] | (_abRead[6] << 8));
				pi.Temp = (short)(_abRead[7] | (_abRead[8] << 8));
				pi.CurrentMah = (ushort)(_abRead[9] | (_abRead[10] << 8));
				pi.TotalMah = (ushort)(_abRead[11] | (_abRead[12] << 8));
				pi.IRes = (ushort)(_abRead[13] | (_abRead[14] << 8));
				pi.Health = (byte)(_abRead[15]);
			}

			return (Result)b;
		}

		/// <summary>
		/// Reads one heater channel; the reply fields start at index 2, after the echoed command
		/// byte and one more byte.
		/// </summary>
		public virtual H_Result GetHeaterData(SAddress adr, out SHeaterChannelData hcd, byte nChannel)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			hcd = new SHeaterChannelData();

			_abWrite[0] = (byte)COMMAND.GET_HEATER_DATA;
			_abWrite[1] = nChannel;
			_cntWrite = 2;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				hcd.iTempCurrent = (short)(_abRead[2] | (_abRead[3] << 8));
				hcd.iTempSet = (short)(_abRead[4] | (_abRead[5] << 8));
				hcd.nPWM = (ushort)(_abRead[6] | (_abRead[7] << 8));
				hcd.nRawAdc = (ushort)(_abRead[8] | (_abRead[9] << 8));
				hcd.tempControl = (ChannelControl)(_abRead[10]);
			}

			return (H_Result)b;
		}

		/// <summary>
		/// Uses the same byte offsets (2–29) that SetHeaterParam writes, so a parameter set read
		/// here can be written back unchanged.
		/// </summary>
		public virtual H_Result GetHeaterParam(SAddress adr, out SHeaterChannelParam hcp, byte nChannel)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			hcp = new SHeaterChannelParam();

			_abWrite[0] = (byte)COMMAND.GET_HEATER_PARAM;
			_abWrite[1] = nChannel;
			_cntWrite = 2;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{

				hcp.iP = (int)(_abRead[2] | (_abRead[3] << 8) | (_abRead[4] << 16) | (_abRead[5] << 24));
				hcp.iI = (int)(_abRead[6] | (_abRead[7] << 8) | (_abRead[8] << 16) | (_abRead[9] << 24));
				hcp.iD = (int)(_abRead[10] | (_abRead[11] << 8) | (_abRead[12] << 16) | (_abRead[13] << 24));
				hcp.iIWindow = (int)(_abRead[14] | (_abRead[15] << 8) | (_abRead[16] << 16) | (_abRead[17] << 24));
				hcp.nILimit = (ushort)(_abRead[18] | (_abRead[19] << 8));
				hcp.nMaxPWM = (ushort)(_abRead[20] | (_abRead[21] << 8));
				hcp.iTempOffset = (int)(_abRead[22] | (_abRead[23] << 8) | (_abRead[24] << 16) | (_abRead[25] << 24));
				hcp.iTemp = (int)(_abRead[26] | (_abRead[27] << 8) | (_abRead[28] << 16) | (_abRead[29] << 24));
			}

			return (H_Result)b;
		}

		/// <summary>
		/// Sends the channel and then the parameters at fixed little-endian offsets, 30 bytes in
		/// all.
		/// </summary>
		public virtual H_Result SetHeaterParam(SAddress adr, SHeaterChannelParam hcp, byte nChannel)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);

			_abWrite[0] = (byte)COMMAND.SET_HEATER_PARAM;
			_abWrite[1] = nChannel;

			_abWrite[2] = (byte)(hcp.iP);
			_abWrite[3] = (byte)(hcp.iP >> 8);
			_abWrite[4] = (byte)(hcp.iP >> 16);
			_abWrite[5] = (byte)(hcp.iP >> 24);

			_abWrite[6] = (byte)(hcp.iI);
			_abWrite[7] = (byte)(hcp.iI >> 8);
			_abWrite[8] = (byte)(hcp.iI >> 16);
			_abWrite[9] = (byte)(hcp.iI >> 24);

			_abWrite[10] = (byte)(hcp.iD);
			_abWrite[11] = (byte)(hcp.iD >> 8);
			_abWrite[12] = (byte)(hcp.iD >> 16);
			_abWrite[13] = (byte)(hcp.iD >> 24);

			_abWrite[14] = (byte)(hcp.iIWindow);
			_abWrite[15] = (byte)(hcp.iIWindow >> 8);
			_abWrite[16] = (byte)(hcp.iIWindow >> 16);
			_abWrite[17] = (byte)(hcp.iIWindow >> 24);

			_abWrite[18] = (byte)hcp.nILimit;
			_abWrite[19] = (byte)(hcp.nILimit >> 8);

			_abWrite[20] = (byte)hcp.nMaxPWM;
			_abWrite[21] = (byte)(hcp.nMaxPWM >> 8);

			_abWrite[22] = (byte)(hcp.iTempOffset);
			_abWrite[23] = (byte)(hcp.iTempOffset >> 8);
			_abWrite[24] = (byte)(hcp.iTempOffset >> 16);
			_abWrite[25] = (byte)(hcp.iTempOffset >> 24);

			_abWrite[26] = (byte)(hcp.iTemp);
			_abWrite[27] = (byte)(hcp.iTemp >> 8);
			_abWrite[28] = (byte)(hcp.iTemp >> 16);
			_abWrite[29] = (byte)(hcp.iTemp >> 24);
			_cntWrite = 30;

			return (H_Result)(byte)Transact(adr);
		}

		/// <summary>
		/// Four signed 32-bit little-endian values from reply bytes 2–17; all four are zero on
		/// failure.
		/// </summary>
		public virtual Result GetRawDetectorData(SAddress adr, out int iVal1, out int iVal2, out int iVal3, out int iVal4)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);

			_abWrite[0] = (byte)COMMAND.GET_RAW_DETECTOR_DATA;
			_abWrite[1] = 0;
			_cntWrite = 2;

			byte b = (byte)Transact(adr);

			if (b == 0)
			{
				iVal1 = (int)(_abRead[2] | (_abRead[3] << 8) | (_abRead[4] << 16) | (_abRead[5] << 24));
				iVal2 = (int)(_abRead[6] | (_abRead[7] << 8) | (_abRead[8] << 16) | (_abRead[9] << 24));
				iVal3 = (int)(_abRead[10] | (_abRead[11] << 8) | (_abRead[12] << 16) | (_abRead[13] << 24));
				iVal4 = (int)(_abRead[14] | (_abRead[15] << 8) | (_abRead[16] << 16) | (_abRead[17] << 24));
				return (Result)b;
			}

			iVal1 = 0;
			iVal2 = 0;
			iVal3 = 0;
			iVal4 = 0;

			return (Result)b;
		}

		/// <summary>
		/// Sends the detector type and the LED state as 1 or 0.
		/// </summary>
		public virtual DC_Result DetectorControl(SAddress adr, byte nType, bool bLedState)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);

			_abWrite[0] = (byte)COMMAND.DETECTOR_CONTROL;
			_abWrite[1] = nType;
			_abWrite[2] = (byte)(bLedState ? 1 : 0);
			_cntWrite = 3;

			return (DC_Result)(byte)Transact(adr);
		}

		public virtual H_Result HeatControl(SAddress adr, byte nChannel, ChannelControl control, short iTemp, ushort nPwm)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);

			_abWrite[0] = (byte)COMMAND.HEAT_CONTROL;
			_abWrite[1] = nChannel;
			_abWrite[2] = (byte)control;
			// The signed temperature is sent as its two's-complement low and high bytes.
			_abWrite[3] = (byte)iTemp;
			_abWrite[4] = (byte)(iTemp >> 8);
			_abWrite[5] = (byte)nPwm;
			_abWrite[6] = (byte)(nPwm >> 8);

			_cntWrite = 7;

			return (H_Result)(byte)Transact(adr);
		}

		/// <summary>
		/// Same request and reply layout as GetAssayInfo, with an added NVM type byte that makes
		/// the header 6 bytes.
		/// </summary>
		public virtual Result GetNvmInfo(SAddress adr, NvmType type, int from, int cnt, out byte[] bytesOut, out int cntReaded)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			int i = 0;

			_abWrite[i++] = (byte)COMMAND.GET_NVM_DATA;
			_abWrite[i++] = (byte)type;
			_abWrite[i++] = (byte)from;
			_abWrite[i++] = (byte)(from >> 8);
			_abWrite[i++] = (byte)cnt;
			_abWrite[i++] = (byte)(cnt >> 8);
			_cntWrite = 6;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				cntReaded = (int)(_abRead[1] | (_abRead[2] << 8));
				cntReaded = Math.Min(cntReaded, _abRead.Length - 3);
				bytesOut = new byte[cntReaded];
				Array.Copy(_abRead, 3, bytesOut, 0, cntReaded);
				return (Result)b;
			}
			else
			{
				bytesOut = new byte[0];
				cntReaded = 0;
				return (Result)b;
			}
		}

		public virtual Result GetNvmInfo(SAddress adr, NvmType type, out SNvmInfo nvmInfo)
		{
			nvmInfo = new SNvmInfo();
			byte[] _bytesOut;
			int _cntReaded = 0;
			// Reads the first 100 bytes of the chosen NVM area; Deserialize runs even on failure,
			// and then it gets an empty array.
			Result result = GetNvmInfo(adr, type, 0, 100, out _bytesOut, out _cntReaded);

			nvmInfo.Deserialize(_bytesOut);
			return result;
		}

		/// <summary>
		/// The frame is a 6-byte header followed by cnt bytes; the reply's bytes 1–2 give the count
		/// written.
		/// </summary>
		public virtual Result WriteNvm(SAddress adr, NvmType type, int from, int cnt, byte[] bytes, out int cntWritted)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			int i = 0;

			_abWrite[i++] = (byte)COMMAND.SET_NVM_DATA;
			_abWrite[i++] = (byte)type;
			_abWrite[i++] = (byte)from;
			_abWrite[i++] = (byte)(from >> 8);
			_abWrite[i++] = (byte)cnt;
			_abWrite[i++] = (byte)(cnt >> 8);
			Array.Copy(bytes, 0, _abWrite, i, cnt);
			_cntWrite = 6 + cnt;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				cntWritted = (int)(_abRead[1] | (_abRead[2] << 8));
				return (Result)b;
			}
			else
			{
				cntWritted = 0;
				return (Result)b;

			}
		}

		/// <summary>
		/// Writes the serialized data in two requests: bytes 0–44, then everything after them at
		/// offset 45. Example: 100 bytes go as 45 and then 55. The second write is skipped if the
		/// first one fails.
		/// </summary>
		public virtual Result WriteNvm(SAddress adr, NvmType type, SNvmInfo nvmInfo)
		{
			byte[] data = nvmInfo.Serialize();

			int cntResult1 = 0;
			int cntResult = 45;
			var result1 = WriteNvm(adr, type, 0, cntResult, data, out cntResult1);
			if (result1 != Result.OK)
			{
				return result1;
			}

			// A serialized array shorter than 45 bytes would make this length negative.
			byte[] bytesResult = new byte[data.Length - cntResult];
			Array.Copy(data, cntResult, bytesResult, 0, data.Length - cntResult);
			var result2 = WriteNvm(adr, type, cntResult, bytesResult.Length, bytesResult, out cntResult1);
			return result2;
		}

		/// <summary>
		/// On success, returns a signed 16-bit reason from reply bytes 2–3; on failure, reason is
		/// zero.
		/// </summary>
		public virtual Result Confirm(SAddress adr, ConfirmType ct, out short reason)
		{
			Array.Clear(_abWrite, 0, _abWrite.Length);
			_abWrite[0] = (byte)COMMAND.CONFIRM;
			_abWrite[1] = (byte)ct;
			_cntWrite = 2;

			byte b = (byte)Transact(adr);
			if (b == 0)
			{
				reason = (short)(_abRead[2] | (_abRead[3] << 8));
				return (Result)b;
			}
			else
			{
				reason = 0;
				return (Result)b;
			}
		}
	}
}
