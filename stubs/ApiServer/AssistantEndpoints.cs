// Stands in for the product's API server (not in the repo): the assistant (uploads, estimates, runs, sessions,
// artifacts, interview) and the pre-submission fix. The "AI" is plain text work on the request's own content.
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Models.Assistant;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZenveVan.StandIn.ApiServer;

internal static class AssistantEndpoints
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const int MinChars = 40, MaxChars = 400_000;

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();

        app.MapGet("/api/assistant/ping", () => Results.Ok(new AssistantPingResponse
        {
            Ok = true, Enabled = true, Version = "stand-in",
            Features = new AssistantFeatureFlagsDto { DocumentAnalysis = true, DefensePrep = true, PracticePack = true, Exam = true, Resume = true, Interview = true, Presentation = true, KnowledgeBase = true, Mentor = true },
        }));
        app.MapPost("/api/assistant/uploads", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return Http.Error(400, "invalid_input");
            var file = (await c.Request.ReadFormAsync()).Files.GetFile("file");
            if (file is null || file.Length == 0) return Http.Error(400, "invalid_input");
            if (file.Length > 20 * 1024 * 1024) return Http.Error(413, "file_too_large");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            List<(int?, string)> pages;
            try { pages = TextTools.Extract(file.FileName, ms.ToArray()); }
            catch (Exception) { return Http.Error(400, "parse_failed"); }
            var upload = new Upload
            {
                UserId = c.Me().Id, FileName = file.FileName, ContentType = file.ContentType ?? "", Bytes = ms.ToArray(),
                Pages = pages, Text = string.Join("\n", pages.Select(p => p.Item2)),
            };
            lock (store.Gate) store.Uploads[upload.Id] = upload;
            return Results.Ok(new AssistantUploadResponse
            {
                UploadId = upload.Id, OriginalFileName = upload.FileName, SizeBytes = upload.Bytes.Length, CharCount = upload.Text.Length,
                TextPreview = TextTools.Short(upload.Text, 300), ExpiresAt = DateTime.UtcNow.AddHours(24),
            });
        });

        // Text of a request: inline text, an upload, an earlier session or a history entry.
        string? TextOf(User u, string? plain, Guid? upload, Guid? session = null, int? history = null)
        {
            lock (store.Gate)
            {
                if (!string.IsNullOrWhiteSpace(plain)) return plain;
                if (upload is { } id && store.Uploads.TryGetValue(id, out var up) && up.UserId == u.Id) return up.Text;
                if (session is { } sid && store.Assistant.TryGetValue(sid, out var s) && s.UserId == u.Id)
                    return s.Detail.InputJson.Contains("plainText", StringComparison.OrdinalIgnoreCase)
                        ? JsonDocument.Parse(s.Detail.InputJson).RootElement.TryGetProperty("plainText", out var p) ? p.GetString() : null
                        : s.Detail.OutputJson;
                if (history is { } hid) return store.History.FirstOrDefault(h => h.Id == hid && h.UserId == u.Id)?.GeneratedText;
                return null;
            }
        }
        static string? CheckText(string? text) =>
            string.IsNullOrWhiteSpace(text) ? "invalid_input" : text.Trim().Length < MinChars ? "text_too_short" : text.Length > MaxChars ? "text_too_long" : null;
        AssistantEstimateResponse Estimate(User u, AssistantTaskType type, int chars, bool plus = false)
        {
            var points = 1 + chars / 5000;
            lock (store.Gate)
            {
                var access = store.Access(u, type);
                return new AssistantEstimateResponse
                {
                    TaskType = type.ToString(), EstimatedBallots = points, MaxBallots = points * 2,
                    IncludedInSubscription = access.Allowed && (!plus || u.PlanId == "student_plus"),
                };
            }
        }
        // Runs one task: checks the input, takes a use of the plan, keeps the session. Business failures are 200 with success:false.
        // A task with ballots=true that the plan doesn't include is paid with the estimate in ballots, charged only on success.
        AssistantTaskResult<T> Run<T>(User u, AssistantTaskType type, object request, string title, string? text, Func<string, T> build,
            Action<AssistantRecord, T>? artifacts = null, bool plus = false, string? error = null, bool ballots = false) where T : class
        {
            error ??= text is null ? null : CheckText(text);
            var estimate = 1 + (text?.Length ?? 0) / 5000;
            var charge = 0;
            if (error is not null) return new() { Success = false, ErrorMessage = error, EstimatedBallots = estimate };
            lock (store.Gate)
            {
                if (plus && store.Access(u, type).Allowed && u.PlanId != "student_plus") return new() { Success = false, ErrorMessage = "subscription_required", EstimatedBallots = estimate };
                if (ballots && !plus && !store.Access(u, type).Allowed)
                {
                    if (u.Balance < estimate) return new() { Success = false, ErrorMessage = "insufficient_balance", EstimatedBallots = estimate };
                    charge = estimate;
                }
                else if (store.Consume(u, type) is { } refused) return new() { Success = false, ErrorMessage = refused, EstimatedBallots = estimate };
            }
            T result;
            try { result = build(text ?? ""); }
            catch (InvalidDataException ex) { return new() { Success = false, ErrorMessage = ex.Message, EstimatedBallots = estimate }; }
            lock (store.Gate)
                if (!store.Spend(u, charge, title)) return new() { Success = false, ErrorMessage = "insufficient_balance", EstimatedBallots = estimate };
            var record = new AssistantRecord
            {
                UserId = u.Id,
                Detail = new AssistantSessionDetailDto
                {
                    Id = Guid.NewGuid(), TaskType = type, Status = AssistantSessionStatus.Completed, Title = TextTools.Short(title, 120),
                    EstimatedBallots = estimate, ActualBallots = charge, CreatedAt = DateTime.UtcNow, CompletedAt = DateTime.UtcNow,
                    InputJson = JsonSerializer.Serialize(request, request.GetType(), Json), OutputJson = JsonSerializer.Serialize(result, Json),
                },
            };
            artifacts?.Invoke(record, result);
            lock (store.Gate) store.Assistant[record.Detail.Id] = record;
            return new() { Success = true, SessionId = record.Detail.Id, Result = result, EstimatedBallots = estimate, ChargedBallots = charge };
        }

        // ---- per-task endpoints ----
        app.MapPost("/api/assistant/document-analysis/estimate", (DocumentAnalysisRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.DocumentAnalysis, TextOf(c.Me(), r.PlainText, r.UploadId)?.Length ?? 0)));
        app.MapPost("/api/assistant/document-analysis", (DocumentAnalysisRequest r, HttpContext c) =>
            Results.Ok(Run(c.Me(), AssistantTaskType.DocumentAnalysis, r, "Анализ: " + (r.FileName ?? "текст"), TextOf(c.Me(), r.PlainText, r.UploadId) ?? "", Analyze)));
        app.MapPost("/api/assistant/defense-prep/estimate", (DefensePrepRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.DefensePrep, TextOf(c.Me(), r.PlainText, r.UploadId, r.SourceSessionId, r.GenerationHistoryId)?.Length ?? 0)));
        app.MapPost("/api/assistant/defense-prep", (DefensePrepRequest r, HttpContext c) =>
            Results.Ok(Run(c.Me(), AssistantTaskType.DefensePrep, r, "Защита: " + (r.FileName ?? r.Discipline ?? "работа"),
                TextOf(c.Me(), r.PlainText, r.UploadId, r.SourceSessionId, r.GenerationHistoryId) ?? "", Defense)));
        app.MapPost("/api/assistant/exam/estimate", (ExamRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.Exam, TextOf(c.Me(), r.PlainText, r.UploadId)?.Length ?? 0)));
        app.MapPost("/api/assistant/exam", (ExamRequest r, HttpContext c) =>
            Results.Ok(Run(c.Me(), AssistantTaskType.Exam, r, "Экзамен: " + r.FileName, TextOf(c.Me(), r.PlainText, r.UploadId) ?? "", t => Exam(t, r),
                error: r.Formats == ExamFormatFlags.None ? "invalid_input" : null)));
        app.MapPost("/api/assistant/practice/estimate", (PracticePackRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.PracticePack, (r.Notes + r.Theme).Length)));
        app.MapPost("/api/assistant/practice", (PracticePackRequest r, HttpContext c) =>
            Results.Ok(Run(c.Me(), AssistantTaskType.PracticePack, r, "Практика: " + r.Organization, null, _ => Practice(r),
                error: string.IsNullOrWhiteSpace(r.StudentFullName) || string.IsNullOrWhiteSpace(r.Organization) || r.Artifacts == PracticePackArtifacts.None ? "invalid_input" : null)));
        app.MapPost("/api/assistant/resume/estimate", (ResumeRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.Resume, (r.Summary + r.Skills).Length)));
        app.MapPost("/api/assistant/resume", (ResumeRequest r, HttpContext c) =>
            Results.Ok(Run(c.Me(), AssistantTaskType.Resume, r, "Резюме: " + r.TargetRole, null, _ => Resume(r),
                error: string.IsNullOrWhiteSpace(r.FullName) || string.IsNullOrWhiteSpace(r.TargetRole) ? "invalid_input" : null)));
        app.MapPost("/api/assistant/presentation/estimate", (PresentationRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.Presentation, TextOf(c.Me(), r.PlainText, r.UploadId, null, r.HistoryId)?.Length ?? 0, r.DefenceMinutes > 0)));
        app.MapPost("/api/assistant/presentation", (PresentationRequest r, HttpContext c) =>
        {
            var u = c.Me();
            var key = r.ClientRequestId is { Length: > 0 } k ? $"{u.Id}:presentation:{k}" : null;
            lock (store.Gate)
                if (key is not null && store.Idempotent.TryGetValue(key, out var done)) return Results.Ok(done);
            var result = Run(u, AssistantTaskType.Presentation, r, "Презентация: " + (string.IsNullOrWhiteSpace(r.Theme) ? r.FileName : r.Theme),
                TextOf(u, r.PlainText, r.UploadId, null, r.HistoryId) ?? "", t => Presentation(t, r), (rec, res) =>
                {
                    rec.Pptx = TextTools.Pptx(res.Slides.Select(s => (s.Title, (IReadOnlyList<string>)(s.Subtitle is { } sub ? [sub, .. s.Bullets] : s.Bullets))).ToList());
                    if (res.Speech is { } speech) rec.Docx = TextTools.Docx("Речь для защиты: " + r.Theme, TextTools.Paragraphs(speech));
                    rec.Detail.Artifacts = new List<AssistantArtifactDto> { Artifact("pptx", "presentation.pptx", Http.Pptx, rec.Pptx.Length) }
                        .Concat(rec.Docx is null ? [] : [Artifact("speech", "speech.docx", Http.Docx, rec.Docx.Length)]).ToList();
                }, plus: r.DefenceMinutes > 0, error: r.SlideCount is < 3 or > 30 ? "invalid_input" : null, ballots: true);
            lock (store.Gate)
                if (key is not null && result.Success) store.Idempotent[key] = result;
            return Results.Ok(result);
        });
        app.MapPost("/api/assistant/interview/estimate", (InterviewStartRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), AssistantTaskType.Interview, (r.TrackContext ?? "").Length)));
        app.MapPost("/api/assistant/interview/start", (InterviewStartRequest r, HttpContext c) =>
        {
            var u = c.Me();
            if (r.QuestionCount is < 1 or > 30 || (r.Track == InterviewTrack.Custom && string.IsNullOrWhiteSpace(r.CustomTrack)))
                return Results.Ok(new InterviewSessionResponse { Success = false, ErrorMessage = "invalid_input" });
            var questions = InterviewQuestions(r);
            var run = Run(u, AssistantTaskType.Interview, r, "Собеседование: " + (r.CustomTrack ?? r.Track.ToString()), null, _ => new InterviewSessionState
            {
                Track = r.Track, Level = r.Level, Mode = r.Mode, CustomTrack = r.CustomTrack, TrackContext = r.TrackContext, TotalQuestions = questions.Count,
                // Simulation asks one question at a time (next); Q&A and test give the whole list with reference answers at once.
                Messages = questions.Take(r.Mode == InterviewMode.Simulation ? 1 : questions.Count)
                    .Select(q => new InterviewMessage { Role = "assistant", Text = q.Q, ReferenceAnswer = q.A }).ToList(),
            }, (rec, state) => { state.SessionId = rec.Detail.Id; rec.Interview = state; rec.Questions = questions.Select(q => q.Q + "\u0001" + q.A).ToList(); });
            return Results.Ok(new InterviewSessionResponse { Success = run.Success, ErrorMessage = run.ErrorMessage, Session = run.Result, EstimatedBallots = run.EstimatedBallots });
        });
        app.MapPost("/api/assistant/interview/{id:guid}/next", (Guid id, InterviewNextRequest r, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (!store.Assistant.TryGetValue(id, out var rec) || rec.UserId != c.Me().Id || rec.Interview is null)
                    return Results.Ok(new InterviewSessionResponse { Success = false, ErrorMessage = "session_not_found" });
                var s = rec.Interview;
                if (s.IsCompleted) return Results.Ok(new InterviewSessionResponse { Success = true, Session = s });
                if (string.IsNullOrWhiteSpace(r.UserAnswer)) return Results.Ok(new InterviewSessionResponse { Success = false, ErrorMessage = "invalid_input", Session = s });
                var reference = rec.Questions[s.AnsweredCount].Split('\u0001')[1];
                s.Messages.Add(new InterviewMessage { Role = "user", Text = r.UserAnswer.Trim() });
                var covered = TextTools.Words(reference).Count(w => r.UserAnswer.Contains(w, StringComparison.OrdinalIgnoreCase));
                var total = Math.Max(1, TextTools.Words(reference).Length);
                s.Messages.Add(new InterviewMessage
                {
                    Role = "assistant", ReferenceAnswer = reference,
                    Text = $"Оценка: ответ покрывает {covered} из {total} ключевых понятий ({100 * covered / total}%). "
                           + (r.UserAnswer.Trim().Length < 60 ? "Ответ краткий — добавьте пример из практики." : "Ответ развёрнутый."),
                });
                s.AnsweredCount++;
                if (s.AnsweredCount >= s.TotalQuestions) s.IsCompleted = true;
                else
                {
                    var next = rec.Questions[s.AnsweredCount].Split('\u0001');
                    s.Messages.Add(new InterviewMessage { Role = "assistant", Text = next[0], ReferenceAnswer = next[1] });
                }
                rec.Detail.OutputJson = JsonSerializer.Serialize(s, Json);
                return Results.Ok(new InterviewSessionResponse { Success = true, Session = s });
            }
        });

        // ---- generic estimate/run (task type + input JSON) ----
        app.MapPost("/api/assistant/estimate", (AssistantEstimateRequest r, HttpContext c) =>
            Results.Ok(Estimate(c.Me(), r.TaskType, r.InputCharCount ?? r.InputJson.Length)));
        app.MapPost("/api/assistant/run", (AssistantRunRequest r, HttpContext c) =>
        {
            var u = c.Me();
            object? result;
            try
            {
                result = r.TaskType switch
                {
                    AssistantTaskType.DocumentAnalysis => Generic<DocumentAnalysisRequest, DocumentAnalysisResult>(r, q => Run(u, r.TaskType, q, "Анализ", TextOf(u, q.PlainText, q.UploadId) ?? "", Analyze)),
                    AssistantTaskType.DefensePrep => Generic<DefensePrepRequest, DefensePrepResult>(r, q => Run(u, r.TaskType, q, "Защита", TextOf(u, q.PlainText, q.UploadId, q.SourceSessionId ?? r.RelatedSessionId, q.GenerationHistoryId) ?? "", Defense)),
                    AssistantTaskType.Exam => Generic<ExamRequest, ExamResult>(r, q => Run(u, r.TaskType, q, "Экзамен", TextOf(u, q.PlainText, q.UploadId) ?? "", t => Exam(t, q))),
                    AssistantTaskType.PracticePack => Generic<PracticePackRequest, PracticePackResult>(r, q => Run(u, r.TaskType, q, "Практика", null, _ => Practice(q))),
                    AssistantTaskType.Resume => Generic<ResumeRequest, ResumeResult>(r, q => Run(u, r.TaskType, q, "Резюме", null, _ => Resume(q))),
                    _ => null,
                };
            }
            catch (JsonException) { result = null; }
            if (result is null) return Results.Ok(new AssistantRunResponse { Success = false, ErrorMessage = "invalid_input", Status = AssistantSessionStatus.Failed });
            dynamic d = result;
            return Results.Ok(new AssistantRunResponse
            {
                Success = d.Success, SessionId = d.SessionId, ErrorMessage = d.ErrorMessage,
                OutputJson = d.Success ? JsonSerializer.Serialize((object)d.Result, Json) : null,
                Status = d.Success ? AssistantSessionStatus.Completed : AssistantSessionStatus.Failed,
            });
        });

        // ---- sessions and artifacts ----
        app.MapGet("/api/assistant/sessions", (int? page, int? pageSize, int? type, HttpContext c) =>
        {
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 100);
            lock (store.Gate)
            {
                var mine = store.Assistant.Values.Where(a => a.UserId == c.Me().Id && (type is null || (int)a.Detail.TaskType == type))
                    .Select(a => a.Detail).OrderByDescending(d => d.CreatedAt).ToList();
                return Results.Ok(new AssistantSessionsPageDto
                {
                    Items = mine.Skip((p - 1) * size).Take(size).Select(d => new AssistantSessionDto
                    {
                        Id = d.Id, TaskType = d.TaskType, Status = d.Status, Title = d.Title, EstimatedBallots = d.EstimatedBallots,
                        ActualBallots = d.ActualBallots, ErrorMessage = d.ErrorMessage, CreatedAt = d.CreatedAt, CompletedAt = d.CompletedAt,
                    }).ToList(),
                    Page = p, PageSize = size, TotalCount = mine.Count,
                });
            }
        });
        app.MapGet("/api/assistant/sessions/{id:guid}", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return store.Assistant.TryGetValue(id, out var a) && a.UserId == c.Me().Id ? Results.Ok(a.Detail) : Http.Error(404, "session_not_found");
        });
        app.MapDelete("/api/assistant/sessions/{id:guid}", (Guid id, HttpContext c) =>
        {
            lock (store.Gate)
                return store.Assistant.TryGetValue(id, out var a) && a.UserId == c.Me().Id && store.Assistant.Remove(id) ? Results.Ok(new { }) : Http.Error(404, "session_not_found");
        });
        app.MapGet("/api/assistant/sessions/{id:guid}/artifact/{kind}", (Guid id, string kind, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (!store.Assistant.TryGetValue(id, out var a) || a.UserId != c.Me().Id) return Http.Error(404, "session_not_found");
                return kind.ToLowerInvariant() switch
                {
                    "pptx" when a.Pptx is not null => Results.File(a.Pptx, Http.Pptx, "presentation.pptx"),
                    "speech" or "docx" when a.Docx is not null => Results.File(a.Docx, Http.Docx, "speech.docx"),
                    _ => Http.Error(404, "artifact_not_found"),
                };
            }
        });

        // ---- pre-submission fix (ballots) ----
        AssistantEstimateResponse? Quote(User u, PreSubmissionRequest r)
        {
            lock (store.Gate)
            {
                if (!store.Uploads.TryGetValue(r.UploadId, out var up) || up.UserId != u.Id || !up.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) return null;
                var points = 2 + TextTools.Paragraphs(up.Text).Count / 100;
                return new AssistantEstimateResponse { TaskType = "PreSubmission", EstimatedBallots = points, MaxBallots = points, IncludedInSubscription = false };
            }
        }
        app.MapPost("/api/pre-submission/quote", (PreSubmissionRequest r, HttpContext c) =>
            Quote(c.Me(), r) is { } q ? Results.Ok(q) : Http.Error(404, "upload_not_found"));
        app.MapPost("/api/pre-submission/fix", (PreSubmissionRequest r, HttpContext c) =>
        {
            var u = c.Me();
            var key = $"{u.Id}:pre:{r.ClientRequestId}";
            if (Quote(u, r) is not { } quote) return Results.Ok(new AssistantTaskResult<PreSubmissionFixResult> { Success = false, ErrorMessage = "invalid_input" });
            PreSubmissionFormattingRules rules;
            try { rules = PreSubmissionFormattingRules.Resolve(r.WelreRio, r.Requirements ?? ""); }
            catch (ArgumentException) { return Results.Ok(new AssistantTaskResult<PreSubmissionFixResult> { Success = false, ErrorMessage = "text_too_long" }); }
            Upload up;
            lock (store.Gate)
            {
                if (r.ClientRequestId.Length > 0 && store.Idempotent.TryGetValue(key, out var done)) return Results.Ok(done);
                if (!store.Spend(u, quote.EstimatedBallots, "Проверка перед сдачей"))
                    return Results.Ok(new AssistantTaskResult<PreSubmissionFixResult> { Success = false, ErrorMessage = "insufficient_balance", EstimatedBallots = quote.EstimatedBallots });
                up = store.Uploads[r.UploadId];
            }
            var (docx, report, fixedCount) = FixDocx(up.Bytes, rules, r.WelreRio);
            var id = Guid.NewGuid();
            var result = new AssistantTaskResult<PreSubmissionFixResult>
            {
                Success = true, SessionId = id, ChargedBallots = quote.EstimatedBallots, EstimatedBallots = quote.EstimatedBallots,
                Result = new PreSubmissionFixResult(report, Path.GetFileNameWithoutExtension(up.FileName) + "-исправлено.docx", fixedCount,
                    report.Findings.Count(f => f.Severity != AuditSeverity.Correct)),
            };
            lock (store.Gate)
            {
                store.PreSubmissions[id] = (u.Id, docx);
                if (r.ClientRequestId.Length > 0) store.Idempotent[key] = result;
            }
            return Results.Ok(result);
        });
        app.MapGet("/api/pre-submission/sessions/{id:guid}/docx", (Guid id, HttpContext c) =>
        {
            lock (store.Gate)
                return store.PreSubmissions.TryGetValue(id, out var s) && s.UserId == c.Me().Id ? Results.File(s.Docx, Http.Docx, "corrected.docx") : Http.Error(404, "session_not_found");
        });
    }

    private static object Generic<TReq, TRes>(AssistantRunRequest r, Func<TReq, AssistantTaskResult<TRes>> run) where TRes : class =>
        run(JsonSerializer.Deserialize<TReq>(r.InputJson, Json) ?? throw new JsonException());

    private static AssistantArtifactDto Artifact(string kind, string name, string type, long size) =>
        new() { Id = Guid.NewGuid(), Kind = kind, FileName = name, ContentType = type, SizeBytes = size, CreatedAt = DateTime.UtcNow };

    private static List<string> Pick(List<string> items, int count) =>
        items.Count <= count ? items : Enumerable.Range(0, count).Select(i => items[i * items.Count / count]).ToList();

    private static string WithKey(List<string> sentences, string key) =>
        sentences.FirstOrDefault(s => s.Contains(key, StringComparison.OrdinalIgnoreCase)) ?? sentences.FirstOrDefault() ?? key;

    public static DocumentAnalysisResult Analyze(string text)
    {
        var sentences = TextTools.Sentences(text);
        var keys = TextTools.KeyWords(text, 6);
        var paragraphs = TextTools.Paragraphs(text);
        var hasConclusion = text.Contains("вывод", StringComparison.OrdinalIgnoreCase) || text.Contains("заключ", StringComparison.OrdinalIgnoreCase);
        var longOnes = sentences.Where(s => s.Split(' ').Length > 35).Take(3).ToList();
        return new DocumentAnalysisResult
        {
            Summary = string.Join(" ", sentences.Take(3)),
            Thesis = Pick(sentences, Math.Min(5, sentences.Count)),
            Strengths = [$"Текст из {paragraphs.Count} абзацев и {sentences.Count} предложений последовательно раскрывает тему.",
                .. keys.Take(3).Select(k => $"Понятие «{k}» раскрыто: {TextTools.Short(WithKey(sentences, k), 160)}")],
            Weaknesses = [.. longOnes.Select(s => "Слишком длинное предложение: " + TextTools.Short(s, 120)),
                .. hasConclusion ? Array.Empty<string>() : ["В тексте не найдено явных выводов."]],
            Remarks = sentences.Where(s => s.Any(char.IsDigit)).Take(3).Select(s => "Проверьте данные: " + TextTools.Short(s, 140)).ToList(),
            Suggestions = [.. hasConclusion ? Array.Empty<string>() : ["Добавьте раздел с выводами."],
                .. longOnes.Select(_ => "Разбейте длинные предложения на короткие."), .. keys.Skip(3).Select(k => $"Поясните термин «{k}» примером.")],
            TeacherQuestions = keys.Select(k => $"Что в вашей работе означает «{k}» и почему это важно?").ToList(),
        };
    }

    public static DefensePrepResult Defense(string text)
    {
        var sentences = TextTools.Sentences(text);
        var keys = TextTools.KeyWords(text, 8);
        var words = string.Join(" ", sentences).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Speech(int n) => "Уважаемая комиссия! " + string.Join(" ", words.Take(n)) + (words.Length > n ? "…" : "") + " Спасибо за внимание.";
        return new DefensePrepResult
        {
            Questions = keys.Select(k => $"Как в работе раскрыто понятие «{k}»?").ToList(),
            Answers = keys.Select(k => WithKey(sentences, k)).ToList(),
            Speech1Min = Speech(120),
            Speech3Min = Speech(360),
            DefenseSpeech = "Уважаемая комиссия! Тема моей работы связана с понятиями: " + string.Join(", ", keys) + ". "
                            + string.Join(" ", Pick(sentences, Math.Min(12, sentences.Count))) + " Спасибо за внимание.",
        };
    }

    public static ExamResult Exam(string text, ExamRequest r)
    {
        var sentences = TextTools.Sentences(text);
        var keys = TextTools.KeyWords(text, 40);
        if (keys.Count == 0) throw new InvalidDataException("parse_failed");
        var result = new ExamResult();
        if (r.Formats.HasFlag(ExamFormatFlags.Tickets))
            result.Tickets = Pick(sentences, Math.Clamp(r.TicketCount, 1, 100)).Select((s, i) => new ExamTicketItem
            {
                Question = $"Билет {i + 1}. Раскройте: «{TextTools.Short(string.Join(' ', s.Split(' ').Take(6)), 80)}»", Answer = s,
            }).ToList();
        if (r.Formats.HasFlag(ExamFormatFlags.Tests))
            result.Tests = keys.Take(Math.Clamp(r.TestCount, 1, 100)).Select((k, i) =>
            {
                var s = WithKey(sentences, k);
                var options = new List<string> { k };
                options.AddRange(keys.Where(x => x != k).Skip(i).Take(3));
                var correct = i % options.Count;
                (options[0], options[correct]) = (options[correct], options[0]);
                var blank = System.Text.RegularExpressions.Regex.Replace(s, System.Text.RegularExpressions.Regex.Escape(k), "_____", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return new ExamTestItem { Question = "Вставьте пропущенное слово: " + blank, Options = options, CorrectIndex = correct };
            }).ToList();
        if (r.Formats.HasFlag(ExamFormatFlags.Flashcards))
            result.Flashcards = keys.Take(Math.Clamp(r.FlashcardCount, 1, 100)).Select(k => new ExamFlashcardItem { Front = k, Back = WithKey(sentences, k) }).ToList();
        if (r.Formats.HasFlag(ExamFormatFlags.OpenQuestions))
            result.OpenQuestions = keys.Take(Math.Clamp(r.OpenQuestionCount, 1, 100)).Select(k => new ExamOpenQuestionItem
            {
                Question = $"Объясните своими словами, что такое «{k}».", Hint = TextTools.Short(WithKey(sentences, k), 120),
            }).ToList();
        return result;
    }

    public static PracticePackResult Practice(PracticePackRequest r)
    {
        var notes = TextTools.Sentences(r.Notes);
        if (notes.Count == 0) notes = [$"Изучение деятельности организации «{r.Organization}» по теме «{r.Theme}»."];
        var result = new PracticePackResult();
        if (r.Artifacts.HasFlag(PracticePackArtifacts.Diary))
            result.DiaryEntries = notes.Select((n, i) => new PracticeDiaryEntry { Content = $"День {i + 1} ({r.Period}): {n}" }).ToList();
        if (r.Artifacts.HasFlag(PracticePackArtifacts.Characteristic))
            result.Characteristic = $"{r.StudentFullName}, группа {r.StudentGroup}, специальность «{r.Specialty}», проходил(а) практику в «{r.Organization}» в период {r.Period}. "
                                    + $"За время практики выполнено: {string.Join(" ", notes.Take(3))} Руководитель: {r.SupervisorTitle} {r.SupervisorName}.";
        if (r.Artifacts.HasFlag(PracticePackArtifacts.IndividualAssignment))
            result.IndividualAssignment = $"Индивидуальное задание студенту {r.StudentFullName}: изучить тему «{r.Theme}» на материалах «{r.Organization}»; "
                                          + string.Join("; ", notes.Select((n, i) => $"{i + 1}) {n.TrimEnd('.')}")) + ".";
        if (r.Artifacts.HasFlag(PracticePackArtifacts.Report))
            result.Report = $"Отчёт по практике\n\nВведение\nПрактика проходила в «{r.Organization}» ({r.Period}). Тема: «{r.Theme}».\n\nОсновная часть\n"
                            + string.Join("\n", notes) + $"\n\nЗаключение\nЦели практики по теме «{r.Theme}» достигнуты.";
        return result;
    }

    public static ResumeResult Resume(ResumeRequest r)
    {
        var md = new System.Text.StringBuilder($"# {r.FullName}\n\n**{r.TargetRole}**\n\n## О себе\n{r.Summary}\n\n## Навыки\n");
        foreach (var s in r.Skills.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) md.Append($"- {s}\n");
        if (r.Experience.Count > 0) md.Append("\n## Опыт работы\n");
        foreach (var e in r.Experience) md.Append($"### {e.Title} — {e.Company} ({e.Period})\n{e.Description}\n\n");
        if (r.Education.Count > 0) md.Append("\n## Образование\n");
        foreach (var e in r.Education) md.Append($"- {e.Institution}, {e.Degree} ({e.Period})\n");
        return new ResumeResult
        {
            Structured = new ResumeStructured { FullName = r.FullName, TargetRole = r.TargetRole, Summary = r.Summary, Skills = r.Skills, Experience = r.Experience, Education = r.Education },
            ResumeMarkdown = md.ToString().TrimEnd(),
            CoverLetterMarkdown = r.IncludeCoverLetter
                ? $"Здравствуйте!\n\nМеня зовут {r.FullName}, я претендую на позицию «{r.TargetRole}». {r.Summary}\n\n"
                  + (r.Experience.FirstOrDefault() is { } x ? $"Мой опыт в {x.Company} ({x.Title}) поможет мне быстро включиться в работу. " : "")
                  + $"Мои ключевые навыки: {r.Skills}.\n\nС уважением,\n{r.FullName}"
                : "",
        };
    }

    public static PresentationResult Presentation(string text, PresentationRequest r)
    {
        var count = r.SlideCount;
        var paragraphs = TextTools.Paragraphs(text);
        // Short lines without a final full stop are headings; the paragraphs after them are their content.
        var sections = new List<(string Title, List<string> Body)>();
        foreach (var p in paragraphs)
        {
            if (p.Length <= 80 && !p.EndsWith('.')) sections.Add((p, []));
            else
            {
                if (sections.Count == 0) sections.Add((TextTools.Short(TextTools.Sentences(p).FirstOrDefault() ?? p, 60), []));
                sections[^1].Body.AddRange(TextTools.Sentences(p));
            }
        }
        var sentences = TextTools.Sentences(text);
        var content = sections.Where(s => s.Body.Count > 0).ToList();
        if (content.Count == 0) content = [("Основные положения", sentences)];
        var theme = string.IsNullOrWhiteSpace(r.Theme) ? sections.FirstOrDefault().Title ?? "Презентация" : r.Theme.Trim();
        var slides = new List<PresentationSlide> { new() { Title = theme, Subtitle = r.FileName, Kind = "title", Bullets = [] } };
        for (var i = 0; i < count - 2; i++)
        {
            var (title, body) = content[i % content.Count];
            var part = i / content.Count;
            var bullets = body.Skip(part * 4).Take(4).Select(b => TextTools.Short(b, 160)).ToList();
            if (bullets.Count == 0) bullets = body.Take(4).Select(b => TextTools.Short(b, 160)).ToList();
            slides.Add(new PresentationSlide { Title = part == 0 ? title : $"{title} ({part + 1})", Bullets = bullets, Notes = string.Join(" ", bullets) });
        }
        slides.Add(new PresentationSlide { Title = "Выводы", Kind = "conclusion", Bullets = content.Select(c => TextTools.Short(c.Body.LastOrDefault() ?? c.Title, 140)).Take(4).ToList() });
        string? speech = null;
        if (r.DefenceMinutes > 0)
        {
            var words = r.DefenceMinutes * 120;
            var all = string.Join(" ", slides.Skip(1).SelectMany(s => s.Bullets)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            speech = $"Уважаемая комиссия! Представляю работу «{theme}».\n" + string.Join(" ", all.Take(words)) + "\nСпасибо за внимание.";
        }
        return new PresentationResult { Slides = slides, Speech = speech };
    }

    private static List<(string Q, string A)> InterviewQuestions(InterviewStartRequest r)
    {
        var area = r.Track switch
        {
            InterviewTrack.Programming => "разработке программ", InterviewTrack.Management => "управлении", InterviewTrack.Economics => "экономике",
            InterviewTrack.Law => "праве", InterviewTrack.Marketing => "маркетинге", InterviewTrack.Custom => r.CustomTrack!.Trim(), _ => "вашей области",
        };
        var depth = r.Level switch { InterviewLevel.Junior => "базовом", InterviewLevel.Senior => "экспертном", _ => "рабочем" };
        var topics = TextTools.KeyWords(r.TrackContext, r.QuestionCount);
        var fallback = new[] { "опыт", "задачи", "ошибки", "команда", "обучение", "результаты", "инструменты", "приоритеты", "качество", "сроки" };
        return Enumerable.Range(0, r.QuestionCount).Select(i =>
        {
            var topic = i < topics.Count ? topics[i] : fallback[i % fallback.Length];
            return ($"Вопрос {i + 1} ({depth} уровне, {area}): расскажите, как вы работаете с темой «{topic}».",
                $"Хороший ответ называет тему «{topic}», приводит пример из практики в {area} и объясняет результат.");
        }).ToList();
    }

    /// <summary>Applies the requested font, size, line spacing and margins; reports what was fixed and what was left.</summary>
    private static (byte[] Docx, PreSubmissionReport Report, int Fixed) FixDocx(byte[] source, PreSubmissionFormattingRules rules, bool welreRio)
    {
        using var ms = new MemoryStream();
        ms.Write(source);
        var findings = new List<DocumentAuditFinding>();
        int fixedCount = 0, paragraphs = 0;
        using (var doc = WordprocessingDocument.Open(ms, true))
        {
            var body = doc.MainDocumentPart!.Document!.Body!;
            foreach (var p in body.Descendants<W.Paragraph>())
            {
                paragraphs++;
                var props = p.ParagraphProperties ??= new W.ParagraphProperties();
                var spacing = props.SpacingBetweenLines ??= new W.SpacingBetweenLines();
                if (spacing.Line?.Value != rules.LineTwips.ToString()) { spacing.Line = rules.LineTwips.ToString(); spacing.LineRule = W.LineSpacingRuleValues.Auto; fixedCount++; }
                foreach (var run in p.Elements<W.Run>())
                {
                    var rp = run.RunProperties ??= new W.RunProperties();
                    if (rp.RunFonts?.Ascii?.Value != rules.Font) { rp.RunFonts = new W.RunFonts { Ascii = rules.Font, HighAnsi = rules.Font, ComplexScript = rules.Font }; fixedCount++; }
                    if (rp.FontSize?.Val?.Value != rules.FontHalfPoints.ToString()) { rp.FontSize = new W.FontSize { Val = rules.FontHalfPoints.ToString() }; fixedCount++; }
                }
            }
            var section = body.Elements<W.SectionProperties>().LastOrDefault() ?? body.AppendChild(new W.SectionProperties());
            section.RemoveAllChildren<W.PageMargin>();
            section.Append(new W.PageMargin { Left = rules.Left, Right = rules.Right, Top = rules.Top, Bottom = rules.Bottom });
            fixedCount++;
            doc.MainDocumentPart.Document.Save();
            var text = body.InnerText;
            findings.Add(new DocumentAuditFinding(AuditSeverity.Correct, "font", "Документ", $"Шрифт {rules.Font}, {rules.FontHalfPoints / 2m} пт"));
            findings.Add(new DocumentAuditFinding(AuditSeverity.Correct, "spacing", "Документ", $"Межстрочный интервал {rules.LineTwips / 240m}"));
            findings.Add(new DocumentAuditFinding(AuditSeverity.Correct, "margins", "Документ", "Поля страницы приведены к требованиям"));
            if (!text.Contains("литератур", StringComparison.OrdinalIgnoreCase) && !text.Contains("источник", StringComparison.OrdinalIgnoreCase))
                findings.Add(new DocumentAuditFinding(AuditSeverity.Attention, "bibliography_missing", "Документ", "Не найден список литературы: добавьте его вручную"));
            if (!text.Contains("введение", StringComparison.OrdinalIgnoreCase))
                findings.Add(new DocumentAuditFinding(AuditSeverity.Attention, "introduction_missing", "Документ", "Не найден раздел «Введение»"));
        }
        return (ms.ToArray(), new PreSubmissionReport(findings, paragraphs, welreRio ? "WelreRio" : "Gost732"), fixedCount);
    }
}
