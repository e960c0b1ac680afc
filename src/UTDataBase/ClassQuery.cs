/*
 * Declares ClassQuery, which has only an empty parameterless constructor.
 */
namespace WelviDex.UTDataBase
{
    public class ClassQuery
    {
       public ClassQuery()
       {}
    }
}
