using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

// The programs share the BaseX port and the console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// What a program printed.
    /// </summary>
    public class Output
    {
        public string Out;
        public string Err;
    }

    /// <summary>
    /// A copy of the built distribution folder and of the sample album in a temporary folder,
    /// configured by config.exe as a user does. Programs run as users start them:
    /// MONO_IOMAP=all mono folder/program.exe ...
    /// </summary>
    public sealed class Install : IDisposable
    {
        public static readonly XNamespace Upp = "http://пф.рф/УПП/2017-09-04";
        public static readonly string Root = FindRoot();
        public readonly string Dir, Bin, Album, Protocols;

        public Install(string lineNumbers = "")
        {
            Dir = Path.Combine(Path.GetTempPath(), "validator-tests", Guid.NewGuid().ToString("N"));
            Bin = Path.Combine(Dir, "bin");
            Album = Path.Combine(Dir, "album");
            Protocols = Path.Combine(Dir, "upp");
            Copy(Path.Combine(Root, "bin"), Bin);
            Copy(Path.Combine(Root, "example"), Album);
            Config(Album, Protocols, Path.Combine(Dir, "checks"), "1", lineNumbers, "", "", "", "");
        }

        public Output Config(params string[] args)
        {
            return Start("config.exe", Encoding.UTF8, args);
        }

        public Output Run(params string[] args)
        {
            return Start("validator.exe", Encoding.UTF8, args);
        }

        public Output Start(string exe, Encoding encoding, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                // Decoded as given, whatever byte order mark the program writes.
                MemoryStream stdout = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(stdout);
                p.WaitForExit();
                return new Output() { Out = encoding.GetString(stdout.ToArray()), Err = err.Result };
            }
        }

        /// <summary>
        /// A document of the sample album.
        /// </summary>
        public string Doc(string name)
        {
            return Path.Combine(Album, "Документы", name + ".xml");
        }

        /// <summary>
        /// Replaces text in a file of the album copy.
        /// </summary>
        public void Edit(string file, string from, string to)
        {
            string path = Path.Combine(Album, file);
            string text = File.ReadAllText(path);
            Assert.Contains(from, text);
            File.WriteAllText(path, text.Replace(from, to));
        }

        /// <summary>
        /// The protocols in a folder (the album's documents left out).
        /// </summary>
        public string[] ProtocolFiles(string dir = null)
        {
            return Directory.GetFiles(dir ?? Protocols, "*.xml").Where(f => !File.Exists(Path.Combine(Root, "example", "Документы", Path.GetFileName(f)))).ToArray();
        }

        /// <summary>
        /// The one protocol that the run wrote, as text.
        /// </summary>
        public string ProtocolText(string dir = null)
        {
            return File.ReadAllText(Assert.Single(ProtocolFiles(dir)), Encoding.GetEncoding(1251));
        }

        /// <summary>
        /// The one protocol that the run wrote, as XML.
        /// </summary>
        public XDocument Protocol()
        {
            return XDocument.Load(Assert.Single(ProtocolFiles()));
        }

        /// <summary>
        /// The protocol's check with this ID.
        /// </summary>
        public static XElement Check(XDocument protocol, string id)
        {
            return Assert.Single(protocol.Descendants(Upp + "Проверка"), e => (string)e.Attribute("ID") == id);
        }

        public static bool BaseXListening()
        {
            try
            {
                using (new TcpClient("localhost", 1984))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            }
            foreach (string d in Directory.GetDirectories(from))
            {
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }

    /// <summary>
    /// Tests that need a BaseX server find one running, started through validator.exe -startbasex.
    /// </summary>
    [CollectionDefinition("BaseX")]
    public class BaseXCollection : ICollectionFixture<BaseXServer>
    {
    }

    public sealed class BaseXServer : IDisposable
    {
        public BaseXServer()
        {
            using (Install i = new Install())
            {
                i.Run("-startbasex", "-s");
            }
        }

        public void Dispose()
        {
            using (Install i = new Install())
            {
                i.Run("-stopbasex", "-s");
            }
        }
    }
}
