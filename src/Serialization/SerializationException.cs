using System;

namespace Avalonia.Controls.Documents.Serialization;

/// <summary>
/// Describes an error that occurs when serializer failed to serialize a document or deserialize it.
/// </summary>
/// <include file="../Common.xml" path="TopClass/MinimalRemarks/*" />
public class SerializationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SerializationException"/> class.
    /// </summary>
    public SerializationException()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerializationException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">
    /// The error message that explains the reason for the exception.
    /// </param>
    public SerializationException(string message)
        : base(message)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerializationException"/> class with a specified error message and exception.
    /// </summary>
    /// <param name="message">
    /// The error message that explains the reason for the exception.
    /// </param>
    /// <param name="innerException">
    /// The exception that is the cause of the current exception.
    /// </param>
    public SerializationException(string message, Exception? innerException)
        : base(message, innerException)
    { }
}
