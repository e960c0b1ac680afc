/*
 * Declares an internal Task class with a single ArrayList field and an empty constructor.
 */
using System.Collections;

namespace TallaRen
{
    //Одно задание обработчика
    class Task
    {
        ArrayList SubTask;

        public Task()
        {

        }
    }
}
