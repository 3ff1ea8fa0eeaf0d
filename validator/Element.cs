using System.Collections.Generic;

namespace validator
{
    /// <summary>
    /// Элемент документа
    /// </summary>
    public class Element
    {
        private string _name;
        private string _xPath;
        private List<Element> _elems;
        private string _prefix;
        private string _value;

        /// <summary>
        /// Конструктор
        /// </summary>
        public Element()
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="name">Имя элемента</param>
        public Element(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Добавление вложенного элемента
        /// </summary>
        /// <param name="elem">Вложенный элемент</param>
        public void AddElement(Element elem)
        {
            // The child list is created only when the first child is added.
            if (_elems == null)
            {
                _elems = new List<Element>();
            }
            _elems.Add(elem);
        }

        /// <summary>
        /// Получение вложенного элемента по индексу
        /// </summary>
        /// <param name="index">Индекс</param>
        /// <returns>Элемент</returns>
        public Element GetElement(int index)
        {
            // Returns null when there are no children. An index out of range throws.
            if (_elems == null)
            {
                return null;
            }
            return _elems[index];
        }

        /// <summary>
        /// Имя элемента
        /// </summary>
        public string Name
        {
            set { _name = value; }
            get { return _name; }
        }

        /// <summary>
        /// Путь к элементу
        /// </summary>
        public string XPath
        {
            set { _xPath = value; }
            get { return _xPath; }
        }

        /// <summary>
        /// Префикс пространства имен
        /// </summary>
        public string Prefix
        {
            set { _prefix = value; }
            get { return _prefix; }
        }

        /// <summary>
        /// Список вложенных элементов
        /// </summary>
        public List<Element> Elements
        {
            // Assigning null makes GetElement return null again.
            set { _elems = value; }
            get { return _elems; }
        }

        /// <summary>
        /// Текстовое значение элемента
        /// </summary>
        public string Value
        {
            set { _value = value; }
            get { return _value; }
        }
    }
}
