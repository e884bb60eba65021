/*
 * Declares the contracts of a REST client: connecting with an IstRestConfig, GET and POST calls
 * that take either a JSON string or loose arguments, binary and stream variants, logging level and
 * error reporting. IstRestComPrestiz extends it with JSON get and put entry points, a client
 * version check and queries for script programs and files described by StScriptPrgInfo and
 * StScriptFileInfo.
 */
using System;
using System.IO;

namespace Selronix.RestCom
{
    public interface IstRestCom
    {
        bool Connect(IstRestConfig arestCfg);
        bool Connect();
        bool CheckConnection(bool aDoReconnect = true);
        void SetOnExtErrorAction(Action aOnErrorAction);
        string FastCall(string aMeth, string aParam = "", bool aReconect = true);
        string PostCall(string aMeth, string aJSONstr);
        string PostCall(string aMeth, params object[] aMultiArgs);

        string GetCall(string aMeth, string aJSONstr);
        string GetCall(string aMeth, params object[] aMultiArgs);

		string GetCallBin( string aMeth, string aJSONstr, out byte[] aOutBin);
		string GetCallBin( string aMeth, string aJSONstr, out byte[] aOutBin, string aAccept);
		Stream GetStreamCall( string aMeth, string aJSONstr);
        Stream GetStreamCall(string aMeth, params object[] aMultiArgs);
        string GetResultFromJSON(string aJSON, string aValue = "");

        void SetLogLevel(int aLogLevel);

        object DoCustom(string aRequest, object aData);

        string LastError();

    }

    /// <summary>
    /// Every implementation must also provide all IstRestCom members, since this interface inherits
    /// them.
    /// </summary>
    public interface IstRestComPrestiz:IstRestCom
    {
       
        

        object StRESTGet(string aJSON);
        object StRESTPut(string aJSON);

        string STCheckClientUpdate(string aVersion);

        Stream STGetClientUpdate(string aData);
        bool CheckDotNetProgram(StScriptPrgInfo aScriptPrgInfo, string aDotNetStartFile);
        string GetDotNetProgram(string aProgram);
        StScriptFileInfo GetDotNetFile(string aFileName);
      
    }


    /// <summary>
    /// Implemented by StRestConfig, whose static Decrypt turns a hashedpassword value back into the
    /// plain password.
    /// </summary>
    public interface IstRestConfig
    {


        String login { get; set; }

        String password { get; set; }

        String hashedpassword { get; set; }

        String host { get; set; }

        String port { get; set; }

    }


}
