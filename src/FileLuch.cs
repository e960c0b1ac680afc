/*
 * Reads one binary archive file front to back with a BinaryReader, so every read below must follow
 * the file's byte layout exactly. The layout is: a fixed header, a length-prefixed name per
 * parameter, a column of OLE-format timestamps, and one column of doubles per remaining parameter.
 * After that come error or flag data whose shape depends on Arch, and finally three trailing
 * strings. Results are left in the public fields and in MParam, whose first entry holds the
 * timestamps.
 */
using System;
using System.IO;
using System.Text;

namespace WelviDex
{
	/// <summary>
	/// Чтение архивного файла прибора
	/// </summary>
	internal class FileLuch
	{
		public int			tCount;
		public int			iCount;
		public int			Speed;
		public int			cCount;
		public int			ErrCount;
		public int			intlCount;
		public byte			Port;
		public byte			Arch;
		public byte			Addr;
		public byte			Syst;
		public bool			Crush;
		public bool			TypeAdapt;
		public bool			TypePrb;
		public bool			TypeLine;
		public byte[]		AParam;
		public byte[]		Temper;
		public string[]		ParamName;
		public DateTime[]	MDate;
		public LuchParam[]	MParam;
		public string		SNamePrb;
		public string		Caption;
		public string		SerNum;
		public DateTime		DateBeg;
		public DateTime		DateEnd;

		public void ReadFromFileLuch(string pFileName)
		{
			byte[] Buf;
			byte Len;
			int i, j;
			double Val;
			int Days;
			double Part;
			int Secs;

			using(FileStream FS = new FileStream(pFileName, FileMode.Open, FileAccess.Read))
			using(BinaryReader Reader = new BinaryReader(FS))
			{
				tCount = Reader.ReadInt16();
				// The stored count exceeds the number of MParam entries by 100.
				cCount = tCount - 100;
				iCount = Reader.ReadInt16();
				Port = Reader.ReadByte();
				Speed = Reader.ReadInt16();
				Arch = Reader.ReadByte();
				Addr = Reader.ReadByte();
				Crush = Reader.ReadBoolean();
				TypeAdapt = Reader.ReadBoolean();
				TypePrb = Reader.ReadBoolean();
				TypeLine = Reader.ReadBoolean();
				AParam = Reader.ReadBytes(32);
				Temper = Reader.ReadBytes(12);
				MParam = new LuchParam[cCount];
				for(i = 0; i < cCount; i++)
				{
					// Each name is a one-byte length followed by that many bytes, decoded as
					// Windows code page 1251, so a name holds at most 255 bytes.
					Len = Reader.ReadByte();
					Buf = Reader.ReadBytes(Len);
					MParam[i].ParamName = Encoding.GetEncoding(1251).GetString(Buf);
				}

				// Первый параметр - даты записей в формате OLE
				MParam[0].DValue = new DateTime[iCount];
				// Starting at the extremes lets the loop narrow them to the earliest and latest
				// record. With iCount 0, they stay at MaxValue and MinValue.
				DateBeg = DateTime.MaxValue;
				DateEnd = DateTime.MinValue;
				for(j = 0; j < iCount; j++)
				{
					// The double counts days from the OLE base date, with the fraction as part of
					// a day. For example, 45000.75 gives 45000 days plus 64800 s, which is
					// 18:00:00. Seconds are rounded to the nearest whole second.
					Val = Reader.ReadDouble();
					Days = (int)Math.Truncate(Val);
					Part = Val - Days;
					Secs = (int)Math.Round(Part * 86400d);
					MParam[0].DValue[j] = new DateTime(1899, 12, 30).AddDays(Days);
					MParam[0].DValue[j] = MParam[0].DValue[j].AddHours(Secs / 3600);
					MParam[0].DValue[j] = MParam[0].DValue[j].AddMinutes(Secs / 60 % 60);
					MParam[0].DValue[j] = MParam[0].DValue[j].AddSeconds(Secs % 60);
					if(MParam[0].DValue[j] < DateBeg)
						DateBeg = MParam[0].DValue[j];
					if(MParam[0].DValue[j] > DateEnd)
						DateEnd = MParam[0].DValue[j];
				}

				for(i = 1; i < cCount; i++)
				{
					MParam[i].ParamCode = null;
					MParam[i].MValue = new double[iCount];
					for(j = 0; j < iCount; j++)
					{
						MParam[i].MValue[j] = Reader.ReadDouble();
					}
				}

				// For Arch 26 or 27, the file carries two counted blocks: ErrCount doubles and
				// then ErrCount bytes per parameter, followed by intlCount doubles per parameter.
				// Other archives hold one flag byte per record per parameter instead.
				if(Arch == 26 || Arch == 27)
				{
					ErrCount = Reader.ReadInt16();
					for(i = 0; i < cCount; i++)
					{
						MParam[i].CrData = new double[ErrCount];
						for(j = 0; j < ErrCount; j++)
						{
							MParam[i].CrData[j] = Reader.ReadDouble();
						}
					}
					for(i = 0; i < cCount; i++)
					{
						MParam[i].CrushType = new byte[ErrCount];
						for(j = 0; j < ErrCount; j++)
						{
							MParam[i].CrushType[j] = Reader.ReadByte();
						}
					}
					intlCount = Reader.ReadInt16();
					for(i = 0; i < cCount; i++)
					{
						MParam[i].ltgData = new double[intlCount];
						for(j = 0; j < intlCount; j++)
							MParam[i].ltgData[j] = Reader.ReadDouble();
					}
				}
				else
				{
					for(i = 0; i < cCount; i++)
					{
						MParam[i].CrushType = new byte[iCount];
						for(j = 0; j < iCount; j++)
						{
							MParam[i].CrushType[j] = Reader.ReadByte();
						}
					}
				}

				// Thirty-one four-byte integers are read and discarded to reach the trailing
				// strings.
				for(i = 0; i < 31; i++)
				{
					Reader.ReadInt32();
				}

				Len = Reader.ReadByte();
				Buf = Reader.ReadBytes(Len);
				SNamePrb = Encoding.GetEncoding(1251).GetString(Buf);
				Len = Reader.ReadByte();
				Buf = Reader.ReadBytes(Len);
				Caption = Encoding.GetEncoding(1251).GetString(Buf);
				Len = Reader.ReadByte();
				Buf = Reader.ReadBytes(Len);
				SerNum = Encoding.GetEncoding(1251).GetString(Buf);
			}
		}
	}
}
