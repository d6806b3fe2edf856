// Stand-in for the AlsaLio server's HTTP API, which cannot be had here. Written from what the
// add-in sends and reads: accounts, per-user allow and block lists, learned mails, queued
// quarantine reports and new passwords, kept in memory while it runs.
// Usage: AlsaLioServer.exe PORT address:password [address:password ...]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class AlsaLioServer
    {
        private TcpListener _Listener;

        public Dictionary<string, string> Passwords;
        private Dictionary<string, HashSet<string>> _Lists = new Dictionary<string, HashSet<string>>();
        public Dictionary<string, List<string>> Learned = new Dictionary<string, List<string>>
        {
            { "Spam", new List<string>() },
            { "Ham", new List<string>() }
        };
        public List<string> Reports = new List<string>();

        /// <summary>
        /// A server on 127.0.0.1 and the port given, or on a free one for port 0.
        /// </summary>
        public AlsaLioServer(int port, IDictionary<string, string> accounts)
        {
            Passwords = new Dictionary<string, string>(accounts);
            _Listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            var accounts = args.Skip(1).Select(x => x.Split(new[] { ':' }, 2)).ToDictionary(x => x[0], x => x[1]);
            new AlsaLioServer(int.Parse(args[0]), accounts).Start();
            Console.WriteLine("AlsaLio server stand-in on http://127.0.0.1:{0}/ for {1}", args[0], string.Join(", ", accounts.Keys));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(_Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _Listener.Stop();
        }

        /// <summary>
        /// The allow ("whitelist") or block ("blacklist") list of a user.
        /// </summary>
        public HashSet<string> List(string name, string user)
        {
            string key = name + " " + user;
            if (!_Lists.ContainsKey(key))
            {
                _Lists[key] = new HashSet<string>();
            }
            return _Lists[key];
        }

        private void _Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    _Handle(client);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Request failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Serves one HTTP request and closes the connection. A POST may come without a
        /// Content-Length (Mono's HttpWebRequest sends none for an empty body): it has no body.
        /// </summary>
        private void _Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                stream.ReadTimeout = 5000;
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = reader.ReadLine().Split(' ');
                int length = 0;
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        length = int.Parse(line.Substring(15).Trim());
                    }
                }
                char[] body = new char[length];
                reader.ReadBlock(body, 0, length);
                string[] target = request[1].Split(new[] { '?' }, 2);
                NameValueCollection query = HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : "");

                string[] answer;
                lock (this)
                {
                    answer = _Answer(target[0], query, HttpUtility.ParseQueryString(new string(body)));
                }
                Console.WriteLine("{0} {1} user={2}: {3} {4}", request[0], target[0], query["user"], answer[0], answer[2]);
                byte[] data = Encoding.UTF8.GetBytes(string.Format("<Response code=\"{0}\" status=\"{1}\"><{1}>{2}</{1}></Response>",
                    answer[0], answer[1], SecurityElement.Escape(answer[2])));
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: "
                    + data.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);
            }
        }

        private static string[] _Success(string code, string text)
        {
            return new[] { code, "success", text };
        }

        private static string[] _Error(string code, string text)
        {
            return new[] { code, "error", text };
        }

        private string[] _Answer(string path, NameValueCollection query, NameValueCollection post)
        {
            string user = query["user"] ?? "";
            if (!Passwords.ContainsKey(user))
            {
                return _Error("AUTH_INVALID_USER", "Unknown user " + user);
            }
            if (Passwords[user] != query["userpwd"])
            {
                return _Error("AUTH_INVALID_PWD", "Wrong password for " + user);
            }

            string sender = query["sender"];
            string list = path.Split('/')[1];
            switch (path)
            {
                case "/whitelist/add":
                case "/blacklist/add":
                    return List(list, user).Add(sender) ? _Success("200", sender + " added to the " + list)
                        : _Success("501", sender + " is already in the " + list);
                case "/whitelist/delete":
                case "/blacklist/delete":
                    return List(list, user).Remove(sender) ? _Success("200", sender + " removed from the " + list)
                        : _Success("502", sender + " is not in the " + list);
                case "/whitelist/check":
                    if (List("whitelist", user).Contains(sender))
                    {
                        return _Success("200", "Allow List entry exists");
                    }
                    if (List("blacklist", user).Contains(sender))
                    {
                        return _Success("200", "Block List entry exists");
                    }
                    return _Success("200", "Address is not in Allow List or Block List");
                case "/bayes/learnmail":
                    string type = post["type"] ?? "";
                    if (!Learned.ContainsKey(type) || post["mail_body"] == null)
                    {
                        return _Error("400", "A mail_body and a type of Spam or Ham are needed");
                    }
                    Learned[type].Add(post["mail_body"].Replace("%%ampersand%%", "&"));
                    return _Success("200", "Learned as " + type + ", " + Learned[type].Count + " mails held");
                case "/reporting/getreport":
                    Reports.Add(query["name"]);
                    Console.WriteLine("Quarantine report queued for {0}; the server would mail it", query["name"]);
                    return _Success("200", "Quarantine report queued for " + query["name"]);
                case "/api/auth.php":
                    if (query["method"] == "checkuser" && query["address"] == user)
                    {
                        return _Success("200", "Valid user " + user);
                    }
                    return _Error("401", "The address does not match the user");
                case "/auth/newpassword":
                    string address = query["address"] ?? "";
                    if (!Passwords.ContainsKey(address))
                    {
                        return _Error("AUTH_INVALID_USER", "Unknown address " + address);
                    }
                    Passwords[address] = Guid.NewGuid().ToString("N").Substring(0, 12);
                    Console.WriteLine("New password for {0}: {1}; the server would mail it", address, Passwords[address]);
                    return _Success("200", "A new password was sent to " + address);
            }
            return _Error("404", "Unknown path " + path);
        }
    }
}
