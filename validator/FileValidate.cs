/*
 * Handles the -f action. Parse requires a path argument that names an existing file. OnExecute
 * loads the album and creates one protocol for that file, named by its full or short name and
 * placed in the file's folder. It then runs validation and drops the database in every case.
 */
using System;

using System.IO;

namespace validator
{
    /// <summary>
    /// "-f" action: validates one XML file.
    /// </summary>
    public class FileValidate : BaseAction
    {
        private string _validatingFile;

        /// <summary>
        /// Выполняет действие
        /// </summary>
        protected override void OnExecute()
        {
            _val.LoadKAF();

            FileInfo fi = new FileInfo(_validatingFile);
            ValidateProtocol protocol = new ValidateProtocol();
            protocol.Version = _val.Version;
            protocol.XSLUPP = _val.Config.XSLUPP;
            // The protocol is added before validation, so it stays in the list even if validation
            // throws.
            _protocols.Add(protocol);
            try
            {
                protocol.AddFile(_val.FullPath ? fi.FullName : fi.Name);
                // The validated file's folder, which is where -cp puts the protocol.
                protocol.Path = fi.Directory.FullName;

                _val.ValidateProtocol = protocol;
                _val.PerfomValidation(fi.FullName);
                _val.Validate();
            }
            finally
            {
                // The database is dropped whatever the outcome.
                _val.DropDB();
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
                if (parameters.Length < 2)
                {
                    throw new Exception("Недостаточное количество параметров запуска");
                }
                if (!File.Exists(parameters[1]))
                {
                    throw new Exception("Файл " + parameters[1] + " не существует");
                }
                _validatingFile = parameters[1];

                // Two arguments were used: the flag and the path.
                return 2;
            }
            catch (Exception e)
            {
                // A failed parse switches off saving before rethrowing, so no protocol is written.
                _val.NeedSaveProtocol = false;
                throw e;
            }
        }
    }
}
