/*
 * Holds a class whose Connect, Save and Read methods do nothing.
 */
namespace TallaRen
{
    class ClassBase
    {
        public void Connect()
        {
        }

        public void Save()
        {
        }

        public void Read()
        {
        }
    }
}
