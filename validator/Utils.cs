using System;
using System.Reflection;
using System.Text;

namespace validator
{
    /// <summary>
    /// Вспомогательные функции
    /// </summary>
    public class Utils
    {
        private Utils()
        {
        }

        /// <summary>
        /// Версия модуля проверки в виде Major.Minor.Build, с .Revision, если она не 0
        /// </summary>
        public static string GetVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}.{2}{3}", v.Major, v.Minor, v.Build, v.Revision == 0 ? "" : "." + v.Revision);
        }

        /// <summary>
        /// Имя базы данных BaseX по имени файла или переменной. BaseX принимает только латинские
        /// буквы и цифры, поэтому любой другой символ записывается как "_" и его шестнадцатеричный
        /// код из четырех цифр: "Тест.xml" дает "_0422_0435_0441_0442_002Exml", и разные имена
        /// не дают одного имени базы.
        /// </summary>
        public static string GetDBName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append("_" + ((int)c).ToString("X4"));
                }
            }
            return sb.ToString();
        }
    }
}
