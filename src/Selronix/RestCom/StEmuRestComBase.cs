using System;
using System.IO;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;
using System.Runtime.Serialization;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Text;
using CSScriptLibrary;
using CSCOMServer;

namespace Selronix.RestCom
{
    /// <summary>
    /// Implements both REST interfaces on top of WebEmu. GetEmuRestCom shares one instance through
    /// the CSCOM system-object registry.
    /// </summary>
    public class StEmuRestComBase : IstRestComPrestiz, IstRestCom
    {
        /// <summary>
        /// Cached instance returned by GetEmuRestCom. It is filled either from the registry or by
        /// creating a new instance.
        /// </summary>
        public static IstRestComPrestiz stEmuRestCom = null;
        /// <summary>
        /// Trace threshold for LogToDebugView. It starts at 0, so default-level (100) messages are
        /// written only after SetLogLevel raises it to 100 or more.
        /// </summary>
        private int _LogLevel;
        private IstRestConfig _restCfg;
        private bool _connected;
        private bool _firstconnect;
        /// <summary>
        /// Retry guard. It is set while a failed call is being retried, so a failure inside the
        /// retry returns an error instead of retrying again.
        /// </summary>
        private bool _afterexcept;
        private WebEmu _Web;
        /// <summary>
        /// Optional handler used by throwExtException in place of throwing.
        /// </summary>
        private Action _OnErrorAction;
        /// <summary>
        /// True while a call is in progress. CheckConnection then reports success without pinging,
        /// which stops a retry check from sending a nested request.
        /// </summary>
        public bool _ProcessingCall;

        /// <summary>
        /// Stores an object under a name in the CSCOM system-object registry, so other users of
        /// that registry can find it.
        /// </summary>
        private static bool SetStSysObject(string aName, Object aObject)
        {
            return CSCOMServer.CSCOMClass.SetSystemObject(aName, aObject);
        }
        private static Object GetStSysObject(string aName)
        {
            return CSCOMServer.CSCOMClass.GetSystemObject(aName);
        }

        /// <summary>
        /// Lookup order: the cached static field, then a StEmuRestComBase registered as
        /// "stEmuRestCom". Only if neither exists is a new instance created and registered. Callers
        /// that share the registry therefore reuse one connection and one session.
        /// </summary>
        public static IstRestComPrestiz GetEmuRestCom()
        {
            if (stEmuRestCom != null)
                return stEmuRestCom;
            StEmuRestComBase xobj = GetStSysObject("stEmuRestCom") as StEmuRestComBase;
            if (xobj != null)
            {
                stEmuRestCom = xobj;
                return stEmuRestCom;
            }
            stEmuRestCom = new StEmuRestComBase();
            SetStSysObject("stEmuRestCom", stEmuRestCom);
            return stEmuRestCom;
        }

        public void SetOnExtErrorAction(Action aOnErrorAction)
        {
            _OnErrorAction = aOnErrorAction;
        }

        /// <summary>
        /// With no handler set, this throws. With a handler, the message is saved for LastError,
        /// the handler runs, and control returns to the caller, which then carries on.
        /// </summary>
        private void throwExtException(string aMsg)
        {
            if (_OnErrorAction == null)
                throw new Exception(aMsg);
            _lastexcept = aMsg;
            _OnErrorAction();
        }

        /// <summary>
        /// Clears _connected before raising the error, so only the first notification after a
        /// connected state reports the disconnection.
        /// </summary>
        private void OnSessionError()
        {
            if (_connected)
            {
                _connected = false;
                throwExtException("Serwer został rozłączony !");
            }
        }

        private string _session = string.Empty;
        private string _connstr = string.Empty;
        private string _lastexcept = string.Empty;

        public StEmuRestComBase()
        {
            _Web = new WebEmu();
        }

        /// <summary>
        /// The finalizer calls Disconnect, which sends EndSession to the server while the instance
        /// is still marked connected.
        /// </summary>
        ~StEmuRestComBase()
        {
            Disconnect();
        }

        public string LastError()
        {
            return _lastexcept;
        }

