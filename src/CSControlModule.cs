using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;

namespace NetCache
{
  internal class Logger
  {
    private static string traceFileName = "";
    public static string Pid;
    public static bool logging=false;

    // The instance of the logger that we're using.
    private static Logger instance=null;

    // Hidden constructor because this is a singleton
    private Logger()
    {
    }

    public static void ResetInstance()
    {
        instance=null;
        // Clearing the name makes the next initialisation rebuild the path from the current folder
        // and Pid.
        traceFileName="";
    }

    public static Logger GetInstance()
    {

      // If the instance object has not been created yet,
      // create it now and initialise logging.

      if (instance==null)
      {
          instance=new Logger();
          Logger.InitLogging();
      }

      return instance;
    }

    public static void InitLogging()
    {
        // Clear the instance if logging is turned off; no trace file is begun then.
        if(!logging)
        {
            instance=null;
            return;
        }

        // Begin trace file
        try
        {
            // The path is built once and then reused, so Pid must be set before the first
            // GetInstance call to appear in the name.
            if(traceFileName.Length==0)
            {
                traceFileName=Directory.GetCurrentDirectory();
                // A root folder such as C:\ already ends in a separator, and this avoids doubling
                // it.
                if(!traceFileName.EndsWith("\\"))
                {
                    traceFileName+="\\";
                }
                traceFileName+="NetTraceFile"+Pid+".txt";
            }
            
            // FileMode.Create truncates any existing file, so each initialisation starts a fresh
            // trace for this path.
            FileStream fs=new FileStream(traceFileName,FileMode.Create);
            StreamWriter sw=new StreamWriter(fs);

            sw.WriteLine("CLR Control Module - logging begins "+DateTime.Now.ToString());
            sw.Close();
            fs.Close();
        }
        catch(Exception )
        {
            // Reset the instance
            instance=null;
        }
    }

    public void LogMessage(string Message)
    {
        // See if we're even logging or not.
        if (!logging)
        {
          return;
        }

        // The file is opened and closed for every message, so it is not held open between writes.
        FileStream fs=new FileStream(traceFileName,FileMode.Append);
        StreamWriter sw=new StreamWriter(fs);

        sw.WriteLine(Message);
        sw.Close();
        fs.Close();
    }
  }
}

/// <summary>
/// Only RETURN_IS_OBJECT is positive; every failure code is negative.
/// </summary>
public enum errorReturns
{
  RETURN_IS_OBJECT=1,
  ASSEMBLY_NAME_INVALID=-1,
  METHOD_NOT_FOUND=-2,
  ASSEMBLY_NOT_FOUND=-3,
  NAMESPACE_CLASS_NOT_FOUND=-4,
  NAMESPACE_CLASS_FAILED=-5,
  DELEGATE_EXPORT_FAILED=-6,
  SHUTDOWN_FAILED=-7,
  DISPOSE_FAILED=-8,
  EVENT_HANDLERS_FAILED=-9,
  METHOD_FAILED=-10,
  OBJECT_NOT_FOUND=-11,
}

/// <summary>
/// Values are powers of two, so options can be combined as bit flags.
/// </summary>
public enum loadTypes
{
  ASSEMBLY=1,
  STRONG=2,
  VERSION=4,
  CULTURE=8,
  EVIDENCE=16,
  FILEPATH=32
}
