/*
 * Declares the COM-visible dual interfaces through which a host gives a script server its
 * callbacks, and adds two chainable debug-print extension methods. ICSSCOM receives an
 * IstSysInterface and an IStCompileProgress from the caller, so ExecuteScript can run a script
 * entry point that calls back into the host and reports progress or errors.
 */
using System;
using System.Runtime.InteropServices;
using dbg = CSScriptLibrary.dbg;
using CSScriptLibrary;
using Selronix.RestCom;

/// <summary>
/// Both methods pass the value and any extra arguments to dbg.print and then return the same value,
/// so a call can be inserted in the middle of an expression, e.g. x.dump().Foo().
/// </summary>
public static class dbg_extensions
{
    public static T dump<T>(this T @object, params object[] args)
    {
        dbg.print(@object, args);
        return @object;
    }

    public static T print<T>(this T @object, params object[] args)
    {
        dbg.print(@object, args);
        return @object;
    }
}

namespace CSCOMServer
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("4945B34B-1B63-4a58-B5FE-9627FEFAEA9D")]
    [ComVisible(true)]
    public interface ICSSCOM
    {
        void SetSystemInterface(IstSysInterface aSysInterface);
        void SetSystemProgress(IStCompileProgress aSysProgress);
        void ExecuteScript(string aScript, string aEntryPoint, string args);
        object GetCSScriptObject();
        string CurrrentScript { get; set; }
    }

    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("4945B34B-1B63-4a58-B5FE-9627FEFAEA9F")]
    [ComVisible(true)]
    public interface IStCompileProgress
    {
        void Show();
        void Hide();
        void SetHeader(string aHeader, string aText);
        void SetProgressText(string aProgresText);
        void SetError(string aShort, string aDetail);
    }

    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("4945B34B-1B63-4a58-B5FE-9627FEFAEA9B")]
    public interface IstSysInterface
    {
        object STGet(string aText);
        object STPut(string aText);
        object STScriptAssemblyResolver(object[] aParams);
        object STScriptSourceResolver(object[] aParams);
    }
}
