/*
 * Wraps a single log4net logger behind static methods for each level. It also adds helpers for
 * hex-dumping byte arrays, writing method entry and exit lines, and pushing nested diagnostic
 * contexts. The static constructor runs once before first use: it records the process name as the
 * global "LogName" property, loads Log4Net.xml from the application base folder, and only then
 * gets the logger named "root". Every logging method forwards to that logger, so the XML file
 * decides which levels and appenders actually produce output.
 */
using System;
using System.Text;
using log4net;
using log4net.Config;

using System.IO;
using System.Diagnostics;
using System.Security.Principal;



namespace EasyDocumentCreator.SNS.Logger
{
      public static class LOG
      {

          static readonly log4net.ILog _logger ;
          static bool _logInitialized=false;
          static readonly Object _lock = new Object();

        


          /// <summary>
          /// Each byte becomes two lowercase hex digits with no separators, so {0x0A, 0xFF} gives
          /// "0aff". Null and zero-length input both return the fixed text instead.
          /// </summary>
          public static string ByteArrayToStringForLog(byte[] ba)
          {
              if (ba == null || ba.Length <= 0)
              {
                  return "Array is Empty";
              }
              StringBuilder hex = new StringBuilder(ba.Length * 2);
              foreach (byte b in ba)
                  hex.AppendFormat("{0:x2}", b);
              return hex.ToString();
          } 



          static LOG()
          {
              try
              {
                  // The property is set before configuration runs, so it already exists when the
                  // XML is read.
                  GlobalContext.Properties["LogName"] = Process.GetCurrentProcess().ProcessName;
              }
              catch (Exception)
              {
                  GlobalContext.Properties["LogName"] = AppDomain.CurrentDomain.FriendlyName;
              }

              EnsureInitialized();
              // _logger is readonly, so this is the only place it can be assigned.
              _logger = LogManager.GetLogger("root");
             
          }



          /// <summary>
          /// log4net keeps this context stack per thread, so each push needs a matching PopNDC on
          /// the same thread. Otherwise later messages on that thread keep the extra context.
          /// </summary>
          public static void PushNDC(string ndc)
          {
              log4net.NDC.Push(ndc);
          }


          /// <summary>
          /// Removes the most recently pushed context on the current thread.
          /// </summary>
          public static void PopNDC(string ndc)
          {
              log4net.NDC.Pop();
          }

          public static void Debug(string message)
          {
              _logger.Debug(message);
          }

          public static void Debug(string format, params object[] arguments)
          {
              _logger.DebugFormat(format , arguments);
          }

          public static void Info(string message)
          {
              _logger.Info(message);
          }
          //exception logging
          public static void Info(Exception e)
          {
              _logger.InfoFormat("Exception : {0}, {1}", e.Source, e.Message);
          }
          //info logging for any method entry points
          public static void MethodEntry(object objectOfMethod, string methodName)
          {
              // objectOfMethod must not be null, because GetType on null throws
              // NullReferenceException. The logged name is the runtime type, for example "Start
              // Save of Namespace.Document".
              _logger.InfoFormat("Start {0} of {1}", methodName, objectOfMethod.GetType());
          }

          public static void MethodEntry(string methodName, string format, params object[] objects)
          {
              // The arguments are formatted first and the result is passed as a value, so braces
              // produced by the arguments are not read as placeholders a second time. For example,
              // MethodEntry("Save", "id={0}", 7) logs "Start Save with id=7".
              string argspec = string.Format(format, objects);
              _logger.InfoFormat("Start {0} with {1}", methodName, argspec);
          }

          public static void MethodEntry( string methodName)
          {
              _logger.InfoFormat("Start {0}", methodName);
          }
          //info logging for any method exit points
          public static void MethodExit(object objectOfMethod, string methodName)
          {
              _logger.InfoFormat("Exit {0} of {1}", methodName, objectOfMethod.GetType());
          }
      

          public static void MethodExit(string methodName, string format, params object[] objects)
          {
              string argspec = string.Format(format, objects);
              _logger.InfoFormat("Exit {0} with {1}", methodName, argspec);
          }

          public static void MethodExit(string methodName)
          {
              _logger.InfoFormat("Exit {0}", methodName);
          }

          public static void Info(string format, params object[] arguments)
          {
              _logger.InfoFormat(format, arguments);
          }

          public static void Error(string message)
          {
              _logger.Error(message);
          }

          public static void Error(string format, params object[] arguments)
          {
              _logger.ErrorFormat(format, arguments);
          }

          public static void Error(Exception e)
          {
              // Unlike Info(Exception) and Warn(Exception), this adds the stack trace on a second
              // line.
              _logger.ErrorFormat("Exception : {0}, {1}\n{2}", e.Source, e.Message, e.StackTrace);
          }

          public static void Fatal(string message)
          {
              _logger.Fatal(message);
          }

          public static void Fatal(string format, params object[] arguments)
          {
              _logger.FatalFormat(format, arguments);
          }

          public static void Warn(string message)
          {
              _logger.Warn(message);
          }

          public static void Warn(Exception e)
          {
              _logger.WarnFormat("Exception : {0}, {1}", e.Source, e.Message);
          }

          public static void Warn(string format, params object[] arguments)
          {
              _logger.WarnFormat(format, arguments);
          }

          private static void initialize()
          {
              // Initialize Logging here.
              FileInfo l4n=new FileInfo(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Log4Net.xml"));
              // ConfigureAndWatch also reloads the configuration if the file changes while the
              // program runs.
              XmlConfigurator.ConfigureAndWatch(l4n);
              _logInitialized = true;
          }

          private static void EnsureInitialized()
          {
              // Only the static constructor calls this, so the flag is still false here and the
              // file is loaded once per application domain.
              if (!_logInitialized)
              {
                  initialize();
              }
          }
      }
}
