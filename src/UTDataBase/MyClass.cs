namespace WelviDex.UTDataBase
{
    /// <summary>
    /// Класс для работы с базой данных
    /// </summary>
    public class MyClass
    {
        public MyClass()
        { 
        }
    }
}
