/*
 * Wraps API answers in a success flag, an optional message and an optional payload. The two
 * factories fill these consistently, and the HTTP status travels with the object but stays out of
 * the JSON.
 */
using System.Text.Json.Serialization;

namespace CloudServer.Models.Common;

/// <summary>The envelope of the API's answers.</summary>
public class ApiResponse<T>
{
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
    /// <summary>
    /// Defaults to 200 unless a factory passes another code.
    /// </summary>
    [JsonIgnore] public int StatusCode { get; set; } = 200;

    public static ApiResponse<T> Success(T data, string? message = null, int statusCode = 200) =>
        new() { IsSuccess = true, Data = data, Message = message, StatusCode = statusCode };

    public static ApiResponse<T> Fail(string message, int statusCode = 400) =>
        new() { IsSuccess = false, Message = message, StatusCode = statusCode };
}
