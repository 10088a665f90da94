/*
 * Hands out loggers from an injected ILoggerFactory, either by category name or by the category of
 * a type argument.
 */
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

public class LoggingService
{
    private readonly ILoggerFactory _loggerFactory;

    public LoggingService(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public ILogger GetLogger(string categoryName)
    {
        return _loggerFactory.CreateLogger(categoryName);
    }

    public ILogger GetLogger<T>()
    {
        return _loggerFactory.CreateLogger<T>();
    }
}
