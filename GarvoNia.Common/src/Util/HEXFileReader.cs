namespace GarvoNia.Common.Util
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Linq;
	using ICSharpCode.SharpZipLib.Zip;

	/// <summary>
	/// Summary description for HEXFileReader.
	/// </summary>
	public class HEXFileReader
	{
		#region Public Properties
		
		/// <summary>
		/// Set only by a start linear address record (type 5), as a big-endian 32-bit value.
		/// </summary>
		public int StartAddress 
		{
			get 
			{ 
				return this._startAddress;
			}
		}

		/// <summary>
		/// Address that _bytes[0] maps to. Read sets it to the first non-zero address it meets;
		/// ReadXP2iFile keeps it 0.
		/// </summary>
		public int BaseAddress 
		{
			get 
			{ 
				return this._baseAddress;
			}
		}

		/// <summary>
		/// One past the highest address written so far, so MaxAddress - BaseAddress is the image
		/// length.
		/// </summary>
		public int MaxAddress
		{
			get
			{
				return this._maxAddress;
			}
		}

		public int LoadedBytes
		{
			get
			{
				return this._loadedBytes;
			}
		}

		/// <summary>
		/// Used only by GetBytes for addresses below BaseAddress. The load buffer is always padded
		/// with 0xFF.
		/// </summary>
		public byte FillByte
		{
			get { return _fillByte; }
			set { _fillByte = value; }
		}

		#endregion

		#region Private Constant

		/// <summary>
		/// Initial buffer size, and the extra room added each time a record runs past the end.
		/// </summary>
		private const int kAllocBlockSize = 65536;
		#endregion

		#region Private Instance Variable
		private int _startAddress = 0;
		private int _baseAddress = 0;
		private int _segmentAddress = 0;
		private int _currentAddress = 0;
		private byte[] _bytes = new byte[0];
		private int _loadedBytes = 0;
		private int _maxAddress = 0;
		private byte _fillByte = 0xFF;
		#endregion

		/// <summary>
		/// Values match the Intel HEX record type field. Invalid marks a line that failed the
		/// start, checksum or length check.
		/// </summary>
		private enum RecordType : int
		{
			Invalid = -1,
			DATA = 0,
			EOFR = 1, 
			ESAR = 2, 
			SSAR = 3, 
			ELAR = 4, 
			SLAR = 5
		}

		private class IntelHEXRecord
		{
			public byte[] data;
			public RecordType type = RecordType.Invalid;
			/// <summary>
			/// An invalid record keeps this 0xFFFF and leaves data null.
			/// </summary>
			public UInt16 address = 0xFFFF;
		}

		//Checking is this from input Stream we can get binary code
		private static bool IsHEXTextStream(Stream stream)
		{
			// Accepts the stream only if, within the first 256 bytes, a ':' starts a record that
			// parses with a good checksum. End of stream makes ReadByte return -1, which
			// Convert.ToChar rejects, so the result is false.
			bool ret = false;
			long origPosition = stream.Position;

			try
			{
				if ( stream.CanSeek )
					stream.Seek(0, SeekOrigin.Begin);
				string strHexCode = string.Empty;

				char chLine = Convert.ToChar(stream.ReadByte());
				int cntSymbols = 1;
						
				while ( chLine != ':' && cntSymbols < 256 )
				{
					chLine = Convert.ToChar(stream.ReadByte());
					cntSymbols++;
				}

				if ( chLine == ':' )
				{
					cntSymbols = 0;
					do 
					{
						strHexCode += chLine.ToString();
						chLine = Convert.ToChar(stream.ReadByte());
						cntSymbols++;
					} 
					while( !char.IsWhiteSpace(chLine) && (cntSymbols < 256) );
					
					if (ParseHEXRecord(strHexCode).type != RecordType.Invalid)
						ret = true;
				}
			
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
			}
			finally
			{
				if ( stream.CanSeek )
					stream.Seek(origPosition, SeekOrigin.Begin);
			}

			return ret;
		}

		//true - plain .hex text file
		public static bool IsHEXTextFile(string strFileName)
		{
			// An IOException, including file not found, is retried once after 100 ms, then the
			// result is false.
			bool ret = false;
			for (int i = 0; i < 2; i++)
				try
				{
					StreamReader fileStream = File.OpenText(strFileName);
					ret = IsHEXTextStream(fileStream.BaseStream);
					fileStream.Close();
					break;
				}
				catch (IOException)
				{
					System.Threading.Thread.Sleep(100);
				}
			return ret;
		}

		//opening first .hex entry of Zip file
		private static Stream OpenFirstHEXEntry(string strFileName, out long decompressedSize)
		{
			// Returns a stream for the first entry whose name ends in ".hex" (case-sensitive).
			// Returns null if there is none or on any error. The caller closes the stream. The
			// entry is copied to memory so the archive is closed before returning.
			decompressedSize = 0;
			Stream ret = null;

			try
			{
				using (ZipFile zFile = new ZipFile(strFileName))
				for (int zEntryIndex = 0; zEntryIndex < zFile.Count; zEntryIndex++)
				{
					ZipEntry entry = zFile[zEntryIndex];
					if (entry.IsFile && entry.CanDecompress && entry.Name.EndsWith(".hex"))
					{
						decompressedSize = entry.Size;
						MemoryStream copy = new MemoryStream();
						using (Stream entryStream = zFile.GetInputStream(zEntryIndex))
							entryStream.CopyTo(copy);
						copy.Position = 0;
						ret = copy;
						break;
					}
				}
			}
			catch (Exception)
			{
			}

			return ret;
		}
		
		//true - Zip, false - .hex
		public static bool ISHEXZipFile(string strFileName)
		{
			// True only if the zip holds a .hex entry whose content starts with a valid record.
			bool ret = false;

			try
			{				
				long decompressedSize;
				Stream stream = OpenFirstHEXEntry(strFileName, out decompressedSize);

				if (stream != null)
				{
					ret = IsHEXTextStream(stream);
					stream.Close();
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}

		public static bool IsHEXFile(string strFileName)
		{
			// The text check runs first, so a plain .hex file is never opened as a zip.
			return IsHEXTextFile(strFileName) || ISHEXZipFile(strFileName);
		}

		public bool Read(string strFileName)
		{
			return Read(strFileName, kAllocBlockSize);
		}

		public bool ReadXP2iFile(string strFileName)
		{
			return ReadXP2iFile(strFileName, kAllocBlockSize);
		}

		/// <summary>
		/// Unlike Read, the base stays 0 here, so buffer index equals absolute address. Data before
		/// the first record stays 0xFF.
		/// </summary>
		public bool ReadXP2iFile(string strFileName, int size)
		{
			bool ret = false;
			int cntReadedLines = 0;
			_baseAddress = 0;
			_currentAddress = 0;
			_segmentAddress = 0;
			_maxAddress = 0;
			_loadedBytes = 0;

			try
			{
				// Prefilling with 0xFF means any gap not covered by a record reads back as 0xFF.
				_bytes = new byte[size];
				for (int i = 0; i < size; i++)
				{
					_bytes[i] = 0xFF;
				}

				long decompressedSize = 0;
				Stream stream = null;

				// If the file is neither text nor zip, stream stays null and the StreamReader
				// constructor throws. This ends in a false return.
				if (IsHEXTextFile(strFileName))				
				{
					stream = File.OpenRead(strFileName);
					decompressedSize = stream.Length;
				}
				else if (ISHEXZipFile(strFileName))				
				{
					stream = OpenFirstHEXEntry(strFileName, out decompressedSize);
				}

				StreamReader sr = new StreamReader(stream);
				while ( !sr.EndOfStream )
				{
					string strLine = sr.ReadLine();

					if ( 0 < strLine.Length )
					{
						cntReadedLines++;
						IntelHEXRecord record = ParseHEXRecord(strLine);
						switch (record.type)
						{
							case RecordType.ESAR:
								// Segment times 16, e.g. data 0x12 0x34 gives 0x12340.
								UInt32 newSegmentAddress = (UInt32)(record.data[0] * 256 + record.data[1]) * 16;
								_currentAddress = _segmentAddress = (int)newSegmentAddress;
								break;

							case RecordType.ELAR:
								// Upper 16 address bits, e.g. data 0x00 0x01 gives 0x10000.
								UInt32 lowerWord = (UInt32)((record.data[0] << 24) + (record.data[1] << 16));
								_currentAddress = _segmentAddress = (int)lowerWord;
								break;
					
							case RecordType.SLAR:
								_startAddress = (record.data[0] << 24) + (record.data[1] << 16) + (record.data[2] << 8) + record.data[3];
								break;

							case RecordType.DATA:
								if ( (_currentAddress == 0) && (_baseAddress == 0) && (record.address != 0) )
								{
									_currentAddress = _segmentAddress + record.address;
								}

								// A record that does not follow the previous one moves the write
								// position. The gap is already 0xFF from the prefill.
								if ( _currentAddress != (_segmentAddress + record.address) )
								{
									// Pad with 0xFF to maintain in order location
									if (_currentAddress > _maxAddress)
									{
										if (_currentAddress < (_segmentAddress + record.address))
										{
											for (int i = (_currentAddress - _baseAddress); i < Math.Min( (_baseAddress - _segmentAddress + record.address), _bytes.Length ); i++)
											{
												_bytes[i] = 0xFF;
											}
										}
									}
						
									_currentAddress = _segmentAddress + record.address;
								}

								// Grows to fit the record plus one more block, e.g. a record
								// ending at offset 70000 gives 135536 bytes. The new tail is 0xFF.
								if ( (_currentAddress - _baseAddress + record.data.Length) > _bytes.Length )
								{
									int origSize = _bytes.Length;
									int newSize = (_currentAddress - _baseAddress + record.data.Length) + kAllocBlockSize;

									if (newSize > origSize)
									{
										Array.Resize<Byte>(ref _bytes, newSize);

										// Pad with 0xFF to maintain in order location
										for (int i = origSize; i < newSize; i++)
										{
											_bytes[i] = 0xFF;
										}
									}
								}

								if (_currentAddress == (_segmentAddress + record.address))
								{
									Array.Copy(record.data, 0, this._bytes, (_currentAddress - _baseAddress), record.data.Length);

									_currentAddress += record.data.Length;
									_loadedBytes += record.data.Length;
								}
									
								
								_maxAddress = Math.Max(_maxAddress, this._currentAddress);											
				
								break;

							case RecordType.EOFR:
								//eof
								ret = true;
								// Trims the buffer to exactly the loaded span.
								Array.Resize<Byte>(ref _bytes, _maxAddress - _baseAddress);
								break;
	
							// Reading continues after a bad line, and a later EOF record sets the
							// result back to true.
							case RecordType.Invalid:
								ret = false;
								break;

							default:
								break;
						}
					}
				}
				sr.Close();
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// The base becomes the first non-zero address from a data or extended address record.
		/// Buffer offsets are then address minus base.
		/// </summary>
		public bool Read(string strFileName, int size)
		{
			bool ret = false;
			int cntReadedLines = 0;
			_baseAddress = 0;
			_currentAddress = 0;
			_segmentAddress = 0;
			_maxAddress = 0;
			_loadedBytes = 0;

			try
			{
				_bytes = new byte[size];
				for (int i = 0; i < size; i++)
				{
					_bytes[i] = 0xFF;
				}

				long decompressedSize = 0;
				Stream stream = null;

				if (IsHEXTextFile(strFileName))
				{
					stream = File.OpenRead(strFileName);
					decompressedSize = stream.Length;
				}
				else if (ISHEXZipFile(strFileName))
				{
					stream = OpenFirstHEXEntry(strFileName, out decompressedSize);
				}

				StreamReader sr = new StreamReader(stream);
				while ( !sr.EndOfStream )
				{
					string strLine = sr.ReadLine();

					if ( 0 < strLine.Length )
					{
						cntReadedLines++;
						IntelHEXRecord record = ParseHEXRecord(strLine);
                        switch (record.type)
                        {
							case RecordType.DATA:
								if ( (_currentAddress == 0) && (_baseAddress == 0) && (record.address != 0) )
								{
									// E.g. a first data record at 0x0800 with no extended record
									// gives base 0x0800.
									_currentAddress = _baseAddress = _segmentAddress + record.address;
								}
						
								if ( _currentAddress != (_segmentAddress + record.address) )
								{
									// Pad with 0xFF to maintain in order location
									if (_currentAddress > _maxAddress)
									{
										if (_currentAddress < (_segmentAddress + record.address))
										{
											for (int i = (_currentAddress - _baseAddress); i < Math.Min( (_baseAddress - _segmentAddress + record.address), _bytes.Length ); i++)
											{
												_bytes[i] = 0xFF;
											}
										}
									}
						
									_currentAddress = _segmentAddress + record.address;
								}

								if ( (_currentAddress - _baseAddress + record.data.Length) > _bytes.Length )
								{
									int origSize = _bytes.Length;
									int newSize = (_currentAddress - _baseAddress + record.data.Length) + kAllocBlockSize;

									if (newSize > origSize)
									{
										Array.Resize<Byte>(ref _bytes, newSize);

										// Pad with 0xFF to maintain in order location
										for (int i = origSize; i < newSize; i++)
										{
											_bytes[i] = 0xFF;
										}
									}
								}

								if (_currentAddress == (_segmentAddress + record.address))
								{
									Array.Copy(record.data, 0, this._bytes, (_currentAddress - _baseAddress), record.data.Length);

									_currentAddress += record.data.Length;
									_loadedBytes += record.data.Length;
								}
									
								
								_maxAddress = Math.Max(_maxAddress, this._currentAddress);											
				
								break;

							case RecordType.EOFR:
								//eof
								ret = true;
								Array.Resize<Byte>(ref _bytes, _maxAddress - _baseAddress);
								break;

							case RecordType.ESAR:
								UInt32 newSegmentAddress = (UInt32)(record.data[0] * 256 + record.data[1]) * 16;
								// An extended record before any data sets the base, e.g. segment
								// 0x0800 gives base 0x8000.
								if ( (_currentAddress == 0) && (_baseAddress == 0) && (newSegmentAddress != 0) )
									_baseAddress = (int)newSegmentAddress;
								_currentAddress = _segmentAddress = (int)newSegmentAddress;
								break;

							case RecordType.Invalid:
								ret = false;
								break;

							case RecordType.ELAR:
								UInt32 lowerWord = (UInt32)((record.data[0] << 24) + (record.data[1] << 16));
								if ( (_currentAddress == 0) && (_baseAddress == 0) && (lowerWord != 0) )
									_baseAddress = (int)lowerWord;
								_currentAddress = _segmentAddress = (int)lowerWord;
								break;
					
							case RecordType.SLAR:
								_startAddress = (record.data[0] << 24) + (record.data[1] << 16) + (record.data[2] << 8) + record.data[3];
								break;

							default:
								break;
						}
					}
				}
				sr.Close();
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// All byte pairs after ':', checksum included, must sum to 0 mod 256. Eleven characters is
		/// the shortest record: ':', count, address, type, checksum. Odd-length or non-hex lines
		/// throw instead of returning Invalid.
		/// </summary>
		private static IntelHEXRecord ParseHEXRecord(string strLine)
		{
			IntelHEXRecord ret = new IntelHEXRecord();
			if ( strLine.StartsWith(":") )
			{
				byte bChecksum = 0x00;
				for (int i = 1; i < strLine.Length; i+=2)
					bChecksum += Convert.ToByte(strLine.Substring(i, 2), 16);
				if ( (bChecksum == 0x00) && (11 <= strLine.Length) )
				{
					ret.data = new byte[Convert.ToByte(strLine.Substring(1, 2), 16)];
					ret.address = Convert.ToUInt16(strLine.Substring(3, 4), 16);
					// A type byte outside 0 to 5 is cast as is and falls to the callers' default
					// case.
					ret.type = (RecordType)Convert.ToByte(strLine.Substring(7, 2), 16);
					for (int i = 0; i < ret.data.Length; i++)
					{
						ret.data[i] = Convert.ToByte(strLine.Substring(9 + i * 2, 2), 16);
					}
				}
			}

			return ret;
		}
		
		/// <summary>
		/// nStart is a buffer offset, not an address. Stops at a zero byte, nMaxLength or the end
		/// of the buffer.
		/// </summary>
		public string GetString(int nStart, int nMaxLength)
		{
			string ret = string.Empty;
			
			for (int i = nStart; (i < this._bytes.Length) && (i - nStart < nMaxLength) && (this._bytes[i] != 0); i++)
			{
				ret += ((char)this._bytes[i]).ToString();
			}

			return ret;
		}

		/// <summary>
		/// Addresses below BaseAddress get FillByte. The rest is copied only if the whole remaining
		/// range lies in the buffer, otherwise it stays zero. E.g. base 0x100, GetBytes(0xFE, 4)
		/// gives two fill bytes, then _bytes[0] and _bytes[1].
		/// </summary>
		public byte[] GetBytes(int startAddress, int numBytes)
		{
			byte[] ret = null;
			ret = new byte[numBytes];

			int destIndex = 0;
			while ( startAddress < _baseAddress && numBytes > 0 )
			{
				ret[destIndex] = FillByte;
				startAddress++;
				destIndex++;
				numBytes--;
			}

			if ( (startAddress >= _baseAddress) && (startAddress + numBytes <= _baseAddress + this._bytes.Length) )
			{
				Array.Copy(_bytes, startAddress-_baseAddress, ret, destIndex, numBytes);
			}

			return ret;
		}

		public int IndexOf(string strPattern)
		{
			return IndexOf(strPattern, 0);
		}

		public int IndexOf(string strPattern, int startIndex)
		{
			Byte[] ptrn = System.Text.Encoding.ASCII.GetBytes(strPattern);
			return IndexOf(ptrn, startIndex);
		}

		/// <summary>
		/// Returns a buffer offset, not an address. The pattern must be non-empty, and a match must
		/// start before _bytes.Length - pattern.Length.
		/// </summary>
		public int IndexOf(Byte[] pattern, int startIndex)
		{
			int ret = -1;
			if (this._bytes != null)
			{
				int loopIndex = startIndex;
				int lastPatterIndex = _bytes.Length - pattern.Length;

				while ( loopIndex >= 0 && loopIndex < lastPatterIndex )
				{
					loopIndex = Array.IndexOf(this._bytes, pattern[0], loopIndex);
					if ( (loopIndex != -1) && (loopIndex < lastPatterIndex) )
					{
						bool found = true;
						//start from pos 1 - cause we found 0
						for (int i = 1; i < pattern.Length; i++)
						{
							if (_bytes[loopIndex + i] != pattern[i])
							{
								found = false;
								// Resume one past the failed candidate, so overlapping matches are
								// still found.
								loopIndex++;
								break;
							}
						}
						if (found)
						{
							ret = loopIndex;
							break;
						}
					}
				}
			}
			
			return ret;
		}

		/// <summary>
		/// Copies the first .hex zip entry byte for byte into strTempFile, overwriting it. False if
		/// there is no entry or on error.
		/// </summary>
		public static bool ExtractHexFile(string firmwareFile, string strTempFile)
		{
			bool ret = false;
			try
			{
				long decompressedSize = 0;
				
				Stream stream = OpenFirstHEXEntry(firmwareFile, out decompressedSize);

				if (stream != null)
				{
					byte[] buf = new byte[65535];
					StreamWriter wr = new StreamWriter(strTempFile, false);
					if (wr != null)
					{
						int result = 1;
						while (result > 0)
						{
							result = stream.Read(buf, 0, buf.Length);
							if (result > 0)
							{
								wr.BaseStream.Write(buf, 0, result);
								wr.Flush();
							}
						}
						ret = true;
						wr.Close();						
						stream.Close();
					}
				}
			}
			catch (Exception ex)
			{
				ret = false;
				Trace.TraceError(ex.Message);
			}
			return ret;
		}

	}
}
