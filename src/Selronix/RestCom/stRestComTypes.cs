/*
 * Provides a WebClient with a per-request timeout, a REST connection configuration that can decode
 * its protected password, small records describing a script program and a script file, and string
 * and stream helpers that the serializer relies on.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Selronix.RestCom
{
    public class TimeoutWebClient : WebClient
    {
        public TimeSpan Timeout { get; set; }

        public TimeoutWebClient(TimeSpan aTimeout)
        {
            Timeout = aTimeout;
        }

        /// <summary>
        /// Applies Timeout to every request the client creates, in milliseconds, e.g. 30 seconds
        /// becomes 30000.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri aAddress)
        {
            WebRequest lRequest = base.GetWebRequest(aAddress);
            lRequest.Timeout = (int)Timeout.TotalMilliseconds;
            return lRequest;
        }
    }

    public class StRestConfig : IstRestConfig
    {
        public String login { get; set; }

        public String password { get; set; }

        public String hashedpassword { get; set; }

        public String host { get; set; }

        public String port { get; set; }

        // hashedpassword holds the Base64 text of the UTF-8 password protected with ProtectedData
        // for the current user, with no entropy.
        public static string Decrypt(string aHashedPassword)
        {
            // Throws if the text is not valid Base64 or if the data cannot be unprotected for the
            // current Windows user.
            byte[] lData = ProtectedData.Unprotect(Convert.FromBase64String(aHashedPassword), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(lData);
        }
    }

    public class StScriptPrgInfo
    {
        public string StartFileName { get; set; }
    }

    public class StScriptFileInfo
    {
        public string FileName { get; set; }
        public string CRC { get; set; }
        public string Date { get; set; }
        public string content { get; set; }
    }

    public static class StBaseExtensionsInter
    {
        /// <summary>
        /// Replaces only the first ordinal match, e.g. "a.b.c" with "." replaced by "-" gives
        /// "a-b.c"; with no match the text is returned unchanged.
        /// </summary>
        public static string ReplaceFirst(this string aText, string aSearch, string aReplace)
        {
            int lPos = aText.IndexOf(aSearch, StringComparison.Ordinal);
            if (lPos < 0)
                return aText;
            return aText.Substring(0, lPos) + aReplace + aText.Substring(lPos + aSearch.Length);
        }

        public static string StreamToString(this Stream aStream)
        {
            // Rewinds first, so the stream must be seekable; a stream just written to, as in
            // SerializeXML, is then read from its start.
            aStream.Position = 0;
            return new StreamReader(aStream).ReadToEnd();
        }

        public static MemoryStream StringToStream(this string aText)
        {
            // Null text yields an empty stream instead of an exception, so DeserializeXML can
            // create the stream before checking its input.
            return new MemoryStream(Encoding.UTF8.GetBytes(aText ?? ""));
        }
    }
}
