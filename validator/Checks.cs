using System;
using System.Collections.Generic;
using XQueryFromScript;


namespace validator
{
    /// <summary>
    /// Holds one loaded check script: its file name, variables, functions and check blocks. The
    /// dictionaries are filled through the properties below.
    /// </summary>
    public class Checks
    {
        private CheckLoader _loader;

        private Dictionary<string, string> _extVars;  //Внешние переменные
        private Dictionary<string, string> _vars;
        private Dictionary<string, string> _funcs;    //Функции
        private List<CheckBlock> _blocks;             //Блоки проверок
        private string _fName;                        //Имя файла проверок

        private Dictionary<string, string> _rootVars; //Имена переменных корневых элементов
        private Dictionary<string, string> _loadFileVars;

        /// <summary>
        /// The loader receives this instance and fills the collections exposed by the properties
        /// below.
        /// </summary>
        private CheckLoader CreateLoader()
        {
            return new CheckLoader(this);
        }

        public Checks()
        {
            // The loader is created before the collections are assigned. Anything CheckLoader's
            // constructor reads from this instance is still null at that point.
            _loader = CreateLoader();

            _extVars = new Dictionary<string, string>();
            _vars = new Dictionary<string, string>();
            _blocks = new List<CheckBlock>();
            _funcs = new Dictionary<string, string>();
            _rootVars = new Dictionary<string, string>();
            _loadFileVars = new Dictionary<string, string>();
        }

        /// <summary>
        /// Загружает сценарий проверок
        /// </summary>
        /// <param name="checkFile">Файл сценария проверок</param>
        /// <param name="incExChecks">Список включаемых и исключаемых проверок</param>
        /// <param name="isInclude">Режим загрузки проверок: из конфигурации или по значению списка</param>
        public void Load(string checkFile, Dictionary<string, string> incExChecks, bool isInclude, Config cfg, AssemblyParams assembly, EvaluationContext ctx)
        {
            try
            {
                // The file name is stored before loading, so XQueryFile already returns it even if
                // LoadChecks throws.
                _fName = checkFile;

                _loader.LoadChecks(checkFile, incExChecks, isInclude, cfg, assembly, ctx);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Список внешних переменных, используемых в проверках
        /// </summary>
        public Dictionary<string, string> ExternalVariables
        {
            get { return _extVars; }
        }

        /// <summary>
        /// Список переменных с путями к файлам проверок
        /// </summary>
        public Dictionary<string, string> LoadFileVariables
        {
            get { return _loadFileVars; }
        }

        /// <summary>
        /// Список переменных, используемых в проверках
        /// </summary>
        public Dictionary<string, string> Variables
        {
            get { return _vars; }
        }

        /// <summary>
        /// Список функций, используемых в проверках
        /// </summary>
        public Dictionary<string, string> Functions
        {
            get { return _funcs; }
            // Replaces the whole dictionary. Anyone holding the old reference keeps the old
            // contents.
            set { _funcs = value; }
        }

        /// <summary>
        /// Список блоков проверок
        /// </summary>
        public List<CheckBlock> Blocks
        {
            get { return _blocks; }
        }

        /// <summary>
        /// Файл с xquery кодом проверок
        /// </summary>
        public string XQueryFile
        {
            get { return _fName; }
        }

        /// <summary>
        /// Read-only accessor. Callers fill the dictionary itself rather than replacing it.
        /// </summary>
        public Dictionary<string, string> RootVariables { get { return _rootVars; } }
    }
}
