/*
 * Implements the teacher repository by calling the server's /api/teachers endpoints over the
 * injected HttpClient. Each public method sends one request and passes the response to
 * EnsureSuccessAsync, which turns any non-success status into an HttpRequestException. Only
 * GetAllAsync reads a result, and update and delete validate the id locally before sending
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Services;

public class ApiTeacherService : ITeacherRepository
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ApiTeacherService> _logger;

    public ApiTeacherService(HttpClient httpClient, ILogger<ApiTeacherService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Reads the error body so the server's explanation ends up in the exception message, formatted
    /// as "action: 404 Not Found. body".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string action)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        throw new HttpRequestException($"{action}: {(int)response.StatusCode} {response.ReasonPhrase}. {body}");
    }

    public async Task<IReadOnlyList<Teacher>> GetAllAsync(string? university = null, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace university means no filter. Otherwise the value is
        // percent-encoded, so "A B" becomes university=A%20B.
        var url = string.IsNullOrWhiteSpace(university)
            ? "/api/teachers"
            : $"/api/teachers?university={Uri.EscapeDataString(university)}";

        var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось получить список преподавателей");

        var teachers = await response.Content.ReadFromJsonAsync<List<Teacher>>(cancellationToken: cancellationToken);
        // A JSON null body yields an empty list rather than null.
        return teachers ?? new List<Teacher>();
    }

    public async Task AddAsync(Teacher teacher, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/teachers", teacher, cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось добавить преподавателя");
    }

    public async Task UpdateAsync(Teacher teacher, CancellationToken cancellationToken = default)
    {
        // The id becomes the route segment, so ids of zero or below are rejected before any
        // request is sent.
        if (teacher.Id <= 0)
        {
            throw new InvalidOperationException("Для обновления преподавателя требуется корректный Id.");
        }

        var response = await _httpClient.PutAsJsonAsync($"/api/teachers/{teacher.Id}", teacher, cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось обновить преподавателя");
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        // Same guard as update: a non-positive id throws InvalidOperationException without
        // contacting the server.
        if (id <= 0)
        {
            throw new InvalidOperationException("Для удаления преподавателя требуется корректный Id.");
        }

        var response = await _httpClient.DeleteAsync($"/api/teachers/{id}", cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось удалить преподавателя");
    }

}
