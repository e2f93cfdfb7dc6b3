/*
 * Defines the outcome of an offline activation (token, server time, expiry and verify-by time) and
 * an exception that carries an integer status and a short code for rejected offline requests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CloudServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Desktop;

public sealed record OfflineActivationResult(
    string LicenseToken,
    DateTime ServerTime,
    DateTime ExpiresAt,
    DateTime VerifyBy);

/// <summary>
/// The message becomes Exception.Message. Code falls back to "offline_request_rejected" when the
/// caller does not supply one.
/// </summary>
public sealed class OfflineRequestException(int status, string message, string code = "offline_request_rejected") : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
