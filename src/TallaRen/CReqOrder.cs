/*
 * Declares an empty internal class whose constructor does nothing.
 */
namespace TallaRen
{
    class CReqOrder
    {
        public CReqOrder()
        { 
            
        }
    }
}
