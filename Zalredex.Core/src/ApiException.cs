namespace Zalredex.Core;

/// <summary>
/// Every failure of an <see cref="ApiClient"/> call: an error reply (ApiError body), a transport
/// failure or a timeout. A timeout is not an OperationCanceledException, so background loops that
/// take cancellation as shutdown keep running.
/// </summary>
public sealed class ApiException : Exception
{
    /// <param name="message">Technical text: ApiError.error or the transport message.</param>
    /// <param name="displayMessage">Turkish text shown to the user.</param>
    public ApiException(string message, string displayMessage, string? errorCode = null, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        DisplayMessage = displayMessage;
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string DisplayMessage { get; }

    /// <summary>ApiError.code, e.g. "DEVICE_IDENTITY_OFF".</summary>
    public string? ErrorCode { get; }

    /// <summary>HTTP status; null for transport failures and timeouts.</summary>
    public int? StatusCode { get; }

    public bool IsEndpointMissing => StatusCode == 404;
}
