/*
 * Gives a WebClient-like API whose calls go through the in-process CSCOMServer system interface
 * instead of the network. Each public method allocates an unmanaged buffer and passes its address,
 * as a decimal string, along with the request headers' text. GetEmuRestCall packs the command and
 * arguments into one JSON request for STGet. Afterwards a finally block parses whatever text is at
 * the buffer start into ResponseHeaders and frees the buffer. The constructor fails unless the
 * system interface exists.
 */
using System;
using System.Net;

namespace Selronix.RestCom
{
    public class WebEmu
    {
        /// <summary>
        /// Scratch size in bytes for the unmanaged header buffer. UploadData adds it on top of the
        /// input length.
        /// </summary>
        private const int _EXTBUFFSIZE = 256000;  // 256 KB

        private void copyDataToHeaders(IntPtr aBuff)
        {
            // Reads up to the first zero byte, so the zero written before each call makes an
            // untouched buffer read as empty.
            string lStr = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(aBuff);
            // With no status line, ResponseHeaders keeps its values from the previous call rather
            // than being cleared.
            if (!lStr.StartsWith("HTTP"))
            {
                return;
            }
            string[] lStrTab = lStr.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            if (ResponseHeaders == null) ResponseHeaders = new WebHeaderCollection();
            ResponseHeaders.Clear();
            foreach (string lStrIn in lStrTab)
            {
                try
                {
                    // Add accepts only "name: value" lines, so it throws on the status line and
                    // that exception is swallowed.
                    if (!string.IsNullOrWhiteSpace(lStrIn)) ResponseHeaders.Add(lStrIn);
                }
                catch {}
            }
        }

        public WebHeaderCollection Headers { get; internal set; }
        public WebHeaderCollection ResponseHeaders { get; internal set; }

        #region public METHODS - like in System.Net.WebClient

        public string DownloadString(string aCmd)
        {
            IntPtr lHeaders = System.Runtime.InteropServices.Marshal.AllocHGlobal(_EXTBUFFSIZE);
            // Terminates the buffer so stale memory is never parsed as headers.
            System.Runtime.InteropServices.Marshal.WriteByte(lHeaders, 0);
            try
            {
                return (string)GetEmuRestCall("DownloadString", new object[] { aCmd, lHeaders.ToString(), Headers.ToString() });
            }
            finally
            {
                // Runs even when the call throws, so headers are parsed and the buffer freed on
                // every path.
                copyDataToHeaders(lHeaders);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(lHeaders);
            }
        }

        public string UploadString(Uri aUri, string aMethod, string aJSONstr)
        {
            IntPtr lHeaders = System.Runtime.InteropServices.Marshal.AllocHGlobal(_EXTBUFFSIZE);
            System.Runtime.InteropServices.Marshal.WriteByte(lHeaders, 0);
            try
            {
                return (string)GetEmuRestCall("UploadString", new object[] { aUri, aMethod, aJSONstr, lHeaders.ToString(), Headers.ToString() });
            }
            finally
            {
                copyDataToHeaders(lHeaders);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(lHeaders);
            }
        }

        public byte[] UploadData(string aCmd, byte[] aInBuff)
        {
            byte[] ret;
            IntPtr lHeaders = System.Runtime.InteropServices.Marshal.AllocHGlobal(aInBuff.Length + _EXTBUFFSIZE);
            try
            {
                // Input bytes go at the buffer start, followed by a zero terminator. Header
                // parsing later reads from that same start.
                System.Runtime.InteropServices.Marshal.Copy(aInBuff, 0, lHeaders, aInBuff.Length);
                System.Runtime.InteropServices.Marshal.WriteByte(lHeaders, aInBuff.Length, 0);
                ret = (byte[])GetEmuRestCall("UploadData", new object[] { aCmd, aInBuff.Length.ToString(), lHeaders.ToString(), Headers.ToString() });
            }
            finally
            {
                copyDataToHeaders(lHeaders);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(lHeaders);
            }
            return ret;
        }

        #endregion

        
        private static bool checkInternal()
        {
            if (CSCOMServer.CSCOMClass.StSysInterface == null) throw new Exception("Nie można użyć wewnętrznego dostępu do serwisów REST w zewnętrznym trybie pracy!");
            return true;
        }

        private static object GetEmuRestCall(string aCommand, params object[] aParams)
        {
            CSCOMServer.IstSysInterface lStSysInterface = CSCOMServer.CSCOMClass.StSysInterface;
            // Returns null here, which the public methods' casts pass on as a null result.
            if (lStSysInterface == null) return null;
            string lJSONstr = "{}";
            if (aParams != null) lJSONstr = STLittleSerialize.SerializeJSON(aParams);
            lJSONstr = STLittleSerialize.cleanForJSON(lJSONstr);
            // The serialized arguments are embedded as a quoted string in the DATA field, after
            // being passed through cleanForJSON.
            object lRetVal = lStSysInterface.STGet("{\"Execute\": \"GetEmuRestCall\", \"aData\":\"" + STLittleSerialize.cleanForJSON(aCommand) + "\", \"DATA\":\"" + lJSONstr + "\"}");
            return lRetVal;
        }

        public WebEmu()
        {
            checkInternal();
            Headers = new WebHeaderCollection();
            ResponseHeaders = new WebHeaderCollection();
        }
    }
}