        /// <summary>
        /// For a WebException that carries a response, the server's response body is returned,
        /// because it holds the server's error text. The response is disposed after reading. Any
        /// other exception gives just its Message.
        /// </summary>
        public static string GetExceptionDetail(Exception aException)
        {
            if (aException is WebException)
            {
                WebException webEx = aException as WebException;
                if (webEx.Response != null)
                {
                    using (WebResponse response = webEx.Response)
                    {
                        Stream stream = response.GetResponseStream();
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            return aException.Message;
        }

        /// <summary>
        /// A message is traced only when its level is at or below _LogLevel. For example, with
        /// _LogLevel 50, a level-100 message is skipped and a level-10 message is written.
        /// </summary>
        public void LogToDebugView(string aMsg, int aLogLevel = 100)
        {
            if (aLogLevel <= _LogLevel)
                System.Diagnostics.Trace.WriteLine(aMsg);
        }

        /// <summary>
        /// Locking on _Web serializes all calls. Request headers and the last response headers live
        /// on that one object and would be mixed up by concurrent calls.
        /// </summary>
        public string FastCall(string aMeth, string aParam = "", bool aReconect = true)
        {
            _lastexcept = string.Empty;
            string result = "";
            lock (_Web)
            {
                result = _FastCall(aMeth, aParam, aReconect);
            }
            return result;
        }

        /// <summary>
        /// Sends a GET through DownloadString. The URL is the prefix, then the method, then the
        /// escaped parameter. For example, method "TstBaseMethods/Ping/" with parameter "a b" gives
        /// "/datasnap/rest/TstBaseMethods/Ping/a%20b". A blank parameter adds nothing.
        /// </summary>
        private string _FastCall(string aMeth, string aParam = "", bool aReconect = true)
        {
            LogToDebugView("FastCall<->" + aMeth + ": " + aParam);
            _lastexcept = string.Empty;
            _prepareConnectionParams();
            _ProcessingCall = true;
            try
            {
                string result;
                try
                {
                    string url = _connstr + aMeth;
                    if (!string.IsNullOrWhiteSpace(aParam))
                        url += Uri.EscapeDataString(aParam);
                    result = _Web.DownloadString(url);
                    LogToDebugView("Zwraca: " + result);
                    return result;
                }
                catch (Exception ex)
                {
                    // A retry happens only when reconnecting is allowed, CheckConnection succeeds
                    // and this is not already a retry. While _ProcessingCall is set,
                    // CheckConnection returns true without a ping once the instance is marked
                    // connected.
                    if (aReconect && CheckConnection(true) && !_afterexcept)
                    {
                        _afterexcept = true;
                        try
                        {
                            // Picks up any session token from the failed response before sending
                            // the request again.
                            _processSession();
                            result = _FastCall(aMeth, aParam, true);
                            LogToDebugView("Zwraca: " + result);
                            return result;
                        }
                        finally
                        {
                            _afterexcept = false;
                        }
                    }
                    // With no retry, the error is kept for LastError and returned as an
                    // error-frame string instead of being thrown.
                    _lastexcept = GetExceptionDetail(ex);
                    result = StRestComBase.ErrorFrame.getError(_lastexcept);
                    LogToDebugView("Zwraca: " + result);
                    return result;
                }
            }
            finally
            {
                _ProcessingCall = false;
                _processSession();
            }
        }

        /// <summary>
        /// The arguments are packed by SetMultiParamsToCall into one JSON body.
        /// </summary>
        public string PostCall(string aMeth, params object[] aMultiArgs)
        {
            string json = SetMultiParamsToCall(aMultiArgs);
            return PostCall(aMeth, json);
        }

        public string PostCall(string aMeth, string aJSONstr)
        {
            string result = "";
            lock (_Web)
            {
                result = _PostCall(aMeth, aJSONstr);
            }
            return result;
        }

        /// <summary>
        /// Sends the JSON body as a POST with a JSON content type. A failure retries once through
        /// the public PostCall. That call takes the _Web lock again on the same thread, which
        /// Monitor allows.
        /// </summary>
        private string _PostCall(string aMeth, string aJSONstr)
        {
            LogToDebugView("PostCall<->" + aMeth + ": " + aJSONstr);
            _lastexcept = string.Empty;
            _prepareConnectionParams();
            try
            {
                string result;
                try
                {
                    string url = _connstr + aMeth;
                    _Web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    result = _Web.UploadString(new Uri(url, UriKind.Relative), "POST", aJSONstr);
                    LogToDebugView("Zwraca: " + result);
                    return result;
                }
                catch (Exception ex)
                {
                    if (CheckConnection(true) && !_afterexcept)
                    {
                        _afterexcept = true;
                        try
                        {
                            return PostCall(aMeth, aJSONstr);
                        }
                        finally
                        {
                            _afterexcept = false;
                        }
                    }
                    _lastexcept = GetExceptionDetail(ex);
                    result = StRestComBase.ErrorFrame.getError(_lastexcept);
                    LogToDebugView("Zwraca: " + result);
                    return result;
                }
            }
            finally
            {
                _ProcessingCall = false;
                _processSession();
            }
        }

        /// <summary>
        /// Same as the four-argument overload with Accept set to "application/json".
        /// </summary>
        public string GetCallBin(string aMeth, string aJSONstr, out byte[] aOutBin)
        {
            return GetCallBin(aMeth, aJSONstr, out aOutBin, "application/json");
        }

        /// <summary>
        /// Writes the received bytes to the trace. An empty array is reported and nothing more is
        /// logged.
        /// </summary>
        private void LogOutBin(byte[] aOutBin)
        {
            LogToDebugView("Próba odczytania wyniku aOutBin");
            if (aOutBin.Length == 0)
            {
                LogToDebugView("Pusta tablica");
                return;
            }
            try
            {
                LogToDebugView("Binarnie odczytano: " + aOutBin.ToString());
            }
            catch
            {
                LogToDebugView("Tablica aOutBin: ");
                string hex = BitConverter.ToString(aOutBin);
                LogToDebugView(hex);
            }
        }

        /// <summary>
        /// The received bytes go to aOutBin only after the lock is released. Until then aOutBin is
        /// null.
        /// </summary>
        public string GetCallBin(string aMeth, string aJSONstr, out byte[] aOutBin, string aAccept)
        {
            string result = "";
            byte[] outBin = null;
            aOutBin = null;
            lock (_Web)
            {
                result = _GetCallBin(aMeth, aJSONstr, out outBin, aAccept);
            }
            aOutBin = outBin;
            return result;
        }

        /// <summary>
        /// Sends the UTF-8 bytes of the JSON body through UploadData with the chosen Accept header.
        /// The response bytes are kept in aOutBin whichever result is returned.
        /// </summary>
        private string _GetCallBin(string aMeth, string aJSONstr, out byte[] aOutBin, string aAccept)
        {
            LogToDebugView("GetCallBin<->" + aMeth + ": " + aJSONstr + " ; Accept: " + aAccept);
            _lastexcept = string.Empty;
            aOutBin = null;
            _prepareConnectionParams();
            _ProcessingCall = true;
            try
            {
                string result;
                string url = _connstr + aMeth;
                _Web.Headers[HttpRequestHeader.ContentType] = "application/json";
                _Web.Headers[HttpRequestHeader.Accept] = aAccept;
                aOutBin = _Web.UploadData(url, Encoding.UTF8.GetBytes(aJSONstr));
                // A JSON Accept type decodes the body as the result string, and "application/bin"
                // returns "" with the raw bytes in aOutBin. Any other Accept returns a fixed error
                // JSON, and the raw bytes are left in aOutBin.
                if (string.Equals(aAccept, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    result = string.Empty;
                    try
                    {
                        result = Encoding.UTF8.GetString(aOutBin);
                        LogToDebugView("Zwraca: " + result);
                    }
                    catch (Exception ex)
                    {
                        // A failed decode leaves result empty, and the raw bytes are logged
                        // instead.
                        LogToDebugView("Error: Błąd przy konwersji wyniku na UTF8 o treści: " + ex.Message);
                        LogOutBin(aOutBin);
                    }
                    return result;
                }
                if (string.Equals(aAccept, "application/bin", StringComparison.OrdinalIgnoreCase))
                    return "";
                result = "{\"Error\":\"Odpowiedź nie spełania kryteriów formatu json\"}";
                LogToDebugView("Zwraca: " + result);
                LogOutBin(aOutBin);
                return result;
            }
            catch (Exception ex)
            {
                LogToDebugView("Exception: " + ex.Message);
                if (CheckConnection(true) && !_afterexcept)
                {
                    _afterexcept = true;
                    try
                    {
                        _processSession();
                        // Waits half a second after refreshing the session before the single
                        // retry. The recursive call is guarded by _afterexcept.
                        Thread.Sleep(500);
                        return _GetCallBin(aMeth, aJSONstr, out aOutBin, aAccept);
                    }
                    finally
                    {
                        _afterexcept = false;
                    }
                }
                _lastexcept = GetExceptionDetail(ex);
                // On failure, aOutBin stays null and the caller gets an error-frame string.
                return StRestComBase.ErrorFrame.getError(_lastexcept);
            }
            finally
            {
                _ProcessingCall = false;
                _processSession();
            }
        }

        /// <summary>
        /// Returns the decoded JSON string and discards the raw bytes.
        /// </summary>
        public string GetCall(string aMeth, string aJSONstr)
        {
            byte[] outBin = null;
            return GetCallBin(aMeth, aJSONstr, out outBin);
        }

        /// <summary>
        /// Parameters are wrapped as {"_parameters":[...]}. Each argument whose type has
        /// [DataContract] is serialized on its own and then spliced in where the "&lt;$OBJECT&gt;"
        /// placeholder stands. The placeholders are replaced first to first, so the order matches
        /// the arguments. A null argument is sent as null.
        /// </summary>
        private static string SetMultiParamsToCall(object[] aMultiArgs)
        {
            // Parameter wrapping is described in the summary above.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            List<string> objects = new List<string>();
            _XParams xparams = new _XParams();
            xparams._parameters = new object[aMultiArgs.Length];
            for (int i = 0; i < aMultiArgs.Length; i++)
            {
                xparams._parameters[i] = aMultiArgs[i];
                // The null check comes first, because GetType cannot be called on null.
                bool isContract = aMultiArgs[i] != null && Attribute.IsDefined(aMultiArgs[i].GetType(), typeof(DataContractAttribute));
                if (isContract)
                {
                    object item = xparams._parameters[i];
                    objects.Add(STLittleSerialize.SerializeJSON(item));
                    xparams._parameters[i] = "<$OBJECT>";
                }
            }
            string json = STLittleSerialize.SerializeJSON(xparams);
            foreach (string obj in objects)
            {
                // The search text includes the quotes, so the quoted placeholder string is swapped
                // for the raw object JSON. This puts an object in that position, not a string.
                json = StBaseExtensionsInter.ReplaceFirst(json, "\"<$OBJECT>\"", obj);
            }
            return json;
        }

        public string GetCall(string aMeth, params object[] aMultiArgs)
        {
            string json = SetMultiParamsToCall(aMultiArgs);
            return GetCall(aMeth, json);
        }

        public Stream GetStreamCall(string aMeth, params object[] aMultiArgs)
        {
            string json = SetMultiParamsToCall(aMultiArgs);
            return GetStreamCall(aMeth, json);
        }

        /// <summary>
        /// Requests "application/bin", so a successful call returns "" with the payload in outBin.
        /// A non-blank response is the JSON path. Its value is checked for an Error field, which is
        /// raised through throwExtException, and otherwise the value is read as a JSON byte array.
        /// The method returns null when no data was obtained.
        /// </summary>
        public Stream GetStreamCall(string aMeth, string aJSONstr)
        {
            byte[] outBin = null;
            byte[] data = null;
            string response = GetCallBin(aMeth, aJSONstr, out outBin, "application/bin");
            if (!string.IsNullOrWhiteSpace(response))
            {
                string value = GetResultJSONValue(response, "");
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.Contains("Error"))
                    {
                        value = GetResultFromJSON(value, "Error");
                        throwExtException(value);
                    }
                    data = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }.Deserialize<byte[]>(value);
                }
            }
            else if (outBin != null && outBin.Length > 0)
            {
                data = outBin;
            }
            if (data == null)
                return null;
            return new MemoryStream(data);
        }

        /// <summary>
        /// When not connected, reconnecting only calls Connect, which marks the instance connected.
        /// Without reconnecting it returns false unless _firstconnect is set. When connected, it
        /// pings with aReconect false, and any Error field in the reply counts as failure.
        /// </summary>
        public bool CheckConnection(bool aDoReconnect = true)
        {
            if (!_connected)
            {
                if (aDoReconnect)
                    return Connect();
                if (!_firstconnect)
                    return false;
            }
            if (_ProcessingCall && !_firstconnect)
                return true;
            try
            {
                // FastCall takes the _Web lock again. This is allowed when the same thread already
                // holds it from an outer call.
                string response = FastCall("TstBaseMethods/Ping/", "", false);
                string error = string.Empty;
                if (response.Contains("Error"))
                    error = GetResultFromJSON(response, "Error");
                _firstconnect = false;
                return string.IsNullOrEmpty(error);
            }
            catch (Exception ex)
            {
                _lastexcept = GetExceptionDetail(ex);
                if (aDoReconnect)
                    return Connect();
                return false;
            }
        }

        private bool _processSession()
        {
            if (_Web.ResponseHeaders != null)
            {
                _Web.Headers["Authorization"] = string.Empty;
                _session = _Web.ResponseHeaders["Pragma"];
                _Web.Headers["Pragma"] = _session;
            }
            else
            {
                if (!string.IsNullOrEmpty(_Web.Headers["Pragma"]))
                    _Web.Headers["Pragma"] = "";
                _session = string.Empty;
            }
            return !string.IsNullOrWhiteSpace(_session);
        }

        public bool Connect(IstRestConfig arestCfg)
        {
            _restCfg = arestCfg;
            return Connect();
        }

        private void _prepareConnectionParams()
        {
            if (_session == null)
                _session = "";
            _Web.Headers["Pragma"] = _session;
            _connstr = "/datasnap/rest/";
        }

        /// <summary>
        /// Only marks the instance as connected. No request is sent here.
        /// </summary>
        public bool Connect()
        {
            _connected = true;
            return _connected;
        }

        public void Disconnect()
        {
            if (!_connected)
                return;
            FastCall("TstBaseMethods/EndSession/", "", true);
            _session = "";
            _Web.Headers["Pragma"] = _session;
            _connected = false;
        }

        /// <summary>
        /// Delegates to StRestComBase's parser, not to GetResultJSONValue in this class.
        /// </summary>
        public string GetResultFromJSON(string aJSON, string aValue = "")
        {
            return StRestComBase.GetResultJSONValue(aJSON, aValue);
        }

        /// <summary>
        /// Expects a JSON object at the root. A "result" array is unwrapped to its first element.
        /// For example, {"result":[{"CRC":"7"}]} with "CRC" gives "7". A string element is returned
        /// as it is, an empty key re-serializes the element, and a missing key gives "".
        /// </summary>
        public static string GetResultJSONValue(string aJSON, string aValue)
        {
            string result = "";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            dynamic obj = serializer.Deserialize<object>(aJSON);
            if (obj.ContainsKey("result"))
                obj = obj["result"][0];
            if (obj == null)
                return null;
            if (obj is string)
                return obj as string;
            if (aValue == string.Empty)
                return serializer.Serialize(obj);
            if (obj.ContainsKey(aValue))
                result = obj[aValue];
            return result;
        }

        /// <summary>
        /// Looks at StringValue, then ByteArray, then IDataReader, and the first non-empty one
        /// wins. The IDataReader value is XML loaded into a DataTable. The table is returned only
        /// when the request contains the exact text "\"DataTable\":true", and otherwise a reader
        /// over it is returned. The method returns null when none of the three is present.
        /// </summary>
        public object StRESTGet(string aJSON)
        {
            string response = GetCall("TstDotNetRESTMethods/STGet/", aJSON);
            string value = GetResultJSONValue(response, "StringValue");
            if (!string.IsNullOrEmpty(value))
                return value;
            value = GetResultJSONValue(response, "ByteArray");
            if (!string.IsNullOrEmpty(value))
            {
                byte[] bytes = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }.Deserialize<byte[]>(value);
                return bytes;
            }
            value = GetResultJSONValue(response, "IDataReader");
            if (!string.IsNullOrEmpty(value))
            {
                DataTable table = new DataTable();
                MemoryStream stream = new MemoryStream();
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(value);
                writer.Flush();
                stream.Position = 0L;
                table.ReadXml(stream);
                if (aJSON.Contains("\"DataTable\":true"))
                    return table;
                IDataReader reader = table.CreateDataReader();
                return reader;
            }
            return null;
        }

