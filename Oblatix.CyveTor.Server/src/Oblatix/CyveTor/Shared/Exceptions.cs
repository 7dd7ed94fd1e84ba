namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A requested item does not exist; web requests answer it with 404.
/// </summary>
public class NotFoundException(string? message = null) : Exception(message);

/// <summary>
/// The operation is not valid in the current state; web requests answer it with 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

/// <summary>
/// An argument of the operation is not valid; web requests answer it with 400.
/// </summary>
public class ArgumentValidationException(string message) : Exception(message);
