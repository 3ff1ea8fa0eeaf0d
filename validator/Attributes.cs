using System;

namespace validator
{
	/// <summary>
	/// Набор квалифицированных имен атрибутов узлов в файлах XML-фомата
	/// </summary>
	public class Attributes
	{
        private static string _checkBlockNameAttr, _checkBlockIDAttr, _checkIDAttr, _name, _external,
            _type, _logged, _prefix, _default, _rootElement, _loadFile;

        /// <summary>
        /// Runs once before the first property read. The values are the exact Cyrillic attribute
        /// names in the album files, and XML names are case-sensitive.
        /// </summary>
        static Attributes()
        {
            _checkBlockNameAttr = "Название";
            // Block and check IDs share the name "ID" but are kept in separate fields, so one can
            // be changed without touching the other.
            _checkBlockIDAttr = "ID";
            _checkIDAttr = "ID";
            _name = "Наименование";
            _external = "Внешняя";
            _type = "Тип";
            _logged = "Протоколируемая";
            _prefix = "Префикс";
            _default = "ПоУмолчанию";
			_rootElement = "Корень";
			_loadFile = "ЗагрузитьФайл";
        }

        /// <summary>
        /// Private so the class is never instantiated; only its static properties are used.
        /// </summary>
        private Attributes()
		{
		}
		/// <summary>
		/// Атрибут блока контроля
		/// </summary>
		public static string CheckBlockName
		{
			get { return _checkBlockNameAttr; }
		}
        /// <summary>
		/// Атрибут блока контроля
		/// </summary>
		public static string CheckBlockID
		{
			get { return _checkBlockIDAttr; }
		}
        /// <summary>
        /// Атрибут контроля
        /// </summary>
        public static string CheckID
        {
            get { return _checkIDAttr; }
        }
		/// <summary>
		/// Атрибут набора правил контроля <cheсk>
		/// </summary>
		public static string Name
		{
			get { return _name; }
		}
		/// <summary>
		/// Атрибут набора правил контроля <cheсk>
		/// </summary>
		public static string External
		{
			get { return _external; }
		}
		/// <summary>
		/// Атрибут набора правил контроля <cheсk>
		/// </summary>
		public static string Type
		{
			get { return _type; }
		}
		/// <summary>
		/// Атрибут набора правил контроля <cheсk>
		/// </summary>
		public static string Logged
		{
			get { return _logged; }
		}
		/// <summary>
		/// Атрибут набора пространства имен <namespaceset>
		/// </summary>
		public static string Prefix
		{
			get { return _prefix; }
		}
		/// <summary>
		/// Атрибут набора пространства имен <namespaceset>
		/// </summary>
		public static string Default
		{
			get { return _default; }
		}
		/// <summary>
		/// Атрибут <template> в наборе шаблонов услуг
		/// </summary>
		public static string RootElement
		{
			get { return _rootElement; }
		}

				/// <summary>
		/// Атрибут <template> в наборе шаблонов услуг
		/// </summary>
		public static string LoadFile
		{
			get { return _loadFile; }
		}

		
	}
}
