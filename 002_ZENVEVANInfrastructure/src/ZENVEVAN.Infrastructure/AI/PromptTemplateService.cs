/*
 * Builds the prompt text for AI generation of academic works from a base template with
 * {placeholder} tokens plus a per-template hint string. The constructor first installs built-in
 * defaults, then tries to replace them from a JSON file in the application base directory under
 * Resources/Prompts. A missing file, a null deserialization result or any exception leaves or
 * restores the defaults. ApplyTemplate fills each placeholder from the request, student, teacher
 * and structure list by chained replacement, while BuildPrompt returns a fixed prompt that ignores
 * the loaded template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.AI;

public class PromptTemplateService : ITemplateService
{
    private readonly ILogger<PromptTemplateService> _logger;
    /// <summary>
    /// Keys are template names as returned by GetAvailableTemplates and looked up by ApplyTemplate
    /// with the default case-sensitive comparison; values fill {templateHint}.
    /// </summary>
    private Dictionary<string, string> _templateHints = new();
    private string _basePrompt = string.Empty;
    private string _fallbackTemplate = string.Empty;

    public PromptTemplateService(ILogger<PromptTemplateService> logger)
    {
        _logger = logger;
        // Setting defaults before the try gives every field a usable value; each failure path
        // below reloads them, which also discards anything assigned before an exception, such as a
        // file whose "templates" is null failing inside the loop after _basePrompt was set.
        LoadDefaultTemplates();
        try
        {
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Prompts", "prompt-templates.json");
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("Файл шаблонов промптов не найден по пути {Path}, используются значения по умолчанию.", filePath);
                LoadDefaultTemplates();
                return;
            }

            var json = File.ReadAllText(filePath);
            // Case-insensitive matching lets "basePrompt" and "BasePrompt" bind to the same
            // property.
            var config = JsonSerializer.Deserialize<PromptTemplateConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (config == null)
            {
                _logger.LogError("Не удалось десериализовать файл шаблонов промптов.");
                LoadDefaultTemplates();
                return;
            }

            // An empty value in the file falls back to the default, so a file with only templates
            // still gets the built-in base prompt and "Стандартный" as fallback.
            _basePrompt = string.IsNullOrEmpty(config.BasePrompt) ? GetDefaultBasePrompt() : config.BasePrompt;
            _fallbackTemplate = string.IsNullOrEmpty(config.FallbackTemplate) ? "Стандартный" : config.FallbackTemplate;
            // The file's list replaces the defaults rather than merging with them, so a file
            // listing only "Технический" exposes just that one template; a repeated name keeps its
            // last hint because the indexer overwrites instead of throwing.
            _templateHints = new Dictionary<string, string>();
            foreach (var t in config.Templates)
            {
                _templateHints[t.Name] = t.Hint;
            }
            _logger.LogInformation("Загружено {Count} шаблонов промптов.", _templateHints.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки шаблонов промптов, используются значения по умолчанию.");
            LoadDefaultTemplates();
        }
    }

    private void LoadDefaultTemplates()
    {
        _basePrompt = GetDefaultBasePrompt();
        _fallbackTemplate = "Стандартный";
        _templateHints = new Dictionary<string, string>
        {
            ["Стандартный"] = "Сбалансируй теорию и практику, сохраняя академический нейтральный стиль.",
            ["Технический"] = "Сделай акцент на технической части: методах, алгоритмах, формулах и практических примерах.",
            ["Гуманитарный"] = "Сделай акцент на аналитике источников, аргументации, историческом и методологическом контексте."
        };
    }

    private static string GetDefaultBasePrompt()
    {
        return @"Напиши {workType} на русском языке по теме ""{theme}"".
Дисциплина: {discipline}.

Студент: {studentFullName}, группа {studentGroup}, направление {studentDirection}.
Преподаватель: {teacherFullName}, должность {teacherPosition}, факультет {teacherFaculty}.

Структура работы (строго соблюдай):
{structure}

Шаблон генерации: {templateName}.
Дополнительный фокус шаблона: {templateHint}
Дополнительные требования пользователя: {requestText}
Дополнительная информация: {additionalInfo}
Материалы из приложенных файлов:
{attachedFiles}

{formattingInstructions}";
    }

    public List<string> GetAvailableTemplates()
    {
        // Returns a copy of the keys, so callers cannot change the loaded templates through the
        // list.
        return new List<string>(_templateHints.Keys);
    }

    public string ApplyTemplate(string templateName, WorkRequest request, Student student, Teacher teacher, List<string> structure)
    {
        // Each section becomes a bullet line, e.g. ["Введение", "Заключение"] gives "- Введение\n-
        // Заключение".
        var structureText = string.Join("\n", structure.ConvertAll(s => $"- {s}"));
        // An unknown name uses the fallback template's hint, and an empty hint if the fallback
        // name is not loaded either; {templateName} still receives the name that was requested.
        if (!_templateHints.TryGetValue(templateName, out var hint))
        {
            _templateHints.TryGetValue(_fallbackTemplate, out hint);
            hint ??= string.Empty;
        }

        var attachedContent = string.IsNullOrWhiteSpace(request.AttachedFilesContent)
            ? "Не приложены."
            : request.AttachedFilesContent;

        var requestText = string.IsNullOrWhiteSpace(request.RequestText)
            ? "Без дополнительных пожеланий."
            : request.RequestText;

        var formattingInstructions = AcademicGenerationInstructions.GetFormattingInstructions(request);

        // Replacements run in sequence, so a placeholder token inside an earlier inserted value is
        // filled by a later call; formatting instructions go in first, so any tokens they contain
        // get replaced too, and a theme containing "{studentGroup}" would end up showing the
        // group.
        return _basePrompt
            .Replace("{formattingInstructions}", formattingInstructions)
            .Replace("{workType}", request.WorkType)
            .Replace("{theme}", request.Theme)
            .Replace("{discipline}", request.Discipline)
            .Replace("{studentFullName}", student.FullName)
            .Replace("{studentGroup}", student.Group)
            .Replace("{studentDirection}", student.Direction)
            .Replace("{teacherFullName}", teacher.FullName)
            .Replace("{teacherPosition}", teacher.Position)
            .Replace("{teacherFaculty}", teacher.Faculty)
            .Replace("{structure}", structureText)
            .Replace("{templateName}", templateName)
            .Replace("{templateHint}", hint)
            .Replace("{requestText}", requestText)
            .Replace("{additionalInfo}", request.AdditionalInfo ?? string.Empty)
            .Replace("{attachedFiles}", attachedContent);
    }

    /// <summary>
    /// Uses none of the loaded templates or hints and interpolates the three arguments directly
    /// into a fixed prompt.
    /// </summary>
    public string BuildPrompt(string theme, string workType, string attachedFilesContent)
    {
        // Фоллбэк-реализация без шаблонов
        return $@"Ты — академический ассистент. Напиши {workType} на русском языке по теме ""{theme}"".
Учитывай материалы: {attachedFilesContent}.
Структура: Введение, Основная часть, Заключение, Список использованных источников.
Стиль — научный, без лишних комментариев, только готовый текст работы. ОГРАНИЧЕНЯ!!! Ты НЕ должен писать титульный лист, Ты НЕ должен писать ничего, что идёт до содержания. Ты ОБЯЗАН начинать с содержания или введения (см. по типу работы)";
    }

    /// <summary>
    /// Mirrors the JSON file: a base prompt, a list of name/hint pairs and the fallback template
    /// name.
    /// </summary>
    private class PromptTemplateConfig
    {
        public string BasePrompt { get; set; } = string.Empty;
        public List<TemplateEntry> Templates { get; set; } = new();
        public string FallbackTemplate { get; set; } = string.Empty;
    }

    private class TemplateEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Hint { get; set; } = string.Empty;
    }
}