        /// <summary>
        /// The server's reply is discarded, so this returns null even on error.
        /// </summary>
        public object StRESTPut(string aJSON)
        {
            GetCall("TstDotNetRESTMethods/STPut/", aJSON);
            return null;
        }

        public Stream StRESTGetStream(string aJSON)
        {
            return GetStreamCall("TstDotNetRESTMethods/STGetStream/", aJSON);
        }

        public string GetDotNetProgram(string aProgram)
        {
            if (string.IsNullOrEmpty(aProgram))
                return "";
            // The program name goes through cleanForJSON before being placed between quotes in the
            // hand-built body.
            string response = GetCall("TstDotNetRESTMethods/STGetProgram/", "{ \"ProgramName\": \"" + STLittleSerialize.cleanForJSON(aProgram) + "\"}");
            return StRestComBase.GetResultJSONValue(response, "FileName");
        }

        /// <summary>
        /// The start file names are compared case-insensitively through ToUpper, and a mismatch
        /// returns false without sending a request. Any "true" anywhere in the reply counts as
        /// success.
        /// </summary>
        public bool CheckDotNetProgram(StScriptPrgInfo aScriptPrgInfo, string aDotNetStartFile)
        {
            if (aScriptPrgInfo.StartFileName.ToUpper() != aDotNetStartFile.ToUpper())
                return false;
            string response = GetCall("TstDotNetRESTMethods/STCheckProgram/", STLittleSerialize.SerializeJSON(aScriptPrgInfo));
            return response.Contains("true");
        }

