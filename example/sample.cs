//css_ref CSSCOM.dll
using System;
using Selronix.RestCom;

// Reaches the application server over HTTP (settings in Host.json) and through the host.
public class Sample
{
    public static string Main(string[] args)
    {
        StRestComBase http = (StRestComBase)StRestComBase.GetRestCom();
        if (!http.Connect())
            return "StRestComBase: no connection " + http.LastError();
        http.StRESTPut("{\"greeting\":\"" + string.Join(" ", args).cleanForJSON() + "\"}");
        Console.WriteLine("StRestComBase stored: " + http.StRESTGet("{\"Name\":\"greeting\"}"));
        http.Disconnect();

        StEmuRestComBase host = (StEmuRestComBase)StEmuRestComBase.GetEmuRestCom();
        host.Connect();
        Console.WriteLine("StEmuRestComBase read back: " + host.StRESTGet("{\"Name\":\"greeting\"}"));
        Console.WriteLine("StEmuRestComBase program Hello: " + host.GetDotNetProgram("Hello"));
        host.Disconnect();
        return "done";
    }
}
