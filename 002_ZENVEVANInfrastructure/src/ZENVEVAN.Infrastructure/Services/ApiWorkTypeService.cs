/*
 * Implements the work-type repository against the server's /api/worktypes endpoints, following the
 * same pattern as the teacher client. Each method sends one HTTP request, and a shared
 * EnsureSuccessAsync check raises HttpRequestException on failure with the action text, status
 * code, reason phrase and body. Update and delete check the id locally first. Only GetAllAsync
 * deserializes a reply; the other calls report success solely by not throwing.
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

public class ApiWorkTypeService : IWorkTypeRepository
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ApiWorkTypeService> _logger;

    public ApiWorkTypeService(HttpClient httpClient, ILogger<ApiWorkTypeService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Non-success responses are read to the end so the server's body text is included in the
    /// exception message.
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

    public async Task<IReadOnlyList<WorkTypeDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync("/api/worktypes", cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось получить список типов работ");

        // A JSON null body is returned as an empty list.
        var items = await response.Content.ReadFromJsonAsync<List<WorkTypeDefinition>>(cancellationToken: cancellationToken);
        return items ?? new List<WorkTypeDefinition>();
    }

    public async Task AddAsync(WorkTypeDefinition workType, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/worktypes", workType, cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось добавить тип работы");
    }

    public async Task UpdateAsync(WorkTypeDefinition workType, CancellationToken cancellationToken = default)
    {
        // The id is validated first because it becomes the /api/worktypes/{id} segment. Zero or
        // negative ids throw InvalidOperationException without contacting the server.
        if (workType.Id <= 0)
        {
            throw new InvalidOperationException("Для обновления типа работы требуется корректный Id.");
        }

        var response = await _httpClient.PutAsJsonAsync($"/api/worktypes/{workType.Id}", workType, cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось обновить тип работы");
    }

    /// <summary>
    /// Ids are long here, unlike the int ids used for teachers. Values of zero or below are refused
    /// before the DELETE is sent.
    /// </summary>
    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Для удаления типа работы требуется корректный Id.");
        }

        var response = await _httpClient.DeleteAsync($"/api/worktypes/{id}", cancellationToken);
        await EnsureSuccessAsync(response, "Не удалось удалить тип работы");
    }

}
