namespace TallaRen
{
    //Класс - обработчик команд
    public class CommOrder
    {
        public CommOrder()
        {
        }

        //Добавить запрос к обработчику
        public void AddTask()
        {
        }

        //Запуск обработчика
        private void Start()
        {
        }

        //Окончание работы обработчика
        private void Finish()
        {
        }

        //Запуск задачи
        private void ProcTask()
        {
        }
    }
}
