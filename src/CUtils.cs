/*
 * Holds small helpers shared across the program: static message hooks that pass text to delegates
 * the host assigns, integer conversions that fall back to a default, a container for plotting
 * dated values, and per-column display settings. ColWidth maps a column caption to a width, a
 * decimal precision or a numeric format string by searching the caption for marker substrings in a
 * fixed order. Its precision values can be loaded from, and written back to, an XML document with
 * a fixed node layout.
 */
using System;
using System.Collections;
using System.Windows.Forms;


namespace WelviDex
{
	public class ClassMessage
	{
		public string MessageText;
		public string SystemInfo;
		public Exception cExcept;
	}

	public class CUtils
	{
		/// <summary>
		/// These static hooks are shared by the whole program. While either one is null, the
		/// matching method below does nothing, so messages raised before the host assigns the hooks
		/// are dropped.
		/// </summary>
		public static DMessageCB MessCB;
		public static PutMessageCB PutMess;

		public static void ShowMessage(string sMess, string MessDetail, Exception pExcept)
		{
			string Spis;
			Spis = "Version: " + Environment.Version.ToString();
			if(MessCB != null)
				MessCB(sMess, MessDetail, pExcept);
		}


		public static void PutMessage(string sMess)
		{
			if(PutMess != null)
				PutMess(sMess);
		}
	}

	public class AConvert
	{
		/// <summary>
		/// Returns cDef whenever Convert.ToInt32 throws, for example on "abc" or a value beyond
		/// Int32 range. A null object converts to 0 rather than cDef, and a double is rounded, so
		/// 3.7 gives 4.
		/// </summary>
		public static int ToIntDef(Object ObjVal, int cDef)
		{
			int Res;
			try
			{
				Res = Convert.ToInt32(ObjVal);
			}
			catch
			{
				Res = cDef;
			}
			return Res;
		}

		/// <summary>
		/// Uses the same fallback as ToIntDef, so negative input such as -1 overflows and yields
		/// cDef.
		/// </summary>
		public static uint ToUIntDef(Object ObjVal, uint cDef)
		{
			uint Res;
			try
			{
				Res = Convert.ToUInt32(ObjVal);
			}
			catch
			{
				Res = cDef;
			}
			return Res;
		}
	}


	public class MyRecPoint
	{
		public DateTime		MyDate;
		public double	fx;
		public double	fy;
	}

	public class RecPlot
	{
		public string				Label;
		public ArrayList			RecPoint;

		public RecPlot()
		{
			RecPoint = new ArrayList();
		}

		/// <summary>
		/// Only the date and fy are set; fx keeps its default of 0.
		/// </summary>
		public void AddPoint(DateTime DX, double pY)
		{
			MyRecPoint M = new MyRecPoint();
			M.MyDate = DX;
			M.fy = pY;
			RecPoint.Add(M);
		}
	}

	public class ColWidth
	{
		private int	VolW = 100;
		private int	TempW = 100;
		private int	PressW = 100;
		private int	EnergyW = 100;
		private int	ErrorW = 100;
		private int	NarW = 100;
		private int	TimeW = 200;
		private int	MessW = 300;
		public int TempPrec = 1;
		public int VolPrec = 1;
		public int PressPrec = 1;
		public int MassPrec = 1;
		public int EnergyPrec = 2;
		public int HoursPrec = 0;

		/// <summary>
		/// Checks run in this order and the first hit wins, so a caption containing both "V" and
		/// "T" gets the volume width. The Latin letter checks are case-sensitive and do not match
		/// Cyrillic text, so Cyrillic words need their own checks.
		/// </summary>
		public int GetWidth(string pName)
		{
			if(pName.IndexOf("V") >= 0) 
			{
				return VolW;
			}
			else if(pName.IndexOf("T") >= 0 || pName.IndexOf("Температура") >= 0)
			{
				return TempW;
			}
			else if(pName.IndexOf("P") >= 0)
			{
				return PressW;
			}
			else if(pName.IndexOf("Q") >= 0)
			{
				return EnergyW;
			}
			else if(pName.IndexOf("Причина") >= 0)
			{
				return ErrorW;
			}
			else if(pName.IndexOf("Наработка") >= 0)
			{
				return NarW;
			}
			else if(pName.IndexOf("Дата")  >= 0)
			{
				return TimeW;
			}
			else if(pName.IndexOf("Сообщение") >= 0)
			{
				return MessW;
			}
			else 
				return 100;
		}

