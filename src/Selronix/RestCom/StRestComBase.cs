using CSCOMServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;

namespace Selronix.RestCom
{
  /// <summary>
  /// Both interfaces are served by one instance, which owns the web client, session token,
  /// configuration and keep-alive timer.
  /// </summary>
  public class StRestComBase
    : IstRestComPrestiz, IstRestCom
  {
    /// <summary>
    /// Cached result of GetRestCom; once set, later calls return it without consulting the system
    /// object registry.
    /// </summary>
    public static IstRestComPrestiz stRestCom;
    #region srvrcheck
    /// <summary>
    /// Wraps an error message so call failures reach callers in the same JSON shape as server
    /// replies.
    /// </summary>
    public class ErrorFrame
    {
      public string Error { get; set; }
      public static string getError(string aError)
      {
        return STLittleSerialize.SerializeJSON(new ErrorFrame() { Error = aError });
      }
    }
    /// <summary>
    /// Keep-alive ping period in milliseconds (60 000, one minute); OnTimedEvent reapplies it to
    /// the timer on every tick.
    /// </summary>
    public static int AutoServerCheckTimeOut = 60 * 1000;

    static private bool SetStSysObject(string aName, object aObject)
    {
      return CSCOMClass.SetSystemObject(aName, aObject);
    }

    static private object GetStSysObject(string aName)
    {
      return CSCOMClass.GetSystemObject(aName);
    }

    public static TimeoutWebClient GetWebCl()
    {
      return (GetRestCom() as StRestComBase)._Web;
    }

    public static TimeSpan GetTimeOut()
    {
      return (GetRestCom() as StRestComBase)._Web.Timeout;
    }

    /// <summary>
    /// Any timeout under ten seconds is replaced by 100 seconds: 5 s becomes 100 s, while 30 s is
    /// kept as given.
    /// </summary>
    public static void SetTimeOut(TimeSpan aTime)
    {
      if (aTime.TotalSeconds < 10)
        (GetRestCom() as StRestComBase)._Web.Timeout = TimeSpan.FromSeconds(100);
      else
        (GetRestCom() as StRestComBase)._Web.Timeout = aTime;
    }

    /// <summary>
    /// Looks in the static cache first, then in the system object registry under "stRestCom", and
    /// only then creates a new instance and registers it so later lookups find it.
    /// </summary>
    public static IstRestComPrestiz GetRestCom()
    {
      if (stRestCom != null)
        return stRestCom;
      object lRestObject = GetStSysObject("stRestCom");
      if (lRestObject is StRestComBase)
      {
        stRestCom = (lRestObject as StRestComBase);
        return stRestCom;
      }
      stRestCom = new StRestComBase();
      SetStSysObject("stRestCom", stRestCom);
      return stRestCom;
    }

    IstRestConfig _restCfg;
    bool _connected = false;
    /// <summary>
    /// True only while Connect runs, so that CheckConnection still pings even though _connected is
    /// not yet set.
    /// </summary>
    bool _firstconnect = false;
    /// <summary>
    /// Set while a failed call is being retried; a failure inside that retry then returns an error
    /// instead of retrying again.
    /// </summary>
    bool _afterexcept = false;
    string _session = string.Empty;
    string _connstr = string.Empty;
    string _lastexcept = string.Empty;
    TimeoutWebClient _Web = null;
    System.Timers.Timer _AliveTimer = null;
    Action _OnErrorAction = null;

    /// <summary>
    /// The timer is created disabled and non-repeating; only Connect and the call wrappers switch
    /// it on, and each tick decides whether it runs again.
    /// </summary>
    public StRestComBase()
    {
      _Web = new TimeoutWebClient(TimeSpan.FromSeconds(100));
      _MainThread = Thread.CurrentThread;
      _AliveTimer = new System.Timers.Timer(AutoServerCheckTimeOut);
      _AliveTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
      _AliveTimer.AutoReset = false;
      _AliveTimer.Enabled = false;
    }

    /// <summary>
    /// The finalizer ends the server session through Disconnect, which sends a request only when
    /// connected.
    /// </summary>
    ~StRestComBase()
    {
      Disconnect();
    }

    /// <summary>
    /// Once set, call failures are stored for LastError and this action is invoked instead of
    /// throwing.
    /// </summary>
    public void SetOnExtErrorAction(Action aOnErrorAction)
    {
      _OnErrorAction = aOnErrorAction;
    }

    void throwExtException(string aMsg)
    {
      if (_OnErrorAction == null)
        throw new Exception(aMsg);
      _lastexcept = aMsg;
      _OnErrorAction();
    }

    /// <summary>
    /// _connected is cleared before reporting, so a lost session is reported only once until
    /// Connect succeeds again.
    /// </summary>
    void OnSessionError()
    {
      if (_connected)
      {
        _connected = false;
        throwExtException("Serwer został rozłączony !");
      }
    }
    /// <summary>
    /// Static flag that makes a tick return at once while another tick's check is still running.
    /// </summary>
    public static bool wTLock = false;
    Thread _MainThread = null;
    public bool _ProcessingCall;
    /// <summary>
    /// Pings without reconnecting; on failure it waits 10 s and tries again with reconnect. If that
    /// also fails, the loss is reported on a thread-pool thread, where any exception becomes
    /// LastError. The timer is re-enabled only after a good check, so pinging stops after a
    /// failure.
    /// </summary>
    private void OnTimedEvent(Object source, ElapsedEventArgs e)
    {
      if (wTLock)
        return;
      wTLock = true;
      bool lConnectResult;
      try
      {
        _AliveTimer.Enabled = false;
        _AliveTimer.Interval = AutoServerCheckTimeOut;
        lConnectResult = CheckConnection(false);
        try
        {
          if (!lConnectResult)
          {
            Thread.Sleep(10 * 1000);
            lConnectResult = CheckConnection(true);
            if (!lConnectResult)
            {
              ThreadPool.QueueUserWorkItem(_ =>
              {
                try
                {
                  OnSessionError();
                }
                catch (Exception ex)
                {
                  _lastexcept = ex.Message;
                }
              });
            }
          }
        }
        finally
        {
          _AliveTimer.Enabled = lConnectResult;
        }
      }
      finally
      {
        wTLock = false;
      }
    }
    #endregion

    /// <summary>
    /// Subclasses can return their own configuration type; LoadCfg deserializes the file into the
    /// runtime type of this instance.
    /// </summary>
    public virtual IstRestConfig ConfigInstanceCreator()
    {
      return new StRestConfig();
    }

    /// <summary>
    /// For an entry assembly at C:\app\Tool.exe this yields "Tool.json", a bare name that resolves
    /// against the current directory; returns null when there is no entry assembly.
    /// </summary>
    protected String GetDefName()
    {
      Assembly lAsmbl = Assembly.GetEntryAssembly();
      if (lAsmbl == null)
        return null;
      string filename = Path.GetFileNameWithoutExtension(lAsmbl.Location) + ".json";
      return filename;
    }

    /// <summary>
    /// Blank file name means the default JSON file, and a null object means the current
    /// configuration.
    /// </summary>
    public void SaveCfg(string aCfgFile = "", object aSavedObject = null)
    {
      string filename = aCfgFile;
      if (string.IsNullOrWhiteSpace(filename))
        filename = GetDefName();
      object lSavedObject = aSavedObject;
      if (lSavedObject == null)
        lSavedObject = _restCfg;
      string strJSON = STLittleSerialize.SerializeJSON(lSavedObject);

      File.WriteAllText(filename, strJSON);

    }

    /// <summary>
    /// When the file is missing, the current configuration is returned unchanged, which may be
    /// null.
    /// </summary>
    public object LoadCfg(string aCfgFile = "")
    {
      string filename = aCfgFile;
      if (string.IsNullOrWhiteSpace(filename))
        filename = GetDefName();
      if (File.Exists(filename))
      {
        string data = File.ReadAllText(filename);
        object restcfgCreated = ConfigInstanceCreator();
        if (restcfgCreated == null)
          _restCfg = data.DeserializeJSON<StRestConfig>();
        else
          _restCfg = data.DeserializeJSON(restcfgCreated.GetType()) as IstRestConfig;
      }

      return _restCfg;
    }

    /// <summary>
    /// Does nothing once a configuration exists. Without an entry assembly it uses defaults.
    /// Otherwise it loads the default file, or creates and writes one with defaults when none
    /// exists. Load and save errors are swallowed, and the final check guarantees a non-null
    /// configuration.
    /// </summary>
    protected void ReadAndPrepareCfg()
    {
      if (_restCfg != null)
        return;

      string filename = string.Empty;

      Assembly lAsmbl = Assembly.GetEntryAssembly();
      if (lAsmbl == null)
      {
        if (_restCfg == null)
          _restCfg = ConfigInstanceCreator();
        return;
      }

      filename = GetDefName();
      if (File.Exists(filename))
      {
        try
        {
          LoadCfg(filename);
        }
        catch
        {
        }

      }
      else
      {
        // if no config file create new one with blank default login
        try
        {
          _restCfg = ConfigInstanceCreator();
          SaveCfg();
        }
        catch
        {

        }
      }

      if (_restCfg == null)
        _restCfg = ConfigInstanceCreator();
    }

    public string LastError()
    {
      return _lastexcept;
    }

    /// <summary>
    /// For an HTTP error that carries a response, the server's response body is preferred over the
    /// exception message; the response is disposed after reading.
    /// </summary>
    public static string GetExceptionDetail(Exception e)
    {
      if (e is WebException)
      {
        WebException lWebEx = e as WebException;
        if (lWebEx.Response != null)
        {
          using (WebResponse resp = lWebEx.Response)
          {
            Stream lStream = resp.GetResponseStream();
            using (StreamReader reader = new StreamReader(lStream))
            {
              return reader.ReadToEnd();
            }
          }
        }
      }
      return e.Message;
    }

    /// <summary>
    /// Starts at 0, so the level-100 messages used throughout stay silent until SetLogLevel is
    /// given 100 or more.
    /// </summary>
    int _LogLevel;

    public void LogToDebugView(string aMsg, int aLogLevel = 100)
    {
      if (aLogLevel <= _LogLevel)
        System.Diagnostics.Trace.WriteLine(aMsg);
    }

    /// <summary>
    /// The lock on _Web serializes all calls on this instance. It is re-entrant, so retries and the
    /// ping inside CheckConnection can call back in on the same thread.
    /// </summary>
    public string FastCall(string aMeth, string aParam = "", bool aReconect = true)
    {
      string lResult = "";
      lock (_Web)
      {
        lResult = _FastCall(aMeth, aParam, aReconect);
      }
      return lResult;
    }

    string _FastCall(string aMeth, string aParam = "", bool aReconect = true)
    {
      LogToDebugView("FastCall<->" + aMeth + ": " + aParam, 100);

      WaitUntilCheckConnection();
      _lastexcept = string.Empty;
      // Timer state is saved and restored in finally, so a call neither switches keep-alive on nor
      // leaves it off.
      bool lTimerEnabled = _AliveTimer.Enabled;
      _prepareConnectionParams();
      _ProcessingCall = true;
      try
      {
        string s = _connstr + aMeth;
        if (!string.IsNullOrWhiteSpace(aParam))
          s = s + Uri.EscapeDataString(aParam);

        string lResult = _Web.DownloadString(s);
        LogToDebugView("Zwraca: " + lResult, 100);
        return lResult;
      }
      catch (Exception e)
      {
        // Retries once, only when retry is allowed, the connection check (with reconnect) succeeds
        // and no retry is already running.
        if (aReconect && CheckConnection(true) && !(_afterexcept))
        {
          _afterexcept = true;
          try
          {
            // Picks up the session token from the last response before the request is repeated.
            _processSession();
            string lResult = _FastCall(aMeth, aParam, true);
            LogToDebugView("Zwraca: " + lResult, 100);
            return lResult;
          }
          finally
          {
            _afterexcept = false;
          }
        }

        // Final failure: the detail is kept for LastError and returned wrapped as error JSON.
        _lastexcept = GetExceptionDetail(e);
        {
          string lResult = ErrorFrame.getError(_lastexcept);
          LogToDebugView("Zwraca: " + lResult, 100);
          return lResult;
        }

      }
      finally
      {
        _AliveTimer.Enabled = lTimerEnabled;
        _ProcessingCall = false;
        // Runs after every attempt; a response without headers clears the session token.
        _processSession();
      }

    }

    /// <summary>
    /// Packs the arguments into the _parameters JSON body before posting.
    /// </summary>
    public string PostCall(string aMeth, params object[] aMultiArgs)
    {
      string lParam = SetMultiParamsToCall(aMultiArgs);
      return PostCall(aMeth, lParam);
    }

    public string PostCall(string aMeth, string aJSONstr)
    {
      string lResult = "";
      lock (_Web)
      {
        lResult = _PostCall(aMeth, aJSONstr);
      }
      return lResult;
    }

    /// <summary>
    /// Same flow as _FastCall but sends the JSON as a UTF-8 POST body. The retry here does not
    /// depend on a caller flag and does not refresh the session first.
    /// </summary>
    string _PostCall(string aMeth, string aJSONstr)
    {
      LogToDebugView("PostCall<->" + aMeth + ": " + aJSONstr, 100);

      WaitUntilCheckConnection();
      _lastexcept = string.Empty;
      bool lTimerEnabled = _AliveTimer.Enabled;
      _prepareConnectionParams();
      _ProcessingCall = true;
      try
      {
        string s = _connstr + aMeth;
        // The header stays on the shared client, so it also applies to later requests.
        _Web.Headers[HttpRequestHeader.ContentType] = "application/json";
        Byte[] lResult = _Web.UploadData(new Uri(s), "POST", Encoding.UTF8.GetBytes(aJSONstr));
        string strRes = Encoding.UTF8.GetString(lResult);
        LogToDebugView("Zwraca: " + strRes, 100);
        return strRes;
      }
      catch (Exception e)
      {
        if (CheckConnection(true) && !(_afterexcept))
        {
          _afterexcept = true;
          try
          {
            return _PostCall(aMeth, aJSONstr);
          }
          finally
          {
            _afterexcept = false;
          }
        }

        _lastexcept = GetExceptionDetail(e);
        {
          string strRes = ErrorFrame.getError(_lastexcept);
          LogToDebugView("Zwraca: " + strRes, 100);
          return strRes;
        }

      }
      finally
      {
        _AliveTimer.Enabled = lTimerEnabled;
        _ProcessingCall = false;
        _processSession();
      }
    }

    /// <summary>
    /// Polls every 100 ms for up to 50 rounds, about five seconds, and returns false if the client
    /// is still busy after that.
    /// </summary>
    public bool WaitUntilCheckConnection()
    {
      if (!_Web.IsBusy)
        return true;

      LogToDebugView("Warning: Wykryto blokadę z CheckConnection. Oczekiwanie na zakończenie CheckConnection.", 100);
      int lCount = 0;
      while (_Web.IsBusy)
      {
        Thread.Sleep(100);
        lCount++;
        if (lCount >= 50)
        {
          LogToDebugView("Error: Przekroczono czas oczekiwania na wykonanie CheckConnection.", 100);
          return false;
        }
      }

      LogToDebugView("Warning: CheckConnection zakończył działanie i zwolnił blokadę.", 100);
      return true;
    }

    public string GetCallBin(string aMeth, string aJSONstr, out byte[] aOutBin)
    {
      return GetCallBin(aMeth, aJSONstr, out aOutBin, "application/json");
    }

    /// <summary>
    /// Logs the response bytes; if ToString throws, it falls back to a hyphenated hex dump such as
    /// 01-FF.
    /// </summary>
    void LogOutBin(byte[] aOutBin)
    {
      LogToDebugView("Próba odczytania wyniku aOutBin", 100);
      if (aOutBin.Length == 0)
      {
        LogToDebugView("Pusta tablica", 100);
        return;
      }

      try
      {
        LogToDebugView("Binarnie odczytano: " + aOutBin.ToString(), 100);
      }
      catch
      {
        LogToDebugView("Tablica aOutBin: ", 100);
        string binaryStr = BitConverter.ToString(aOutBin);
        LogToDebugView(binaryStr, 100);
      }
    }

    /// <summary>
    /// The bytes are copied to the out parameter only after the lock is released.
    /// </summary>
    public string GetCallBin(string aMeth, string aJSONstr, out byte[] aOutBin, string aAccept)
    {
      string lResult = "";
      Byte[] lOutBin = null;
      aOutBin = null;
      lock (_Web)
      {
        lResult = _GetCallBin(aMeth, aJSONstr, out lOutBin, aAccept);
      }
      aOutBin = lOutBin;
      return lResult;
    }


    /// <summary>
    /// The Accept value decides the result. With application/json the UTF-8 text is returned. With
    /// application/bin an empty string is returned and the bytes stay in aOutBin. Any other value
    /// returns a fixed error JSON. Failures retry once after a 500 ms pause and otherwise return
    /// error JSON with aOutBin left null.
    /// </summary>
    string _GetCallBin(string aMeth, string aJSONstr, out byte[] aOutBin, string aAccept)
    {
      LogToDebugView("GetCallBin<->" + aMeth + ": " + aJSONstr + " ; Accept: " + aAccept, 100);

      WaitUntilCheckConnection();
      _lastexcept = string.Empty;
      aOutBin = null;
      bool lTimerEnabled = _AliveTimer.Enabled;
      _prepareConnectionParams();
      _ProcessingCall = true;
      try
      {
        string s = _connstr + aMeth;
        _Web.Headers[HttpRequestHeader.ContentType] = "application/json";
        _Web.Headers[HttpRequestHeader.Accept] = aAccept;
        // UploadData without a method name sends the body as a POST.
        aOutBin = _Web.UploadData(s, Encoding.UTF8.GetBytes(aJSONstr));

        if (string.Equals(aAccept, "application/json", StringComparison.OrdinalIgnoreCase))
        {
          string strRes = string.Empty;
          try
          {
            strRes = Encoding.UTF8.GetString(aOutBin);
            LogToDebugView("Zwraca: " + strRes, 100);
          }
          catch (Exception e)
          {
            LogToDebugView("Error: Błąd przy konwersji wyniku na UTF8 o treści: " + e.Message, 100);
            LogOutBin(aOutBin);
          }
          return strRes;
        }
        else if (string.Equals(aAccept, "application/bin", StringComparison.OrdinalIgnoreCase))
        {
          return "";
        }
        else
        {
          string strRes = "{\"Error\":\"Odpowiedź nie spełania kryteriów formatu json\"}";
          LogToDebugView("Zwraca: " + strRes, 100);
          LogOutBin(aOutBin);
          return strRes;
        }
      }
      catch (Exception e)
      {
        LogToDebugView("Exception: " + e.Message, 100);
        if (CheckConnection(true) && !(_afterexcept))
        {
          _afterexcept = true;
          try
          {
            _processSession();
            Thread.Sleep(500);
            return _GetCallBin(aMeth, aJSONstr, out aOutBin, aAccept);
          }
          finally
          {
            _afterexcept = false;
          }
        }

        _lastexcept = GetExceptionDetail(e);
        {
          string strRes = ErrorFrame.getError(_lastexcept);
          return strRes;
        }

      }
      finally
      {
        _ProcessingCall = false;
        _AliveTimer.Enabled = lTimerEnabled;
        _processSession();
      }
    }

    /// <summary>
    /// Uses the JSON Accept, so the reply comes back as text and the raw bytes are discarded.
    /// </summary>
    public string GetCall(string aMeth, string aJSONstr)
    {
      Byte[] lOutBin = null;
      return GetCallBin(aMeth, aJSONstr, out lOutBin);
    }

    /// <summary>
    /// Builds a {"_parameters":[...]} body in argument order. Each DataContract argument is first
    /// replaced by the "&lt;$OBJECT&gt;" placeholder and serialized separately. Afterwards each
    /// quoted placeholder is swapped, first to last, for the next stored JSON, so the objects land
    /// in their original positions.
    /// </summary>
    private static string SetMultiParamsToCall(object[] aMultiArgs)
    {
      JavaScriptSerializer JSserialiser = new JavaScriptSerializer();
      JSserialiser.MaxJsonLength = Int32.MaxValue; // get the max Int value. 

      List<string> lObjects = new List<string>();

      _XParams param = new _XParams();
      param._parameters = new object[aMultiArgs.Length];

      for (int i = 0; i < aMultiArgs.Length; i++)
      {
        param._parameters[i] = aMultiArgs[i];

        // Null arguments are kept as they are and never treated as data contracts.
        bool isDataContract = aMultiArgs[i] != null && System.Attribute.IsDefined(aMultiArgs[i].GetType(),
                                                          typeof(DataContractAttribute));
        if (isDataContract)
        {
          object serializableObject = param._parameters[i];
          lObjects.Add(serializableObject.SerializeJSON());
          param._parameters[i] = "<$OBJECT>";
        }
      }
      string JSONparam = STLittleSerialize.SerializeJSON(param);

      foreach (string JsonObject in lObjects)
      {
        JSONparam = JSONparam.ReplaceFirst("\"<$OBJECT>\"", JsonObject);
      }

      return JSONparam;
    }

    public string GetCall(string aMeth, params object[] aMultiArgs)
    {
      string lParam = SetMultiParamsToCall(aMultiArgs);
      return GetCall(aMeth, lParam);
    }

    public Stream GetStreamCall(string aMeth, params object[] aMultiArgs)
    {
      string lParam = SetMultiParamsToCall(aMultiArgs);
      return GetStreamCall(aMeth, lParam);
    }

    /// <summary>
    /// A non-blank reply is JSON, so its result value is deserialized as a byte array. A blank
    /// reply means the raw bytes arrived. When neither yields data the result is null instead of an
    /// empty stream.
    /// </summary>
    public Stream GetStreamCall(string aMeth, string aJSONstr)
    {
      Byte[] lResult = null;
      Byte[] lStrBin = null;
      string strRes = GetCallBin(aMeth, aJSONstr, out lResult, "application/bin");
      if (!string.IsNullOrWhiteSpace(strRes))
      {
        string lJSONResult = GetResultJSONValue(strRes, "");
        if (!string.IsNullOrEmpty(lJSONResult))
        {
          JavaScriptSerializer serializer = new JavaScriptSerializer();
          serializer.MaxJsonLength = Int32.MaxValue;

          lStrBin = serializer.Deserialize<Byte[]>(lJSONResult);

        }
      }
      else
      {
        if ((lResult != null) && (lResult.Length > 0))
          lStrBin = lResult;
      }

      if (lStrBin == null)
        return null;

      MemoryStream m = new MemoryStream(lStrBin);
      return m;
    }

    /// <summary>
    /// When disconnected, it reconnects if allowed and otherwise fails, except during Connect.
    /// While another call is in progress it reports success without pinging. The ping itself never
    /// retries. A reply containing "Error" counts as failure only when its Error value is
    /// non-empty.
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
        const string cPingVal = "";
        string lResult = FastCall("TstBaseMethods/Ping/", cPingVal, false);
        string lError = string.Empty;
        if (lResult.Contains("Error"))
        {
          lError = GetResultFromJSON(lResult, "Error");
        }
        _firstconnect = false;
        return string.IsNullOrEmpty(lError);
      }
      catch (Exception e)
      {
        _lastexcept = GetExceptionDetail(e);
        if (aDoReconnect)
          return Connect();
        else
          return false;
      }
    }

    bool _processSession()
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

    /// <summary>
    /// Without a session it builds Basic credentials. The environment variables "login" and "pass"
    /// override the configured values, with "pass" applied only when "login" is set. A hashed
    /// password is used only when the plain one is empty.
    /// </summary>
    void _prepareConnectionParams()
    {
      if (_session == null)
        _session = "";
      _Web.Headers["Pragma"] = _session;

      if (!string.IsNullOrWhiteSpace(_session))
        _Web.Headers["Authorization"] = "";
      else
      {
        if (_restCfg == null)
          ReadAndPrepareCfg();

        string lLogin = Environment.GetEnvironmentVariable("login");
        string lPassword = Environment.GetEnvironmentVariable("pass");
        if (!string.IsNullOrEmpty(lLogin))
        {
          _restCfg.login = lLogin;
          if (lPassword != null)
            _restCfg.password = lPassword;
        }

        if ((string.IsNullOrEmpty(_restCfg.password)) && (!string.IsNullOrEmpty(_restCfg.hashedpassword)))
          _restCfg.password = StRestConfig.Decrypt(_restCfg.hashedpassword);

        // Encoding.Default uses the system ANSI code page; login "u" with password "p" gives
        // "Basic dTpw".
        _Web.Headers["Authorization"] = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes((_restCfg.login + ":" + _restCfg.password)));
      }

      _connstr = @"http://" + _restCfg.host + ":" + _restCfg.port + "/datasnap/rest/";
    }

    /// <summary>
    /// The ping's result is ignored; the connection counts as established only if a session token
    /// came back, and only then is keep-alive started.
    /// </summary>
    public bool Connect()
    {
      _AliveTimer.Enabled = false;
      _prepareConnectionParams();
      _firstconnect = true;
      CheckConnection(false);
      _connected = !string.IsNullOrWhiteSpace(_session);
      _AliveTimer.Enabled = _connected;
      return _connected;
    }

    /// <summary>
    /// Sends EndSession through FastCall before clearing the session and the header that carries
    /// it.
    /// </summary>
    public void Disconnect()
    {
      if (!_connected)
        return;

      _AliveTimer.Enabled = false;
      FastCall("TstBaseMethods/EndSession/");
      _session = "";
      _Web.Headers["Pragma"] = _session;
      _connected = false;
    }

    public string GetResultFromJSON(string aJSON, string aValue = "")
    {
      return GetResultJSONValue(aJSON, aValue);
    }

    /// <summary>
    /// A top-level "result" array is unwrapped to its first element, and a string found there is
    /// returned directly. An empty key returns the whole value re-serialized, while a missing key
    /// gives "". For example {"result":[{"FileName":"a.exe"}]} with "FileName" yields "a.exe".
    /// </summary>
    public static string GetResultJSONValue(string aJSON, string aValue)
    {
      string lResult = "";
      JavaScriptSerializer JSserialiser = new JavaScriptSerializer();
      JSserialiser.MaxJsonLength = Int32.MaxValue; // get the max Int value.
      dynamic lObject = JSserialiser.Deserialize<object>(aJSON);
      if (lObject.ContainsKey("result"))
      {
        lObject = lObject["result"][0];
      }

      if (lObject == null)
        return null;

      if (lObject is string)
      {
        return (lObject as string);
      }

      if (aValue == string.Empty)
      {
        return JSserialiser.Serialize(lObject);
      }
      else
      {
        if (lObject.ContainsKey(aValue))
          lResult = lObject[aValue];
      }
      return lResult;
    }

    /// <summary>
    /// Tries the reply fields in order: StringValue as text, ByteArray as a JSON number array
    /// turned into bytes, and IDataReader as XML loaded into a DataTable. The table is returned
    /// itself only when the request text contains exactly "DataTable":true; otherwise a reader over
    /// it is returned. Null means no field matched.
    /// </summary>
    public object StRESTGet(string aJSON)
    {
      string lResult = GetCall("TstDotNetRESTMethods/STGet/", aJSON); 
      string lVal = GetResultJSONValue(lResult, "StringValue");
      if (!string.IsNullOrEmpty(lVal))
        return lVal;

      lVal = GetResultJSONValue(lResult, "ByteArray");
      if (!string.IsNullOrEmpty(lVal))
      {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = Int32.MaxValue;

        Byte[] lResultVal = serializer.Deserialize<Byte[]>(lVal);
        return lResultVal;
      }

      lVal = GetResultJSONValue(lResult, "IDataReader");
      if (!string.IsNullOrEmpty(lVal))
      {
        DataTable dt = new DataTable();
        MemoryStream stream = new MemoryStream();
        StreamWriter writer = new StreamWriter(stream);
        writer.Write(lVal);
        writer.Flush();
        stream.Position = 0;

        dt.ReadXml(stream);
        if (aJSON.Contains("\"DataTable\":true"))
          return dt;
        IDataReader idr = dt.CreateDataReader();
        return idr;
      }
      return null;
    }

    /// <summary>
    /// The server reply is discarded, so the result is always null.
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

    /// <summary>
    /// Funkcje GetDotNetProgram oraz GetDotNetFile pozwalają na dowiezienia programu i pliku z serwera
    ///  
    /// GetDotNetProgram:
    /// Jeżeli nazwa programu jest pusta lub program nie istnieje to zostanie zwrócony pusty rezultat, w przeciwnym przypadku zostanie zwrócona nazwa głównego pliku programu.
    /// GetDotNetFile:
    /// Jeżeli nazwa pliku jest pusta to zostanie zwrócony obiekt o wartości null, w przeciwnym przypadku zostanie zwrócony obiekt StScriptFileInfo 
    /// </summary>
    public string GetDotNetProgram(string aProgram)
    {
      if (string.IsNullOrEmpty(aProgram))
        return "";

      // The request body is built by string concatenation, with the program name passed through
      // cleanForJSON first.
      string lResult = GetCall("TstDotNetRESTMethods/STGetProgram/", "{ \"ProgramName\": \"" + aProgram.cleanForJSON() + "\"}");
      return GetResultJSONValue(lResult, "FileName");
    }

    /// <summary>
    /// Start file names are compared case-insensitively through ToUpper, and the server's answer
    /// counts as true if the reply text contains "true" anywhere.
    /// </summary>
    public bool CheckDotNetProgram(StScriptPrgInfo aScriptPrgInfo, string aDotNetStartFile)
    {
      if (aScriptPrgInfo.StartFileName.ToUpper() != aDotNetStartFile.ToUpper())
        return false;
      string lResult = GetCall("TstDotNetRESTMethods/STCheckProgram/", aScriptPrgInfo.SerializeJSON());
      return lResult.Contains("true");
    }

    public StScriptFileInfo GetDotNetFile(string aFileName)
    {
      if (string.IsNullOrEmpty(aFileName))
        return null;

      // Only the request uses the cleaned name; the returned info keeps the name as given.
      string lFileName = aFileName.cleanForJSON();
      StScriptFileInfo lFileInfo = new StScriptFileInfo();
      string lResult = GetCall("TstDotNetRESTMethods/STGetFile/", "{ \"FileName\": \"" + lFileName + "\"}");
      lFileInfo.FileName = aFileName;
      lFileInfo.CRC = GetResultJSONValue(lResult, "CRC");
      lFileInfo.Date = GetResultJSONValue(lResult, "DATE");
      lFileInfo.content = GetResultJSONValue(lResult, "Content");
      return lFileInfo;
    }

    /// <summary>
    /// The version string is sent as the raw request body; because GetResultJSONValue unwraps
    /// "result" first, the value is read from a "result" key inside that first element.
    /// </summary>
    public string STCheckClientUpdate(string aVersion)
    {
      string lResult = GetCall("TstDotNetRESTMethods/STCheckClientUpdate/", aVersion);
      return GetResultJSONValue(lResult, "result");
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
    /// Always throws NotSupportedException.
    /// </summary>
    public object DoCustom(string aRequest, object aData)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// DataContract container whose single member carries the positional argument list that
    /// SetMultiParamsToCall serializes.
    /// </summary>
    [DataContract]
    private class _XParams
    {
      [DataMember]
      public object[] _parameters;
    }
  }
}
