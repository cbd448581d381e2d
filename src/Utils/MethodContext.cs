/*
 * Wraps one method's logging scope. The constructor pushes a "Method" property onto the Serilog
 * log context and, when headerAndFooter is set, logs a Started debug line. Dispose logs the
 * matching Completed line and pops the property, so every event logged in between carries the
 * method name.
 */
using Microsoft.UI.Xaml;

using Serilog;
using Serilog.Configuration;
using Serilog.Context;

namespace CruiseControlMigrationUI.Utils;

public class MethodContext : IDisposable
{
	private readonly IDisposable logContext;
	private readonly string methodname;
	private readonly ILogger classLogger;
	private readonly bool headerAndFooter;

	public MethodContext(ILogger classLogger, string methodName, bool headerAndFooter)
	{
		this.classLogger = classLogger;
		methodname = methodName;
		this.headerAndFooter = headerAndFooter;
		logContext = LogContext.PushProperty("Method", methodName);
		if (headerAndFooter)
		{
			classLogger.Debug("----- Started {@MethodName} -----", methodName);
		}
	}

	private bool disposedValue;

	protected virtual void Dispose(bool disposing)
	{
		// Only the first Dispose logs the footer and pops the context.
		if (!disposedValue)
		{
			if (disposing)
			{
				if (headerAndFooter)
				{
					classLogger.Debug("----- Completed {@MethodName} -----", methodname);
				}
				logContext.Dispose();
			}
			disposedValue = true;
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