		/// <summary>
		/// Uses the same first-hit order as GetWidth and always returns 0. A caption that matches
		/// no branch changes nothing.
		/// </summary>
		public int SetWidth(string pName, int pWidth)
		{
			if(pName.IndexOf("V") >= 0) 
				VolW = pWidth;
			else if(pName.IndexOf("T") >= 0)
				TempW = pWidth;
			else if(pName.IndexOf("P") >= 0)
				PressW = pWidth;
			else if(pName.IndexOf("Q") >= 0)
				EnergyW = pWidth;
			else if(pName.IndexOf("Причина") >= 0)
				ErrorW = pWidth;
			else if(pName.IndexOf("Наработка") >= 0)
				NarW = pWidth;
			else if(pName.IndexOf("Дата")  >= 0)
				TimeW = pWidth;
			return 0;
		}

		public int GetPrecision(string pName)
		{
			if(pName.IndexOf("V") >= 0) 
			{
				return VolPrec;
			}
			else if(pName.IndexOf("T") >= 0)
			{
				return TempPrec;
			}
			else if(pName.IndexOf("P") >= 0)
			{
				return PressPrec;
			}
			else if(pName.IndexOf("G") >= 0)
			{
				return MassPrec;
			}
			else if(pName.IndexOf("Q") >= 0)
			{
				return EnergyPrec;
			}
			else 
				return 1;
		}

		/// <summary>
		/// Builds a custom numeric format: "0." followed by one '#' per precision digit. For
		/// example, EnergyPrec 2 gives "0.##", so 3.456 prints as 3.46 and trailing zeros are
		/// dropped.
		/// </summary>
		public string GetFormat(string pName)
		{
			if(pName.IndexOf("V") >= 0 || pName.IndexOf("Объем") >= 0) 
			{
				return "0." + new string('#',VolPrec);
			}
			else if(pName.IndexOf("T") >= 0 || pName.IndexOf("Температура") >= 0)
			{
				return "0." + new string('#',TempPrec);
			}
			else if(pName.IndexOf("P") >= 0 || pName.IndexOf("Давление") >= 0)
			{
				return "0." + new string('#',PressPrec);
			}
			else if(pName.IndexOf("G") >= 0 || pName.IndexOf("Масса") >= 0)
			{
				return "0." + new string('#',MassPrec);
			}
			else if(pName.IndexOf("Q") >= 0 || pName.IndexOf("Количество теплоты") >= 0)
			{
				return "0." + new string('#',EnergyPrec);
			}
			else if(pName.ToLower().IndexOf("наработка") >= 0)
			{
				return "0." + new string('#',HoursPrec);
			}
			else 
				return "0.#";
		}

		/// <summary>
		/// Expects the first child of the document element to hold six children, each with a text
		/// node, in the order volume, temperature, pressure, mass, energy, hours. A missing node
		/// throws, and non-numeric text makes Convert.ToInt32 throw FormatException.
		/// </summary>
		public void ReadXML(System.Xml.XmlDocument pXMLDoc)
		{
			System.Xml.XmlNode XMLNode = pXMLDoc.DocumentElement.ChildNodes[0];
			VolPrec = System.Convert.ToInt32(XMLNode.ChildNodes[0].ChildNodes[0].Value);
			TempPrec = System.Convert.ToInt32(XMLNode.ChildNodes[1].ChildNodes[0].Value);
			PressPrec = System.Convert.ToInt32(XMLNode.ChildNodes[2].ChildNodes[0].Value);
			MassPrec = System.Convert.ToInt32(XMLNode.ChildNodes[3].ChildNodes[0].Value);
			EnergyPrec = System.Convert.ToInt32(XMLNode.ChildNodes[4].ChildNodes[0].Value);
			HoursPrec = System.Convert.ToInt32(XMLNode.ChildNodes[5].ChildNodes[0].Value);
			string Name = XMLNode.Name;
		}

		/// <summary>
		/// Writes into the same six positions that ReadXML reads, so the document must already have
		/// that layout; no nodes are created.
		/// </summary>
		public void SaveXML(ref System.Xml.XmlDocument pXMLDoc)
		{
			System.Xml.XmlNode XMLNode = pXMLDoc.DocumentElement.ChildNodes[0];
			XMLNode.ChildNodes[0].ChildNodes[0].Value = VolPrec.ToString();
			XMLNode.ChildNodes[1].ChildNodes[0].Value = TempPrec.ToString();
			XMLNode.ChildNodes[2].ChildNodes[0].Value = PressPrec.ToString();
			XMLNode.ChildNodes[3].ChildNodes[0].Value = MassPrec.ToString();
			XMLNode.ChildNodes[4].ChildNodes[0].Value = EnergyPrec.ToString();
			XMLNode.ChildNodes[5].ChildNodes[0].Value = HoursPrec.ToString();
		}
	}	


}
