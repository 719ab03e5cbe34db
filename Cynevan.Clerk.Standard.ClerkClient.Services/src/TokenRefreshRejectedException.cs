/*
 * Exception raised for a rejected token refresh, carrying the HTTP status code along with the
 * message.
 */
using System;
using System.Net;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class TokenRefreshRejectedException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public TokenRefreshRejectedException(HttpStatusCode statusCode, string? message)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
