using System;

namespace BriteNor.BCOP.Agent.Tasks.Exceptions;

/// <summary>
/// Exception thrown for task preparation failures
/// </summary>
internal class TaskPreparationException : Exception
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="message">The normal message of the exception</param>
    /// <param name="innerException">The inner exception, if available</param>
    public TaskPreparationException(string message, Exception? innerException = null) : base(message, innerException) { }
}
