/*
 * Builds RequestState objects whose URL carries the action path, the query arguments and the user,
 * password and add-in version. Each connection value comes from the constructor when one was
 * given, and otherwise from Config.Instance, which is read again on each use.
 */
using System;
using System.Net;
using Microsoft.Office.Interop.Outlook;

namespace TalneNix
{
    class RequestStateFactory : IRequestStateFactory
    {
        private string _Ip;
        private int _Port;
        private string _User;
        private string _Pwd;
        private string _useHttps;

        public RequestStateFactory(string ip = null, int port = -1, string user = null, string pwd = null, string useHttps = null)
        {
            _Ip = ip;
            _Port = port;
            _User = user;
            _Pwd = pwd;
            _useHttps = useHttps;
        }

        public bool useHttps
        {
            get
            {
                // When a value was passed, only the exact text "true" turns HTTPS on; any other
                // text turns it off without looking at the config.
                if (this._useHttps != null)
                {
                    return this._useHttps.Equals("true");
                }
                return Config.Instance.UseHTTPs;
            }
        }

        public string Ip
        {
            get
            {
                if (!string.IsNullOrEmpty(_Ip))
                {
                    return _Ip;
                }
                return Config.Instance.Hostname;
            }
        }

        public int Port
        {
            get
            {
                // -1 marks a port that was not given, and the configured port is used instead.
                if (_Port != -1)
                {
                    return _Port;
                }
                return Config.Instance.Port;
            }
        }

        public string User
        {
            get
            {
                // A null or empty user falls back to the configured e-mail address.
                if (_User != null && !String.Empty.Equals(_User))
                {
                    return _User;
                }
                return Config.Instance.UserEmail;
            }
        }

        public string Pwd
        {
            get
            {
                string internalKey = "ENCRYPTION_KEY_PLACEHOLDER";
                string pwd = "";

                // The configured password is decrypted even when one was passed in; if decryption
                // throws, the result stays an empty string.
                try
                {
                    pwd = Encrypt.DecryptString(Config.Instance.UserPassword, internalKey);
                }
                catch (System.Exception)
                {
                }

                if (!string.IsNullOrEmpty(_Pwd))
                {
                    return _Pwd;
                }
                return pwd;
            }
        }

        public IRequestState Create(IApiAction action, HttpArguments get, HttpArguments post = null, MailItem mail = null)
        {
            return new RequestState(new HttpWebRequestWrap((HttpWebRequest)WebRequest.Create(_BuildUrl(action.Path, get))), action, post, mail);
        }

        private string _BuildUrl(string action, HttpArguments get)
        {
            // These three values are set on the arguments before their string form is put into the
            // URL, so every request carries them.
            get["userpwd"] = Pwd;
            get["user"] = User;
            get["stoa"] = Config.Instance.AddinVersion;

            if(useHttps)
            {
                return "https://" + Ip + ":" + Port + action + "?" + get;
            }
            else
            {
                return "http://" + Ip + ":" + Port + action + "?" + get;
            }
        }
    }
}
