/*
 * Bridges a native host to .NET objects through reflection. The host loads assemblies, creates
 * objects under its own 32-bit IDs, calls methods, reads and writes fields and properties, and
 * subscribes to events. Most entry points return a Result code. Values come back as UInt64:
 * integral results directly, anything else as an index into a per-thread temp list that
 * ObjectMatch, ObjectTransform and StringResult later read. Failures are kept as one message per
 * thread ID and read back with index -1. Events flow back from generated delegates through
 * HandleEvent into the callback set by SetEventHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CrossTalkRight
{
  /// <summary>
  /// Raised for bridge-level failures such as a type or method that cannot be found or an elapsed
  /// evaluation session; callers catch and log it like any other exception.
  /// </summary>
  public class ECTException : Exception
  {
    public ECTException(string aMsg):base(aMsg) { }

  }


  public sealed class Controller
  {
    /// <summary>
    /// Set by t_Elapsed when the evaluation timer fires outside a process named "bds"; nothing in
    /// this class clears it, so from then on Check fails every call that uses it.
    /// </summary>
    private bool mEDone = false;

    /// <summary>
    /// Reverse map from live object to host ID, keyed with ObjectComparer; both maps change
    /// together under the lock on mDelphiToNet.
    /// </summary>
    public Dictionary<object, UInt32> mNetToDelphi;
    public Dictionary<UInt32, object> mDelphiToNet = new Dictionary<uint, object>();

    public Controller()
    {
      mNetToDelphi = new Dictionary<object, UInt32>(new ObjectComparer());
    }


    /// <summary>
    /// Compares keys by reference, so two distinct objects that are equal by value still get
    /// separate host IDs.
    /// </summary>
    public class ObjectComparer : System.Collections.Generic.IEqualityComparer<object>
    {
      public int GetHashCode(object aObj)
      {
        return aObj.GetHashCode();
      }
      public bool Equals(object aObj1, object aObj2)
      {
        return (aObj1 == aObj2);
      }
    }

    /// <summary>
    /// Status codes returned to the host; 0 is success and each failure kind has its own negative
    /// value.
    /// </summary>
    private struct Result
    {
      public const int Ok = 0;
      public const int GenericException = -1;
      public const int LicenseProblem = -2;
      public const int NETException = -3;
      public const int CrossTalkException = -4;
    }

    /// <summary>
    /// Registers an object under a host ID in both directions; Dictionary.Add throws on an ID
    /// already in use or an object already registered, and the callers turn that into a
    /// NETException result.
    /// </summary>
    private void ObjectAdd(UInt32 aDelphiObjID, Object aObj)
    {
      lock (mDelphiToNet)
      {
        mDelphiToNet.Add(aDelphiObjID, aObj);
        mNetToDelphi.Add(aObj, aDelphiObjID);
      }
    }


    /// <summary>
    /// One process-wide callback into the host, set by SetEventHandler and called by HandleEvent
    /// for every raised event.
    /// </summary>
    private static EventHandlerDelegate mEventHandler;




    #region delphi callbacks




    /// <summary>
    /// Matches the host's cdecl callback: object ID, pointer to the converted parameters, the call
    /// ID under which the original arguments sit in mEventParams, and the event index given to
    /// SetEvent.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate UInt32 EventHandlerDelegate(UInt32 aObjID, UInt64* aParams, UInt32 aEventCallID, int aEventIdx);


    /// <summary>
    /// Wraps the host's function pointer as a managed delegate; the pointer has to stay valid for
    /// as long as events can fire.
    /// </summary>
    public static int SetEventHandler(IntPtr aHandler)
    {
      mEventHandler = (EventHandlerDelegate)Marshal.GetDelegateForFunctionPointer(
        aHandler,
        typeof(EventHandlerDelegate));

      return Result.Ok;
    }



    private string mUserPath;
    public int SetUserPath(string aPath)
    {
      try
      {
        mUserPath = aPath;
      }
      catch
      {
        return Result.GenericException;
      }
      return Result.Ok;
    }




    public int LoadAssemblyFromGAC(string aAsmName)
    {
      try
      {
        Assembly.Load(aAsmName);
      }
      catch
      {
        return Result.GenericException;
      }
      return Result.Ok;
    }


    /// <summary>
    /// Prefers a file of the same name in the folder given to SetUserPath and otherwise loads the
    /// given path; with no user path set, Path.Combine throws and the result is GenericException.
    /// </summary>
    public int LoadAssembly(string aAsmPathName)
    {
      try
      {
        string wFilename = Path.GetFileName(aAsmPathName);
        string wPath = Path.Combine(mUserPath, wFilename);
        if (File.Exists(wPath))
        {
          aAsmPathName = wPath;
        }

        Assembly.LoadFrom(aAsmPathName);
      }
      catch (Exception)
      {
        return Result.GenericException;
      }
      return Result.Ok;
    }






    /// <summary>
    /// Searches the loaded assemblies in the order the domain lists them, ignoring case, and
    /// returns the first match or null; callers that then look up members on a null type throw and
    /// report NETException.
    /// </summary>
    private Type FindType(string aTypeName)
    { 
      Type wType = null;
      foreach (Assembly wAssembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        wType = wAssembly.GetType(aTypeName, false, true);
        if (wType != null) break;
      }
      return wType;
    }





    /// <summary>
    /// Per-thread temp list keyed by thread ID; a temp object ID is an index into it and stays
    /// valid only until the next ClearResults for that thread.
    /// </summary>
    private static Dictionary<UInt32, List<Object>> mResults = new Dictionary<uint, List<Object>>();
    /// <summary>
    /// Last error text per thread ID; null after ClearResults or the thread's first ThreadResults
    /// call, until LogException writes it.
    /// </summary>
    private static Dictionary<UInt32, string> mExceptions = new Dictionary<uint, string>();
    /// <summary>
    /// Original event arguments, held under their call ID only while the host callback runs.
    /// </summary>
    private static Dictionary<UInt32, Object[]> mEventParams = new Dictionary<uint, object[]>();
    /// <summary>
    /// Next call ID for HandleEvent, read and incremented under the mEventParams lock.
    /// </summary>
    private static UInt32 mEventCallID = 0;

    //potential gotcha:
    //when a thread is being destroyed, this dictionary should be cleaned up!!
    //otherwise memoy leaks could appead
    //in this example thread IDs are windows IDs.
    //windows reuses numbers, so what will happen 
    //if a new thread receives the thread ID from a thread that hasn't been destroyed? 
    //it will reuse the dictionary entry created by the previous thread..
    //(its a sort of troadniitnty which was created by another idenity (thread) ... this might lead to strange behaviour
    //or might not be a problem deppening on the underlying implementation, that provided the identity.
    //so the underlying implementation has to notify this code that a thread has ended.
    internal static List<Object> ThreadResults(UInt32 aThreadID)
    {
      List<Object> wResults;

      // The first request for a thread creates its list and also seeds its error slot with null,
      // so StringResult(-1) finds a key instead of throwing KeyNotFoundException.
      lock (mResults)
      {
        if (!mResults.TryGetValue(aThreadID, out wResults))
        {
          lock (mExceptions)
          {
            mExceptions[aThreadID] = null;
          }
          wResults = new List<object>();
          mResults.Add(aThreadID, wResults);
        }
      }
      return wResults;
    }





    /// <summary>
    /// Builds the overload signature that the host sends as a ctor or method ID: the hash of each
    /// parameter type's short name followed by a colon, so (Int32, String) hashes "Int32:String:"
    /// and no parameters give 0; namespaces are not part of it.
    /// </summary>
    private int ParamsHashCode(ParameterInfo[] aParams)
    {
      if (aParams.Length == 0) return 0;

      StringBuilder b = new StringBuilder();
      for (int i = 0; i < aParams.Length; i++)
        b.Append(aParams[i].ParameterType.Name + ":");
      
      return b.ToString().GetHashCode();

    }

    /// <summary>
    /// Runs on a timer thread and only sets mEDone when the lowercased process name is not "bds".
    /// </summary>
    void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      if (Process.GetCurrentProcess().ProcessName.ToLower() != "bds")
      {
        mEDone = true;
      }
    }

    /// <summary>
    /// Called first by MethodCall, ValueSet and ValueGet; its exception is logged like any other
    /// failure and the call returns NETException.
    /// </summary>
    private void Check()
    {
      if (mEDone) throw new ECTException("This is an evaluation version. Your session time has elapsed.");
    }



    /// <summary>
    /// Creates an instance of a named type and registers it under the host-chosen aObjID. With
    /// aParams null the parameterless constructor is used; otherwise it invokes the constructor
    /// whose ParamsHashCode equals aCtorID, after turning integral arguments for enum parameters
    /// into enum values.
    /// </summary>
    public int ObjectCreate(UInt32 aThreadID, string aTypeName, int aCtorID, UInt32 aObjID, object[] aParams)
    {



      try
      {
        Type wType = FindType(aTypeName);
        if (wType == null) throw new ECTException("Type not found: " + aTypeName);

        // In the Eval edition each creation starts another 300000 ms timer, and none of the checks
        // below run; other editions reject types outside the global assembly cache and DataSet
        // subclasses unless IsPro is true.
        if (WelveBex.Edition == WelveBex.EditionType.Eval)
        {
          int wTime = 300000;
          System.Timers.Timer t = new System.Timers.Timer(wTime);
          t.Elapsed += new System.Timers.ElapsedEventHandler(t_Elapsed);
          t.Start();
        }
        else if (!wType.Assembly.GlobalAssemblyCache && !WelveBex.IsPro())
        {
          // -2 equals Result.LicenseProblem; nothing is logged for this case.
          return -2;
        }
        else if (wType.IsSubclassOf(typeof(System.Data.DataSet)) && !WelveBex.IsPro())
        {
          return -2;
        }



        
        object wResult = null;
        if (aParams == null)
        {
          wResult = Activator.CreateInstance(wType);
        }
        else
        {
          ConstructorInfo[] wCtors = wType.GetConstructors();
          foreach (ConstructorInfo wCtor in wCtors)
          {
            ParameterInfo[] wCtorParams = wCtor.GetParameters();
            int wCtorHash = ParamsHashCode(wCtorParams);
            if (aCtorID == wCtorHash)
            {
              // Enum arguments arrive as integers, and Enum.ToObject gives them the parameter's
              // enum type so that Invoke accepts them.
              for (int i = 0; i < wCtorParams.Length; i++)
                if (wCtorParams[i].ParameterType.IsEnum)
                  aParams[i] = Enum.ToObject(wCtorParams[i].ParameterType, aParams[i]);

              wResult = wCtor.Invoke(aParams);
            }
          }
          // A null wResult here means that no constructor had the matching signature hash.
          if (wResult == null) throw new Exception("Constructor not found.");
        }

        ObjectAdd(aObjID, wResult);
        
      }
      catch (Exception e)
      {
        LogException(aThreadID, e);
        return Result.NETException;
      }
      return Result.Ok;
    }


    /// <summary>
    /// An unknown ID makes the indexer throw, which is reported as GenericException; the object is
    /// only dropped from both maps, not disposed.
    /// </summary>
    public int ObjectDestroy(UInt32 aDelphiObjID)
    {
      try
      {
        lock (mDelphiToNet)
        {
          Object wObj = mDelphiToNet[aDelphiObjID];
          mDelphiToNet.Remove(aDelphiObjID);
          mNetToDelphi.Remove(wObj);
        }

        return Result.Ok;
      }
      catch
      {
        return Result.GenericException;
      }

    }




    //------------------------------------
    //this function stores the results AND converts the result to a
    //unsigned int64. However, for SOME types, it depends on the CrossTalk
    //implementation/architecture what happens. For the purpose of this sample,
    //integral types will simply be "returned" as its int64 representations
    //other objects need to be stored in threadresults. Of course too, when values are used across different
    //CrossTalk implementations!!! 
    private static UInt64 ConvertResult(UInt32 aThreadID, Object aResult)
    {
      // Signed values are sign-extended, so an int of -1 becomes 0xFFFFFFFFFFFFFFFF.
      if (aResult is int)    return (UInt64)((int)aResult);
      if (aResult is short)  return (UInt64)((short)aResult);
      if (aResult is ushort) return (UInt64)((ushort)aResult);
      if (aResult is uint)   return (UInt64)((uint)aResult);
      if (aResult is long)   return (UInt64)((long)aResult);
      if (aResult is ulong)  return (UInt64)((ulong)aResult);
      if (aResult is byte)   return (UInt64)((byte)aResult);
      if (aResult is char)   return (UInt64)((char)aResult);
      if (aResult is bool)   return (UInt64)(((bool)aResult) ? 1 : 0);
      // Enums become their numeric value; other value types such as double or DateTime are
      // refused.
      if (aResult is Enum) return Convert.ToUInt64(aResult, CultureInfo.InvariantCulture);
      if (aResult is ValueType) throw new ECTException("Unhandled result type.");
      
      // Reference results, including strings and null, are appended to the thread's list and their
      // index is returned, e.g. 0 for the first one after ClearResults.
      List<object> wThreadResults = ThreadResults(aThreadID);
      wThreadResults.Add(aResult);
      return (UInt64)(wThreadResults.Count - 1);
    }


    /// <summary>
    /// Stores the value as a string, or null when it is not one, and returns its temp index.
    /// </summary>
    public int ConvertStringToResult(UInt32 aThreadID, Object aValue)
    {
      List<object> wThreadResults = ThreadResults(aThreadID);
      wThreadResults.Add(aValue as string);
      return wThreadResults.Count - 1;
    }





    /// <summary>
    /// Maps a temp result back to the host ID it was registered under, or 0 when it has none; a bad
    /// index is logged and gives NETException.
    /// </summary>
    public int ObjectMatch(UInt32 aThreadID, int aTempObjID, out UInt32 rDelphiObjID)
    {
      try
      {
        Object wObject = ThreadResults(aThreadID)[aTempObjID];

        lock (mDelphiToNet)
        {
          if (!mNetToDelphi.TryGetValue(wObject, out rDelphiObjID))
          {
            rDelphiObjID = 0;
          }
        }

        return Result.Ok;
      }
      catch(Exception e)
      {
        rDelphiObjID=0;
        LogException(aThreadID, e);
        return Result.NETException;
      }
    }







    /// <summary>
    /// Registers a temp result as a host object under aObjID, so it survives the next ClearResults.
    /// </summary>
    public int ObjectTransform(UInt32 aThreadID, int aTempObjID, UInt32 aObjID)
    {
      try
      {
        Object wObject = ThreadResults(aThreadID)[aTempObjID];

        ObjectAdd(aObjID, wObject);
      }
      catch (Exception e)
      {
        LogException(aThreadID, e);
        return Result.NETException;
      }
      return Result.Ok;
    }



    private Object ObjByID(UInt32 aObjID)
    {
      lock (mDelphiToNet)
      {
        return mDelphiToNet[aObjID];
      }
    }


    /// <summary>
    /// Invokes a method on the registered object aObjID, or on aClassName statically when aObjID is
    /// 0. The thread's results are cleared first, which invalidates earlier temp IDs on this
    /// thread. With aParams null only a public parameterless overload is looked up; otherwise the
    /// name must match and ParamsHashCode must equal aMethodID. The result goes through
    /// ConvertResult into rResult.
    /// </summary>
    public int MethodCall(UInt32 aThreadID, UInt32 aObjID, string aClassName, string aMethodName, int aMethodID, ref ulong rResult, object[] aParams)
    {
      
      try
      {
        Check();



        Object wObject = null;
        Type wType;
        if (aObjID > 0)
        {
          wObject = ObjByID(aObjID);
          wType = wObject.GetType();
        }
        else
        {
          wType = FindType(aClassName);
        }

        ClearResults(aThreadID);


        MethodInfo wMethod = null;
        if (aParams == null)
        {
          wMethod = wType.GetMethod(aMethodName, new Type[0]);
        }
        else
        {
          MethodInfo[] wMethods = wType.GetMethods();
          foreach (MethodInfo wCandidate in wMethods)
          {
            if (wCandidate.Name == aMethodName)
            {
              ParameterInfo[] wMethodParams = wCandidate.GetParameters();
              int wMethodHash = ParamsHashCode(wMethodParams);
              if (aMethodID == wMethodHash)
              {
                for (int i = 0; i < wMethodParams.Length; i++)
                  if (wMethodParams[i].ParameterType.IsEnum)
                    aParams[i] = Enum.ToObject(wMethodParams[i].ParameterType, aParams[i]);

                wMethod = wCandidate;
                break;
              }
            }
          }
          if (wMethod == null) throw new ECTException("Method not found.");
        }

        object wMethodResult = null;
        if (aParams == null)
        {
          wMethodResult = wMethod.Invoke(wObject, null);
        }
        else
        {
          wMethodResult = wMethod.Invoke(wObject, aParams);
        }
        rResult = ConvertResult(aThreadID, wMethodResult);
      }
      catch (Exception e)
      {
        // Reflection wraps exceptions thrown by the invoked method in TargetInvocationException;
        // logging the inner one gives the host the real error.
        if (e is TargetInvocationException)
        {
          LogException(aThreadID, e.InnerException);
        }
        else
        {
          LogException(aThreadID, e);
        }
        return Result.NETException;
      }
      return Result.Ok;
    }




    /// <summary>
    /// Chains nested messages in parentheses, e.g. outer "A" with inner "B" whose inner is "C"
    /// gives "A (B (C))".
    /// </summary>
    private string CollectExceptionMessages(Exception e)
    {
        string msg = e.Message;
        if (e.InnerException != null)
        {
            msg += " (" + CollectExceptionMessages(e.InnerException) + ")";
        }
        return msg;
    }

    /// <summary>
    /// Keeps only the latest error per thread, prefixed with the exception type's short name, e.g.
    /// "ArgumentException: A (B)".
    /// </summary>
    private void LogException(UInt32 aThreadID, Exception aException)
    {
      lock (mExceptions)
      {
        mExceptions[aThreadID] = aException.GetType().Name + ": " + CollectExceptionMessages(aException);
      }
    }




    /// <summary>
    /// Index -1 selects the thread's last error text instead of a temp result; a temp entry that is
    /// not a string makes the cast throw.
    /// </summary>
    public int StringLength(UInt32 aThreadID, int aTempObjID)
    {
      if (aTempObjID == -1)
      {
        lock (mExceptions)
        {
          return mExceptions[aThreadID].Length;
        }
      }
      else
      {
        return ((string)ThreadResults(aThreadID)[aTempObjID]).Length;
      }
    }

    public string StringResult(UInt32 aThreadID, int aTempObjID)
    {
      if (aTempObjID == -1)
      {
        lock (mExceptions)
        {
          return mExceptions[aThreadID];
        }
      }
      else
      {
        return (string)ThreadResults(aThreadID)[aTempObjID];
      }
    }

    /// <summary>
    /// Resets the thread's error slot and empties its temp list; MethodCall, ValueSet and ValueGet
    /// call it before doing their work.
    /// </summary>
    public void ClearResults(UInt32 aThreadID)
    {
      lock (mExceptions)
      {
        mExceptions[aThreadID] = null;
      }
      ThreadResults(aThreadID).Clear();
    }



    /// <summary>
    /// Sets a public field when aField is true, otherwise a public property, on object aObjID, or
    /// statically on aClassName when aObjID is 0. Only aValue[0] is used, and aParams are the index
    /// arguments of an indexed property. A missing member returns GenericException without logging
    /// anything.
    /// </summary>
    public int ValueSet(UInt32 aThreadID, UInt32 aObjID, string aClassName, string aPropName, object[] aParams, object[] aValue, bool aField)
    {
      try
      {
        Check();

        ClearResults(aThreadID);


        Object wVal = aValue[0];
        Object wObj = null;
        Type wType;
        if (aObjID > 0)
        {
          wObj = ObjByID(aObjID);
          wType = wObj.GetType();
        }
        else
        {
          wType = FindType(aClassName);
        }


        if (aField)
        {
          FieldInfo wField = wType.GetField(aPropName);
          if (wField == null) return Result.GenericException;
          Type wFieldType = wField.FieldType;
          if (wFieldType.IsEnum) wVal = Enum.ToObject(wFieldType, wVal);
          wField.SetValue(wObj, wVal);
        }
        else
        {
          PropertyInfo wProp = wType.GetProperty(aPropName);
          if (wProp == null) return Result.GenericException;
          Type wPropType = wProp.PropertyType;
          if (wPropType.IsEnum) wVal = Enum.ToObject(wPropType, wVal);
          wProp.SetValue(wObj, wVal, aParams);
        }
      }
      catch (Exception e)
      {
        LogException(aThreadID, e);
        return Result.NETException;
      }
      return Result.Ok;
    }

    /// <summary>
    /// Finds the member the same way ValueSet does and returns its value through ConvertResult, so
    /// non-integral values come back as temp indexes.
    /// </summary>
    public int ValueGet(UInt32 aThreadID, UInt32 aObjID, string aClassName, string aPropName, object[] aParams, ref ulong rValue, bool aField)
    {
      try
      {
        Check();

        ClearResults(aThreadID);

        Object wObj = null;
        Type wType;
        if (aObjID > 0)
        {
          wObj = ObjByID(aObjID);
          wType = wObj.GetType();
        }
        else
        {
          wType = FindType(aClassName);
        }


        Object wVal;
        if (aField)
        {
          FieldInfo wField = wType.GetField(aPropName);
          if (wField == null) return Result.GenericException;
          wVal = wField.GetValue(wObj);
        }
        else
        {
          PropertyInfo wProp = wType.GetProperty(aPropName);
          if (wProp == null) return Result.GenericException;
          wVal = wProp.GetValue(wObj, aParams);
        }

        rValue = ConvertResult(aThreadID, wVal);
      }
      catch (Exception e)
      {
        LogException(aThreadID, e);
        return Result.NETException;
      }
      return Result.Ok;
    }




    //runtime functions

    public static int Ping()
    {
      // Returns a constant and touches no state.
      return 42;
    }






    /// <summary>
    /// Target of the delegates built by SetEvent. It parks the raw arguments under a fresh call ID
    /// and converts each one to UInt64: small integral types directly, any other non-null value
    /// through ConvertResult on the current thread's temp list. It then pins the array, calls the
    /// host and drops the parked arguments. A null argument throws ECTException.
    /// </summary>
    public static unsafe void HandleEvent(Object[] aParams, UInt32 aObjID, int aEventIdx)
    {
      uint wObjCallID;

      //this lock is used to prevent a race condition when the managed event is fired.
      //mEventParams is a managed varialbe -> it resides on the manged heap
      //when the event handler method is created though 
      //the address of the object instance is passed to an unmanaged function (Delphi)
      //In Delphi we can not directly use that address -> that code
      //doesn't know that this is a live address on the managed heap.
      //The garbage collect could potentially move the objects around
      //which escalated into the crash ... 
      lock (mEventParams)
      {
        wObjCallID = mEventCallID;
        mEventCallID++;
        mEventParams.Add(wObjCallID, aParams);
      }





      //convert event params to delphi types...
      

      UInt64[] wParams = new UInt64[aParams.Length];
      for (int i = 0; i < aParams.Length; i++)
      {
        Object par = aParams[i];
        Type wType = par == null ? null : par.GetType();

        if (wType == typeof(short))  wParams[i] = (UInt64)((short)aParams[i]);
        else if (wType == typeof(int))  wParams[i] = (UInt64)((int)aParams[i]);
        else if (wType == typeof(ushort))  wParams[i] = (UInt64)((ushort)aParams[i]);
        else if (wType == typeof(uint))  wParams[i] = (UInt64)((uint)aParams[i]);
        else if (wType == typeof(ulong))  wParams[i] = (UInt64)((ulong)aParams[i]);
        else if (wType == typeof(byte))  wParams[i] = (UInt64)((byte)aParams[i]);
        else if (wType == typeof(sbyte)) wParams[i] = (UInt64)((sbyte)aParams[i]);
        else if (wType == typeof(bool)) wParams[i] = (UInt64)((bool)aParams[i] ? 1 : 0);
        else if (wType != null)
        {
          int wCurrentThreadID = AppDomain.GetCurrentThreadId();
          wParams[i] = ConvertResult((uint)wCurrentThreadID, aParams[i]);
        }
        else
          throw new ECTException("Unhandled type in event params.");
      }




      
      // fixed pins wParams, so the pointer handed to native code stays valid during the call but
      // must not be kept after mEventHandler returns.
      fixed (ulong* p = wParams)
      {
    
        mEventHandler(aObjID, p, wObjCallID, aEventIdx);
      
      }
      
      





      
      {
        // The arguments stay parked only while the callback runs.
        lock (mEventParams)
        {
          mEventParams.Remove(wObjCallID);
        }
      }


    }


    /// <summary>
    /// Subscribes to a named event of object aObjID with a dynamic method that has the event
    /// delegate's exact signature. The generated body packs the arguments into an object[] and
    /// calls HandleEvent(args, aObjID, aEventIdx), with the two IDs built in as constants, so each
    /// subscription forwards its own index.
    /// </summary>
    public int SetEvent(UInt32 aThreadID, UInt32 aObjID, string aEventName, int aEventIdx)
    {
      try
      {

        object wObj = ObjByID(aObjID);
        // An unknown event name leaves wEvent null, so the next line throws and the call returns
        // NETException.
        EventInfo wEvent = wObj.GetType().GetEvent(aEventName);

        Type wDelType = wEvent.EventHandlerType;
        MethodInfo wInvoke = wDelType.GetMethod("Invoke");
        ParameterInfo[] wInvokeParams = wInvoke.GetParameters();
        Type[] wInvokeParamTypes = new Type[wInvokeParams.Length];
        for (int i = 0; i < wInvokeParams.Length; i++)
          wInvokeParamTypes[i] = wInvokeParams[i].ParameterType;



        DynamicMethod wDyn = new DynamicMethod("", wInvoke.ReturnType, wInvokeParamTypes);
        ILGenerator wIL = wDyn.GetILGenerator();
        // Allocates object[n] in a local, then stores each argument at its index, boxing value
        // types because Stelem_Ref needs object references.
        LocalBuilder wLocal = wIL.DeclareLocal(typeof(object[]));
        wIL.Emit(OpCodes.Ldc_I4, wInvokeParams.Length);
        wIL.Emit(OpCodes.Newarr, typeof(object));
        wIL.Emit(OpCodes.Stloc, wLocal);
        for (int i = 0; i < wInvokeParams.Length; i++)
        {
          wIL.Emit(OpCodes.Ldloc, wLocal);
          wIL.Emit(OpCodes.Ldc_I4, i);
          wIL.Emit(OpCodes.Ldarg, i);
          if (wInvokeParams[i].ParameterType.IsValueType)
          {
            wIL.Emit(OpCodes.Box, wInvokeParams[i].ParameterType);
          }
          wIL.Emit(OpCodes.Stelem_Ref);
        }
        wIL.Emit(OpCodes.Ldloc, wLocal);
        wIL.Emit(OpCodes.Ldc_I4, aObjID);
        wIL.Emit(OpCodes.Ldc_I4, aEventIdx);

        MethodInfo wMI = typeof(Controller).GetMethod("HandleEvent", BindingFlags.Static | BindingFlags.Public);
        wIL.Emit(OpCodes.Call, wMI);
        wIL.Emit(OpCodes.Ret);

        wEvent.AddEventHandler(wObj, wDyn.CreateDelegate(wDelType));
      }
      catch (Exception e)
      {
        LogException(aThreadID, e);
        return Result.NETException;
      }
      return Result.Ok;
    }
  }
  #endregion






  #region delphi dll loading
  /// <summary>
  /// Loads the native library, finds its CrossTalkInit export and calls it once with the temp index
  /// of an initial object.
  /// </summary>
  public static class DelphiDLL
  {

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UInt32 DelphiInitDelegate(int aTempObjectID);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LoadLibrary(string dllToLoad);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
    
    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr hModule);

    [DllImport("kernel32.dll")]
    private static extern UInt32 GetCurrentThreadId();



    /// <summary>
    /// The library is freed only when the export is missing; on success the handle stays loaded.
    /// The init object goes into the calling thread's temp list, keyed by the kernel32 thread ID,
    /// and its index is what CrossTalkInit receives. Returns 0 on success; failures throw.
    /// </summary>
    public static int Load(string aLibraryPathname, Object aInitObject)
    {
      IntPtr wHandle = LoadLibrary(aLibraryPathname);
      if (wHandle == IntPtr.Zero) throw new Exception("Could not load DLL");

      IntPtr wInitProc = GetProcAddress(wHandle, "CrossTalkInit");
      if (wInitProc == IntPtr.Zero)
      {
        FreeLibrary(wHandle);
        throw new Exception("Cannot find CrossTalkInit");
      }


      mDelphiInit = (DelphiInitDelegate)Marshal.GetDelegateForFunctionPointer(
                                    wInitProc,
                                    typeof(DelphiInitDelegate));

      List<object> wResults = Controller.ThreadResults(GetCurrentThreadId());
      wResults.Add(aInitObject);
      int wTempObjID = wResults.Count - 1;







      //Everything is in place now. Call the delphi global init function, this will cause
      //DLL-wide Delphi initialization, wire the call back functions, etc.
      mDelphiInit(wTempObjID);

      return 0;
    }



    private static DelphiInitDelegate mDelphiInit;

  }
  #endregion
}
