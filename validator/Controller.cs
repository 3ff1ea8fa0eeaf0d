using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;

namespace validator
{
    /// <summary>
    /// Контроллер. Определяет, какие действия должны быть
    /// выполнены и обеспечивает их выполнение
    /// </summary>
    public class Controller
    {
        private Dictionary<string, string> _actionList;

        /// <summary>
        /// Создает список действий
        /// </summary>
        private void CreateActionList()
        {
            // Maps a command-line switch to an action type name. Keys are compared
            // case-sensitively.
            _actionList = new Dictionary<string, string>();
            _actionList.Add("-c", "validator.Compile");
            _actionList.Add("-f", "validator.FileValidate");
            _actionList.Add("-d", "validator.DirectoryValidate");
            _actionList.Add("?", "validator.Help");
            _actionList.Add("help", "validator.Help");
            _actionList.Add("-startbasex", "validator.StartBaseX");
            _actionList.Add("-stopbasex", "validator.StopBaseX");
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public Controller()
        {
            CreateActionList();
        }

        /// <summary>
        /// Возвращает действие по режиму запуска модуля проверки
        /// </summary>
        /// <param name="mode">Значение режима запуска</param>
        /// <returns>Действие</returns>
        public BaseAction GetAction(string mode)
        {
            try
            {
                // An unknown mode returns null and does not throw. The caller must check for null.
                if (!_actionList.ContainsKey(mode))
                {
                    return null;
                }
                // Type.GetType with a name and no assembly only resolves types in this assembly or
                // mscorlib. Every action needs a public parameterless constructor.
                return (BaseAction)Activator.CreateInstance(Type.GetType(_actionList[mode]));
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                throw tie.InnerException;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