        /// <summary>
        /// FileName comes from the argument. CRC, date and content come from the reply's CRC, DATE
        /// and Content fields.
        /// </summary>
        public StScriptFileInfo GetDotNetFile(string aFileName)
        {
            if (string.IsNullOrEmpty(aFileName))
                return null;
            string fileName = STLittleSerialize.cleanForJSON(aFileName);
            StScriptFileInfo fileInfo = new StScriptFileInfo();
            string response = GetCall("TstDotNetRESTMethods/STGetFile/", "{ \"FileName\": \"" + fileName + "\"}");
            fileInfo.FileName = aFileName;
            fileInfo.CRC = StRestComBase.GetResultJSONValue(response, "CRC");
            fileInfo.Date = StRestComBase.GetResultJSONValue(response, "DATE");
            fileInfo.content = StRestComBase.GetResultJSONValue(response, "Content");
            return fileInfo;
        }

        public string STCheckClientUpdate(string aVersion)
        {
            // The version string is sent as the body exactly as given, not wrapped in JSON.
            string response = GetCall("TstDotNetRESTMethods/STCheckClientUpdate/", aVersion);
            return StRestComBase.GetResultJSONValue(response, "result");
        }

        public Stream STGetClientUpdate(string aData)
        {
            return GetStreamCall("TstDotNetRESTMethods/STGetClientUpdate/", aData);
        }

        public void SetLogLevel(int aLogLevel)
        {
            _LogLevel = aLogLevel;
        }

        /// <summary>
        /// Custom requests are not handled here. Every call throws.
        /// </summary>
        public object DoCustom(string aRequest, object aData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Wrapper whose field name produces the "_parameters" key in SetMultiParamsToCall's
        /// output.
        /// </summary>
        [DataContract]
        private class _XParams
        {
            [DataMember]
            public object[] _parameters;
        }
    }
}
