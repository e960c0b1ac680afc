/*
 * Holds a branch list as GetTree fills it: count plus paired bytes.
 */
namespace WelviDex.TallaRen
{
	public class RListData
	{
        public int DataCount;
        public byte[] DataArr;
        public byte[] DataArr2;
        public byte[] OutBuf;
	}
}
