using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace validator
{
    /// <summary>
    /// Замер времени выполнения операций модуля проверки (флаги -bm и -benchmark)
    /// </summary>
    public class Benchmark
    {
        /// <summary>
        /// Один замер: метка операции, имя измеряемого объекта и время
        /// </summary>
        private class Measure
        {
            public string Name;
            public string Label;
            public Stopwatch Watch;
        }

        private static bool _isRun = false;
        private static List<Measure> _measures = new List<Measure>();

        private Benchmark()
        {
        }

        /// <summary>
        /// Выполнять ли замеры; пока false, Start и Stop ничего не делают
        /// </summary>
        public static bool IsRun
        {
            get { return _isRun; }
            set { _isRun = value; }
        }

        /// <summary>
        /// Начинает замер и возвращает его идентификатор для Stop
        /// </summary>
        /// <param name="name">Имя измеряемого объекта</param>
        /// <param name="label">Метка операции</param>
        public static long Start(string name, string label)
        {
            if (!_isRun)
            {
                return 0;
            }
            lock (_measures)
            {
                _measures.Add(new Measure() { Name = name, Label = label, Watch = Stopwatch.StartNew() });
                return _measures.Count;
            }
        }

        /// <summary>
        /// Заканчивает замер, начатый Start
        /// </summary>
        public static void Stop(long id, string label)
        {
            if (!_isRun || id <= 0)
            {
                return;
            }
            lock (_measures)
            {
                _measures[(int)id - 1].Watch.Stop();
            }
        }

        /// <summary>
        /// Результат замеров: кратко - число и общее время по каждой метке, иначе - строка на каждый замер
        /// </summary>
        /// <param name="brief">Краткий результат</param>
        /// <param name="withNames">Выводить имена измеряемых объектов</param>
        public static string GetResult(bool brief, bool withNames)
        {
            StringBuilder sb = new StringBuilder();
            lock (_measures)
            {
                // Незаконченные замеры (операция завершилась ошибкой) не выводятся
                List<Measure> done = _measures.Where(m => !m.Watch.IsRunning).ToList();
                if (brief)
                {
                    foreach (var g in done.GroupBy(m => m.Label))
                    {
                        sb.AppendLine(string.Format("{0}: количество {1}, всего {2} мс", g.Key, g.Count(), g.Sum(m => m.Watch.ElapsedMilliseconds)));
                    }
                }
                else
                {
                    foreach (Measure m in done)
                    {
                        sb.AppendLine(string.Format("{0}{1}: {2} мс", m.Label, withNames && m.Name != "" ? " (" + m.Name + ")" : "", m.Watch.ElapsedMilliseconds));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Сохраняет полный результат с именами в файл Benchmark.txt в каталоге path, при пустом path - рядом с модулем проверки
        /// </summary>
        public static void Save(string path)
        {
            File.WriteAllText(Path.Combine(path == "" ? Consts.ValidatorDirectory : path, "Benchmark.txt"), GetResult(false, true), Encoding.UTF8);
        }
    }
}
