/*
 * Command-line action that checks its arguments and then runs the XQuery generation and compile
 * step in Compilator. Parse fills the three paths that OnExecute passes on, so Parse must succeed
 * first.
 */
using System;

using System.IO;

namespace validator
{
    public class Compile: BaseAction
    {
        private string _constructorPath;
        private string _scriptFile;
        private string _savePath;

        /// <summary>
        /// Выполняет действие
        /// </summary>
        protected override void OnExecute()
        {
            try
            {
                // Turns off the protocol flag on _val, because this action's output is the compile
                // report written by Compilator.
                _val.NeedSaveProtocol = false;
                Compilator.CompileXQueryFiles(_constructorPath, _scriptFile, _savePath);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Разбор параметров строки запуска
        /// </summary>
        /// <param name="parameters">Список параметров строки запуска</param>
        /// <returns>Количество использованных параметров</returns>
        protected override int Parse(string[] parameters)
        {
            try
            {
                // Reads index 1 as an existing generator folder, index 2 as an existing script
                // file and index 3 as an existing output folder; index 0 is not read here. It
                // returns 4 as the number of arguments consumed.
                if (parameters.Length < 4)
                {
                    throw new Exception("Недостаточное количество параметров запуска");
                }
                else
                {
                    if (!Directory.Exists(parameters[1]))
                    {
                        throw new Exception("Директория " + parameters[1] + " не существует");
                    }
                    if (!File.Exists(parameters[2]))
                    {
                        throw new Exception("Файл " + parameters[2] + " не существует");
                    }
                    if (!Directory.Exists(parameters[3]))
                    {
                        throw new Exception("Директория " + parameters[3] + " не существует");
                    }
                    _constructorPath = parameters[1];
                    _scriptFile = parameters[2];
                    _savePath = parameters[3];

                    return 4;
                }
            }
            catch (Exception e)
            {
                // When an argument fails its check, this also clears the protocol flag before
                // rethrowing.
                _val.NeedSaveProtocol = false;
                throw e;
            }
        }
    }
}
