// Заглушка (stubs/): стоит на месте клиента сервера BaseX для .NET, которого не отдает ни один
// реестр. Содержит только вызываемые модулем проверки члены и говорит с настоящим сервером BaseX
// (пакет Debian basex) по его протоколу поверх TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BaseXClient
{
    /// <summary>
    /// Сессия с сервером BaseX. Отказ в соединении выходит наружу как SocketException, ошибка
    /// команды - как IOException с сообщением сервера.
    /// </summary>
    public class Session
    {
        private TcpClient _client;
        private Stream _stream;

        public Session(string host, int port, string user, string password)
        {
            _client = new TcpClient(host, port);
            _stream = _client.GetStream();
            // Сервер присылает "realm:nonce", ответ - хэш md5(md5(user:realm:password) + nonce)
            string[] challenge = ReadString().Split(new char[] { ':' }, 2);
            Send(user);
            Send(Md5(Md5(user + ":" + challenge[0] + ":" + password) + challenge[1]));
            if (_stream.ReadByte() != 0)
            {
                throw new IOException("Access denied.");
            }
        }

        /// <summary>
        /// Выполняет команду и возвращает ее результат.
        /// </summary>
        public string Execute(string command)
        {
            Send(command);
            string result = ReadString();
            string info = ReadString();
            if (_stream.ReadByte() != 0)
            {
                throw new IOException(info);
            }
            return result;
        }

        /// <summary>
        /// Создает на сервере запрос XQuery.
        /// </summary>
        public Query Query(string query)
        {
            return new Query(this, Call(0, query));
        }

        public void Close()
        {
            Send("exit");
            _client.Close();
        }

        /// <summary>
        /// Отправляет код команды запроса с аргументом, читает строку ответа и флаг ошибки.
        /// </summary>
        internal string Call(byte code, string arg)
        {
            _stream.WriteByte(code);
            Send(arg);
            string result = ReadString();
            CheckStatus();
            return result;
        }

        /// <summary>
        /// Читает результаты запроса: байт типа и строку на каждый элемент, байт 0 в конце.
        /// </summary>
        internal List<string> Results(string id)
        {
            _stream.WriteByte(4);
            Send(id);
            List<string> items = new List<string>();
            while (ReadByte() != 0)
            {
                items.Add(ReadString());
            }
            CheckStatus();
            return items;
        }

        private void CheckStatus()
        {
            if (ReadByte() != 0)
            {
                throw new IOException(ReadString());
            }
        }

        private void Send(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s + "\0");
            _stream.Write(bytes, 0, bytes.Length);
        }

        private int ReadByte()
        {
            int b = _stream.ReadByte();
            if (b < 0)
            {
                throw new IOException("Соединение с сервером BaseX закрыто");
            }
            return b;
        }

        /// <summary>
        /// Строка завершается байтом 0; байты 0 и 0xFF внутри нее предваряются байтом 0xFF.
        /// </summary>
        private string ReadString()
        {
            MemoryStream ms = new MemoryStream();
            for (int b = ReadByte(); b != 0; b = ReadByte())
            {
                ms.WriteByte((byte)(b == 0xFF ? ReadByte() : b));
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(s)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Запрос XQuery на сервере; результаты забираются целиком при первом вызове More.
    /// </summary>
    public class Query
    {
        private Session _session;
        private string _id;
        private List<string> _items;
        private int _pos;

        internal Query(Session session, string id)
        {
            _session = session;
            _id = id;
        }

        public bool More()
        {
            if (_items == null)
            {
                _items = _session.Results(_id);
            }
            return _pos < _items.Count;
        }

        public string Next()
        {
            return More() ? _items[_pos++] : null;
        }

        public void Close()
        {
            _session.Call(2, _id);
        }
    }
}
