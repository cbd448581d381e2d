using Serilog;
using Serilog.Context;

namespace CruiseControlMigrationUI.Utils
{
    public class Logging
    {
        public static ILogger ClassLogger(Type t)
        {
            // Uses the short type name, so classes with the same name in different namespaces
            // share one context.
            return Log.ForContext("SourceContext", t.Name);
        }

        /// <summary>
        /// Generic shorthand for ClassLogger(typeof(T)).
        /// </summary>
        public static ILogger ClassLogger<T>() => ClassLogger(typeof(T));

        /// <summary>
        /// Sets up logging context and logs entry/exit for a given method.
        /// If headerAndFooter is false, will just set the logging context as "methodName".
        /// Returns a value that needs to be disposed of (ideally with "using") when the
        /// method exits.
        /// </summary>
        /// <param name="classLogger">The logging context for the class (use <see cref="ClassLogger"/>)</param>
        /// <param name="methodName">The name of the method</param>
        /// <param name="headerAndFooter">Whether or not to log "entry/exit"</param>
        /// <example>
        ///  static readonly ILogger _log = Logging.ClassLogger<ClassName>();
        ///  public void RunSomething()
        ///  {
        ///    using (Logging.MethodContext(_log, "RunSomething")) {
        ///      _log.Information("This will be logged in RunSomething's context");
        ///    }
        ///    _log.Information("This will not");
        ///  }
        /// </example>
        public static IDisposable MethodContext(ILogger classLogger, string methodName, bool headerAndFooter = true)
{
    // Disposing the returned object ends the method context, so it must be disposed on every path,
    // including exceptions; a using block guarantees this.
    return new MethodContext(classLogger, methodName, headerAndFooter);
}
    }
}
