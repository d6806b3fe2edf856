/*
 * A Hashtable that renders as a query string. It URL-encodes each key and value, joins them with
 * "&", and follows the table's enumeration order, not insertion order. For example, sender "a b"
 * becomes "sender=a+b".
 */
using System.Collections;
using System.Linq;
using System.Web;

namespace TalneNix
{
    public class HttpArguments : Hashtable
    {

        public override string ToString()
        {
            string[] args = this.OfType<DictionaryEntry>()
                .Select(entry =>
                    HttpUtility.UrlEncode(entry.Key.ToString()) + "=" +
                    HttpUtility.UrlEncode(entry.Value.ToString())
                ).ToArray();
            return string.Join("&", args);
        }

    }
}
