// Stands in for the product's API server (not in the repo): knowledge base, source library, scientific sources
// (a small catalogue held here: OpenAlex/Crossref/OpenLibrary are never reached) and the AI mentor.
using System.Security.Cryptography;
using System.Text;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Mentor;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.Models.Assistant;

namespace ZenveVan.StandIn.ApiServer;

internal static class LibraryEndpoints
{
    private sealed record SourcePick(string SourceId);

    /// <summary>
    /// The scientific search, workspace selection, verification and processing here all draw on
    /// these six fixed entries only. Any other source id, DOI or query therefore finds nothing in
    /// this stub.
    /// </summary>
    private static readonly AcademicSource[] Catalogue =
    [
        Book("openalex:W1", "Методология научного исследования", ["Новиков А. М.", "Новиков Д. А."], 2010, "Либроком", "article",
            "Книга описывает методологию научного исследования: постановку проблемы, гипотезы, методы сбора данных и оформление результатов. Рассмотрены этапы исследования и критерии научности."),
        Book("crossref:10.1000/econ.2019", "Цифровая экономика: модели и оценки", ["Иванова Е. В."], 2019, "Вопросы экономики", "journal-article",
            "Статья анализирует цифровую экономику, модели платформ и оценки вклада цифровых технологий в рост производительности. Приведены данные по отраслям.", "10.1000/econ.2019"),
        Book("openlibrary:OL1M", "Основы менеджмента", ["Мескон М.", "Альберт М.", "Хедоури Ф."], 1997, "Дело", "book",
            "Учебник по основам менеджмента: планирование, организация, мотивация и контроль. Описаны функции управления и принятие решений в организации."),
        Book("crossref:10.1000/ml.2021", "Машинное обучение в образовании", ["Петров С. И.", "Смирнова О. А."], 2021, "Информатика и образование", "journal-article",
            "Исследование применения машинного обучения в образовании: адаптивное обучение, прогноз успеваемости студентов и анализ учебных данных.", "10.1000/ml.2021"),
        Book("openalex:W5", "Право интеллектуальной собственности", ["Гаврилов Э. П."], 2016, "Юрайт", "book",
            "Монография о праве интеллектуальной собственности: авторское право, патенты, товарные знаки и защита прав в цифровой среде."),
        Book("openlibrary:OL6M", "Маркетинг: теория и практика", ["Котлер Ф."], 2018, "Питер", "book",
            "Маркетинг как управление спросом: сегментация рынка, позиционирование, комплекс маркетинга и исследования потребителей."),
    ];

    /// <summary>
    /// Every entry gets IsOpenAccess true, status AbstractAvailable and the same two evidence
    /// steps, whatever its type, so these fields never vary here. The provenance provider and id
    /// are the two halves of SourceId split at the colon, for example "crossref" and
    /// "10.1000/econ.2019".
    /// </summary>
    private static AcademicSource Book(string id, string title, string[] authors, int year, string venue, string type, string abstractText, string? doi = null) => new()
    {
        SourceId = id, Title = title, Authors = authors, Year = year, Journal = type == "book" ? null : venue, Publisher = type == "book" ? venue : null,
        Type = type, Doi = doi, Abstract = abstractText, IsOpenAccess = true, Status = ScientificSourceStatus.AbstractAvailable,
        Evidence = [ScientificSourceStatus.Found, ScientificSourceStatus.AbstractAvailable],
        Provenance = [new ScientificProviderProvenance(id.Split(':')[0], id.Split(':')[1], new Dictionary<string, string> { ["catalogue"] = "stand-in" })],
    };

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var notify = app.Services.GetRequiredService<Notifier>();

        // ---- knowledge base ----
        KnowledgeCollection? Collection(HttpContext c, Guid id) => store.Knowledge.FirstOrDefault(k => k.Id == id && k.UserId == c.Me().Id);
        app.MapGet("/api/knowledge/collections", (HttpContext c) =>
        {
            lock (store.Gate)
                return Results.Ok(store.Knowledge.Where(k => k.UserId == c.Me().Id).Select(k => new KnowledgeCollectionDto { Id = k.Id, Name = k.Name, DocumentCount = k.Documents.Count }).ToList());
        });
        app.MapPost("/api/knowledge/collections", (CreateKnowledgeCollectionRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name)) return Http.Error(400, "invalid_input");
            var k = new KnowledgeCollection { UserId = c.Me().Id, Name = r.Name.Trim() };
            lock (store.Gate) store.Knowledge.Add(k);
            return Results.Ok(new KnowledgeCollectionDto { Id = k.Id, Name = k.Name });
        });
        app.MapGet("/api/knowledge/collections/{id:guid}/documents", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return Collection(c, id) is { } k ? Results.Ok(k.Documents.Select(d => d.Dto).ToList()) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/knowledge/collections/{id:guid}/documents", (Guid id, AddKnowledgeDocumentRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.PlainText)) return Http.Error(400, "invalid_input");
            lock (store.Gate)
            {
                if (Collection(c, id) is not { } k) return Http.Error(404, "not_found");
                var dto = new KnowledgeDocumentDto { Id = Guid.NewGuid(), Title = string.IsNullOrWhiteSpace(r.Title) ? TextTools.Short(r.PlainText, 40) : r.Title.Trim(), CharCount = r.PlainText.Length, CreatedAt = DateTime.UtcNow };
                k.Documents.Add((dto, r.PlainText));
                return Results.Ok(dto);
            }
        });
        List<KnowledgeSearchResultItem> SearchKnowledge(KnowledgeCollection k, string q) => k.Documents
            .SelectMany(d => TextTools.Chunk([(null, d.Text)]).Select(ch => new KnowledgeSearchResultItem
            {
                DocumentId = d.Dto.Id, DocumentTitle = d.Dto.Title, Snippet = TextTools.Snippet(q, ch.Text), Score = TextTools.Score(q, ch.Text),
            }))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(10).ToList();
        app.MapGet("/api/knowledge/collections/{id:guid}/search", (Guid id, string? q, HttpContext c) =>
        {
            lock (store.Gate) return Collection(c, id) is { } k ? Results.Ok(SearchKnowledge(k, q ?? "")) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/knowledge/collections/{id:guid}/query", (Guid id, KnowledgeQueryRequest r, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (Collection(c, id) is not { } k) return Http.Error(404, "not_found");
                if (string.IsNullOrWhiteSpace(r.Question)) return Results.Ok(new KnowledgeQueryResponse { Success = false, ErrorMessage = "invalid_input" });
                var hits = SearchKnowledge(k, r.Question);
                if (store.Consume(c.Me(), AssistantTaskType.KnowledgeBase) is { } refused) return Results.Ok(new KnowledgeQueryResponse { Success = false, ErrorMessage = refused });
                return Results.Ok(new KnowledgeQueryResponse { Success = true, Answer = Answer(r.Question, hits.Select(h => (h.DocumentTitle, h.Snippet)), r.AnswerMode == KnowledgeAnswerMode.Detailed), Sources = hits });
            }
        });

        // ---- source library ----
        app.MapGet("/api/sources/collections", (HttpContext c) =>
        {
            lock (store.Gate)
                return Results.Ok(store.SourceCollections.Where(s => s.UserId == c.Me().Id).Select(s => new KnowledgeCollectionDto
                {
                    Id = s.Dto.Id, Name = s.Dto.Name, DocumentCount = store.Sources.Values.Count(d => d.Dto.CollectionId == s.Dto.Id),
                }).ToList());
        });
        app.MapPost("/api/sources/collections", (CreateKnowledgeCollectionRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name)) return Http.Error(400, "invalid_input");
            var dto = new KnowledgeCollectionDto { Id = Guid.NewGuid(), Name = r.Name.Trim() };
            lock (store.Gate) store.SourceCollections.Add((c.Me().Id, dto));
            return Results.Ok(dto);
        });
        app.MapGet("/api/sources/documents", (HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(store.Sources.Values.Where(d => d.UserId == c.Me().Id).Select(d => d.Dto).OrderByDescending(d => d.CreatedAt).ToList());
        });
        app.MapGet("/api/sources/questions", (HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(store.SourceQuestions.Where(q => q.UserId == c.Me().Id).Select(q => q.Dto).OrderByDescending(q => q.CreatedAt).ToList());
        });
        app.MapPost("/api/sources/collections/{id:guid}/upload", async (Guid id, HttpContext c) =>
        {
            lock (store.Gate)
                if (!store.SourceCollections.Any(s => s.UserId == c.Me().Id && s.Dto.Id == id)) return Http.Error(404, "not_found");
            if (!c.Request.HasFormContentType) return Http.Error(400, "invalid_input");
            var file = (await c.Request.ReadFormAsync()).Files.GetFile("file");
            if (file is null || file.Length == 0) return Http.Error(400, "invalid_input");
            if (file.Length > 10 * 1024 * 1024) return Http.Error(413, "file_too_large");
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (ext is not (".txt" or ".docx" or ".pdf" or ".md")) return Http.Error(415, "unsupported_file_type");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            List<(int? Page, string Text)> pages;
            try { pages = TextTools.Extract(file.FileName, ms.ToArray()); }
            catch (Exception) { return Http.Error(400, "parse_failed"); }
            return Results.Ok(AddSource(store, c.Me().Id, id, Path.GetFileNameWithoutExtension(file.FileName), file.FileName,
                ext switch { ".pdf" => "application/pdf", ".docx" => Http.Docx, _ => "text/plain" }, ms.ToArray(), pages, ext == ".pdf").Dto);
        });
        SourceDocument? Doc(HttpContext c, Guid id) => store.Sources.TryGetValue(id, out var d) && d.UserId == c.Me().Id ? d : null;
        app.MapGet("/api/sources/documents/{id:guid}/fragments", (Guid id, int? offset, HttpContext c) =>
        {
            lock (store.Gate) return Doc(c, id) is { } d ? Results.Ok(d.Fragments.Skip(Math.Max(0, offset ?? 0)).Take(20).ToList()) : Http.Error(404, "not_found");
        });
        app.MapGet("/api/sources/documents/{id:guid}/original", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return Doc(c, id) is { } d ? Results.File(d.Bytes, d.Dto.ContentType, d.Dto.FileName) : Http.Error(404, "not_found");
        });
        app.MapPut("/api/sources/documents/{id:guid}", (Guid id, UpdateSourceRequest r, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (Doc(c, id) is not { } d) return Http.Error(404, "not_found");
                if (!store.SourceCollections.Any(s => s.UserId == c.Me().Id && s.Dto.Id == r.CollectionId)) return Http.Error(400, "invalid_collection");
                d.Dto = d.Dto with { Title = string.IsNullOrWhiteSpace(r.Title) ? d.Dto.Title : r.Title.Trim(), CollectionId = r.CollectionId, IsFavorite = r.IsFavorite };
                return Results.Ok(d.Dto);
            }
        });
        app.MapDelete("/api/sources/documents/{id:guid}", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return Doc(c, id) is not null && store.Sources.Remove(id) ? Results.Ok(new { }) : Http.Error(404, "not_found");
        });
        List<SourceSearchHit> SearchSources(string userId, string query, Guid[] ids) => store.Sources.Values
            .Where(d => d.UserId == userId && (ids.Length == 0 || ids.Contains(d.Dto.Id)))
            .SelectMany(d => d.Fragments.Select(f => new SourceSearchHit(f, d.Dto.Title, TextTools.Score(query, f.Text))))
            .Where(h => h.Score > 0).OrderByDescending(h => h.Score).ThenBy(h => h.Fragment.Index).Take(20).ToList();
        app.MapPost("/api/sources/search", (SourceSearchRequest r, HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(SearchSources(c.Me().Id, r.Query ?? "", r.DocumentIds ?? []));
        });
        app.MapGet("/api/sources/documents/{id:guid}/index", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return Doc(c, id) is { } d ? Results.Ok(IndexStatus(d, 0)) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/sources/documents/{id:guid}/index", (Guid id, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (Doc(c, id) is not { } d) return Http.Error(404, "not_found");
                var added = d.Fragments.Count - d.IndexedChunks;
                d.IndexedChunks = d.Fragments.Count;
                return Results.Ok(IndexStatus(d, added));
            }
        });
        app.MapGet("/api/sources/query-access", (HttpContext c) => { lock (store.Gate) return Results.Ok(store.Access(c.Me(), AssistantTaskType.KnowledgeBase)); });
        app.MapPost("/api/sources/query", (SourceQueryRequest r, HttpContext c) =>
        {
            var u = c.Me();
            var key = c.Request.Headers["Idempotency-Key"].FirstOrDefault() is { Length: > 0 } k ? $"{u.Id}:query:{k}" : null;
            lock (store.Gate)
            {
                if (key is not null && store.Idempotent.TryGetValue(key, out var done)) return Results.Ok(done);
                if (string.IsNullOrWhiteSpace(r.Question) || r.DocumentIds is not { Length: > 0 }) return Results.Ok(new KnowledgeQueryResponse { Success = false, ErrorMessage = "invalid_input" });
                var hits = SearchSources(u.Id, r.Question, r.DocumentIds);
                if (store.Consume(u, AssistantTaskType.KnowledgeBase) is { } refused) return Results.Ok(new KnowledgeQueryResponse { Success = false, ErrorMessage = refused });
                var response = new KnowledgeQueryResponse
                {
                    Success = true, Answer = Answer(r.Question, hits.Select(h => (h.DocumentTitle, h.Fragment.Text)), false),
                    Sources = hits.Take(8).Select(h => new KnowledgeSearchResultItem
                    {
                        DocumentId = h.Fragment.DocumentId, DocumentTitle = h.DocumentTitle, Snippet = TextTools.Snippet(r.Question, h.Fragment.Text), Score = h.Score,
                        FragmentId = h.Fragment.Id, FragmentIndex = h.Fragment.Index, PageNumber = h.Fragment.PageNumber, Section = h.Fragment.Section,
                    }).ToList(),
                };
                store.SourceQuestions.Add((u.Id, new SourceQuestionDto(Guid.NewGuid(), r.Question, response, DateTime.UtcNow)));
                if (key is not null) store.Idempotent[key] = response;
                return Results.Ok(response);
            }
        });
        SourceAnalysisQuote QuoteOf(SourceDocument d, User u)
        {
            var parts = Math.Max(1, (d.Fragments.Count + 9) / 10);
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(d.Text)))[..16];
            var points = 2 * parts;
            var error = d.Fragments.Count == 0 ? "no_text" : u.Balance < points ? "insufficient_balance" : "";
            return new SourceAnalysisQuote(d.Dto.Id, fingerprint, points, parts, 0, error.Length == 0, error);
        }
        app.MapGet("/api/sources/documents/{id:guid}/analysis/quote", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return Doc(c, id) is { } d ? Results.Ok(QuoteOf(d, c.Me())) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/sources/analysis", (SourceAnalysisRequest r, HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                if (Doc(c, r.DocumentId) is not { } d) return Results.Ok(new AssistantTaskResult<SourceAnalysisResult> { Success = false, ErrorMessage = "session_not_found" });
                if (d.Analyses.TryGetValue(r.RequestId, out var done)) return Results.Ok(done);
                var quote = QuoteOf(d, u);
                if (quote.Fingerprint != r.Fingerprint || quote.Points != r.ConfirmedPoints)
                    return Results.Ok(new AssistantTaskResult<SourceAnalysisResult> { Success = false, ErrorMessage = "invalid_estimate" });
                if (d.Fragments.Count == 0) return Results.Ok(new AssistantTaskResult<SourceAnalysisResult> { Success = false, ErrorMessage = "text_too_short" });
                if (!store.Spend(u, quote.Points, "Полный анализ источника: " + d.Dto.Title))
                    return Results.Ok(new AssistantTaskResult<SourceAnalysisResult> { Success = false, ErrorMessage = "insufficient_balance", EstimatedBallots = quote.Points });
                var analysis = AssistantEndpoints.Analyze(d.Text);
                var text = $"# {d.Dto.Title}\n\n{analysis.Summary}\n\n## Основные положения\n" + string.Join("\n", analysis.Thesis.Select(t => "- " + t))
                           + "\n\n## Вопросы для проверки\n" + string.Join("\n", analysis.TeacherQuestions.Select(t => "- " + t));
                var result = new AssistantTaskResult<SourceAnalysisResult>
                {
                    Success = true, SessionId = Guid.NewGuid(), Result = new SourceAnalysisResult(text, quote.Parts, quote.Parts), ChargedBallots = quote.Points, EstimatedBallots = quote.Points,
                };
                d.Analyses[r.RequestId] = result;
                return Results.Ok(result);
            }
        });

        // ---- scientific sources ----
        ScientificSearchResult Search(ScientificSearchRequest r, string? provider)
        {
            var q = SourceSearchTypes.Query(r.Query);
            var found = Catalogue.Where(s => provider is null || s.SourceId.StartsWith(provider + ":", StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrWhiteSpace(r.Doi) || string.Equals(s.Doi, r.Doi.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(s => (r.YearFrom is null || s.Year >= r.YearFrom) && (r.YearTo is null || s.Year <= r.YearTo))
                .Where(s => string.IsNullOrWhiteSpace(r.Type) || SourceSearchTypes.Normalize(s.Type) == SourceSearchTypes.Normalize(r.Type))
                .Select(s => (s, score: q.Length == 0 ? 1 : TextTools.Score(q, s.Title + " " + s.Abstract + " " + string.Join(" ", s.Authors))))
                .Where(x => x.score > 0).OrderByDescending(x => x.score)
                .Skip((Math.Max(1, r.Page) - 1) * Math.Clamp(r.PageSize, 1, 50)).Take(Math.Clamp(r.PageSize, 1, 50)).Select(x => x.s).ToList();
            return new ScientificSearchResult(found, [], false); // warnings are provider outages only; no match is none
        }
        app.MapPost("/api/scientific/search", (ScientificSearchRequest r) => Results.Ok(Search(r, null)));
        app.MapPost("/api/scientific/library-search/{provider}", (string provider, ScientificSearchRequest r) =>
        {
            var prefix = provider.ToLowerInvariant() switch { "openalex" => "openalex", "crossref" => "crossref", "openlibrary" => "openlibrary", _ => null };
            return prefix is null ? Http.Error(400, "unknown_provider") : Results.Ok(Search(r, prefix));
        });
        app.MapGet("/api/scientific/workspaces", (HttpContext c) => { lock (store.Gate) return Results.Ok(store.Workspaces.GetValueOrDefault(c.Me().Id) ?? []); });
        app.MapPost("/api/scientific/workspaces", (HttpContext c) =>
        {
            var id = Guid.NewGuid();
            lock (store.Gate)
            {
                if (!store.Workspaces.TryGetValue(c.Me().Id, out var list)) store.Workspaces[c.Me().Id] = list = [];
                list.Add(id);
            }
            return Results.Ok(new { workId = id });
        });
        bool OwnsWork(HttpContext c, Guid work) => store.Workspaces.GetValueOrDefault(c.Me().Id)?.Contains(work) == true;
        ScientificSelection? Sel(HttpContext c, Guid work, Guid id) =>
            store.Selections.TryGetValue(id, out var s) && s.UserId == c.Me().Id && s.Dto.WorkId == work ? s : null;
        app.MapGet("/api/scientific/workspaces/{work:guid}/sources", (Guid work, HttpContext c) =>
        {
            lock (store.Gate)
                return OwnsWork(c, work) ? Results.Ok(store.Selections.Values.Where(s => s.Dto.WorkId == work).Select(s => s.Dto).ToList()) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/scientific/workspaces/{work:guid}/sources", (Guid work, SourcePick r, HttpContext c) =>
        {
            var source = Catalogue.FirstOrDefault(s => s.SourceId == r.SourceId);
            lock (store.Gate)
            {
                if (!OwnsWork(c, work)) return Http.Error(404, "not_found");
                if (source is null) return Http.Error(404, "source_not_found");
                var existing = store.Selections.Values.FirstOrDefault(s => s.Dto.WorkId == work && s.Dto.Source.SourceId == source.SourceId);
                if (existing is not null) return Results.Ok(existing.Dto);
                var sel = new ScientificSelection { UserId = c.Me().Id, Dto = new ScientificSelectionDto(Guid.NewGuid(), work, source, null, "NotStarted", "") };
                store.Selections[sel.Dto.Id] = sel;
                return Results.Ok(sel.Dto);
            }
        });
        app.MapDelete("/api/scientific/workspaces/{work:guid}/sources/{id:guid}", (Guid work, Guid id, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (Sel(c, work, id) is not { } s) return Http.Error(404, "not_found");
                s.Run?.Cancel();
                store.Selections.Remove(id);
                return Results.Ok(new { });
            }
        });
        app.MapPost("/api/scientific/workspaces/{work:guid}/sources/{id:guid}/verify", (Guid work, Guid id, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (Sel(c, work, id) is not { } s) return Http.Error(404, "not_found");
                // Verification in this stub only checks that the selection's id and title match a
                // catalogue entry, and no provider is asked. Selections can only be made from the
                // catalogue, and nothing here changes their title, so they pass this check.
                var verified = Catalogue.Any(x => x.SourceId == s.Dto.Source.SourceId && x.Title == s.Dto.Source.Title);
                s.Dto = s.Dto with
                {
                    Source = s.Dto.Source with
                    {
                        Status = verified ? ScientificSourceStatus.MetadataVerified : ScientificSourceStatus.VerificationFailed,
                        Evidence = [.. s.Dto.Source.Evidence, verified ? ScientificSourceStatus.MetadataVerified : ScientificSourceStatus.VerificationFailed],
                    },
                };
                return Results.Ok(s.Dto);
            }
        });
        ScientificProcessingProgress Progress(ScientificSelection s) =>
            s.Progress ?? new ScientificProcessingProgress(s.Dto.Id, s.Dto.WorkId, s.Dto.ProcessingStatus, s.Dto.ProcessingStatus == "Completed" ? "Completed" : "Queued", s.Dto.DocumentId, null, 0, s.Dto.ProcessingStatus != "Running");
        // Processing turns the source's text into a document of the user's library, stage by stage, pushing each stage through the hub.
        async Task Process(ScientificSelection s, CancellationToken token)
        {
            async Task Stage(string state, string stage, Guid? doc, int chunks, bool terminal, string? error = null)
            {
                ScientificProcessingProgress p;
                lock (store.Gate)
                {
                    p = s.Progress = new ScientificProcessingProgress(s.Dto.Id, s.Dto.WorkId, state, stage, doc, error, chunks, terminal);
                    s.Dto = s.Dto with { ProcessingStatus = state, DocumentId = doc ?? s.Dto.DocumentId, ErrorCode = error ?? "" };
                }
                await notify.Scientific(s.UserId, p);
            }
            try
            {
                // Processing here runs on fixed 150 ms waits per stage. It builds the library
                // document from the catalogue's title, authors, year and abstract alone, so no
                // full text of the source is fetched.
                foreach (var stage in new[] { "Starting", "Fetching", "Extracting" })
                {
                    await Stage("Running", stage, null, 0, false);
                    await Task.Delay(150, token);
                }
                var src = s.Dto.Source;
                var text = $"{src.Title}\n{string.Join(", ", src.Authors)}, {src.Year}\n{src.Abstract}";
                SourceDocument doc;
                lock (store.Gate)
                {
                    var collection = store.SourceCollections.FirstOrDefault(x => x.UserId == s.UserId && x.Dto.Name == "Научные источники").Dto;
                    if (collection is null) store.SourceCollections.Add((s.UserId, collection = new KnowledgeCollectionDto { Id = Guid.NewGuid(), Name = "Научные источники" }));
                    doc = AddSource(store, s.UserId, collection.Id, src.Title, src.SourceId.Replace(':', '_') + ".txt", "text/plain", Encoding.UTF8.GetBytes(text), [(null, text)], false);
                }
                await Stage("Running", "Indexing", doc.Dto.Id, doc.Fragments.Count, false);
                await Task.Delay(150, token);
                lock (store.Gate) { doc.IndexedChunks = doc.Fragments.Count; s.Dto = s.Dto with { Source = s.Dto.Source with { Status = ScientificSourceStatus.ContentProcessed } }; }
                await Stage("Completed", "Completed", doc.Dto.Id, doc.Fragments.Count, true);
            }
            catch (OperationCanceledException) { await Stage("Cancelled", "Cancelled", null, 0, true, "cancelled"); }
        }
        IResult StartProcessing(HttpContext c, Guid work, Guid id)
        {
            ScientificSelection s;
            lock (store.Gate)
            {
                if (Sel(c, work, id) is not { } found) return Http.Error(404, "not_found");
                s = found;
                if (s.Dto.ProcessingStatus is "Running" or "Completed") return Results.Ok(Progress(s));
                s.Run = new CancellationTokenSource();
                s.Progress = new ScientificProcessingProgress(s.Dto.Id, work, "Running", "Queued", null, null, 0, false);
                s.Dto = s.Dto with { ProcessingStatus = "Running" };
            }
            _ = Task.Run(() => Process(s, s.Run.Token));
            return Results.Ok(s.Progress);
        }
        app.MapPost("/api/scientific/workspaces/{work:guid}/sources/{id:guid}/processing", (Guid work, Guid id, HttpContext c) => StartProcessing(c, work, id));
        app.MapGet("/api/scientific/workspaces/{work:guid}/sources/{id:guid}/processing", (Guid work, Guid id, HttpContext c) =>
        {
            lock (store.Gate) return Sel(c, work, id) is { } s ? Results.Ok(Progress(s)) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/scientific/workspaces/{work:guid}/sources/{id:guid}/processing/cancel", async (Guid work, Guid id, HttpContext c) =>
        {
            ScientificSelection? s;
            lock (store.Gate) s = Sel(c, work, id);
            if (s is null) return Http.Error(404, "not_found");
            if (s.Run is { IsCancellationRequested: false } run && s.Dto.ProcessingStatus == "Running") { run.Cancel(); await Task.Delay(50); }
            lock (store.Gate) return Results.Ok(Progress(s));
        });
        app.MapPost("/api/scientific/workspaces/{work:guid}/sources/{id:guid}/process", async (Guid work, Guid id, HttpContext c) =>
        {
            var started = StartProcessing(c, work, id);
            for (var i = 0; i < 100; i++)
            {
                lock (store.Gate)
                    if (Sel(c, work, id) is not { } s) return started;
                    else if (s.Dto.ProcessingStatus != "Running") return Results.Ok(s.Dto);
                await Task.Delay(100);
            }
            lock (store.Gate) return Sel(c, work, id) is { } s ? Results.Ok(s.Dto) : Http.Error(404, "not_found");
        });

        // ---- mentor ----
        app.MapGet("/api/mentor/profile", (HttpContext c) => { lock (store.Gate) return Results.Ok(c.Me().Mentor); });
        app.MapPut("/api/mentor/profile", (MentorProfileDto p, HttpContext c) => { lock (store.Gate) c.Me().Mentor = p; return Results.Ok(p); });
        app.MapGet("/api/mentor/threads", (HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(store.Threads.Where(t => t.UserId == c.Me().Id).Select(t => new MentorThreadDto { Id = t.Id, Title = t.Title }).ToList());
        });
        app.MapGet("/api/mentor/threads/{id:guid}/messages", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return store.Threads.FirstOrDefault(t => t.Id == id && t.UserId == c.Me().Id) is { } t ? Results.Ok(t.Messages.ToList()) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/mentor/chat", (MentorChatRequest r, HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                if (string.IsNullOrWhiteSpace(r.Message) && string.IsNullOrWhiteSpace(r.QuickAction)) return Results.Ok(new MentorChatResponse { Success = false, ErrorMessage = "invalid_input" });
                MentorThread? thread = null;
                if (r.ThreadId is { } tid && (thread = store.Threads.FirstOrDefault(t => t.Id == tid && t.UserId == u.Id)) is null)
                    return Results.Ok(new MentorChatResponse { Success = false, ErrorMessage = "session_not_found" });
                if (store.Consume(u, AssistantTaskType.Mentor) is { } refused) return Results.Ok(new MentorChatResponse { Success = false, ErrorMessage = refused });
                if (thread is null) store.Threads.Add(thread = new MentorThread { UserId = u.Id, Title = TextTools.Short(r.Message.Trim().Length > 0 ? r.Message.Trim() : r.QuickAction!, 60) });
                var user = new MentorMessageDto { Role = "user", Content = r.Message.Trim() };
                var reply = new MentorMessageDto { Role = "assistant", Content = MentorReply(u.Mentor, r, thread) };
                thread.Messages.Add(user);
                thread.Messages.Add(reply);
                return Results.Ok(new MentorChatResponse { Success = true, ThreadId = thread.Id, UserMessage = user, AssistantMessage = reply });
            }
        });
        app.MapPost("/api/mentor/plan", (MentorPlanRequest r, HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                if (string.IsNullOrWhiteSpace(r.Goal) || r.Weeks is < 1 or > 52) return Results.Ok(new MentorPlanResponse { Success = false, ErrorMessage = "invalid_input" });
                if (store.Consume(u, AssistantTaskType.Mentor) is { } refused) return Results.Ok(new MentorPlanResponse { Success = false, ErrorMessage = refused });
                var topics = TextTools.KeyWords(r.Goal + " " + u.Mentor.Disciplines, r.Weeks);
                var sb = new StringBuilder($"# План: {r.Goal.Trim()}\n\n");
                for (var w = 1; w <= r.Weeks; w++)
                {
                    var topic = topics.Count > 0 ? topics[(w - 1) % topics.Count] : r.Goal.Trim();
                    sb.Append($"## Неделя {w}\n- Изучить тему «{topic}»\n- Выполнить практическое задание по теме «{topic}»\n- Проверить себя: 5 вопросов по пройденному\n\n");
                }
                return Results.Ok(new MentorPlanResponse { Success = true, PlanMarkdown = sb.ToString().TrimEnd() });
            }
        });
    }

    private static SourceIndexStatus IndexStatus(SourceDocument d, int added) =>
        new(d.Dto.Id, d.Fragments.Count == 0 ? "no_text" : d.IndexedChunks >= d.Fragments.Count ? "indexed" : d.IndexedChunks > 0 ? "partial" : "not_indexed", d.IndexedChunks, d.Fragments.Count, added);

    private static SourceDocument AddSource(Store store, string userId, Guid collection, string title, string fileName, string type, byte[] bytes,
        List<(int? Page, string Text)> pages, bool paged)
    {
        var id = Guid.NewGuid();
        var chunks = TextTools.Chunk(pages);
        var text = string.Join("\n", pages.Select(p => p.Text));
        var unreadable = paged ? pages.Count(p => string.IsNullOrWhiteSpace(p.Text)) : 0;
        var doc = new SourceDocument
        {
            UserId = userId, Bytes = bytes, Text = text,
            Fragments = chunks.Select((ch, i) => new SourceFragmentDto(Guid.NewGuid(), id, i, ch.Page, TextTools.Paragraphs(ch.Text).FirstOrDefault() is { Length: <= 80 } h && !h.EndsWith('.') ? h : null, ch.Text)).ToList(),
            Dto = new SourceDocumentDto(id, collection, string.IsNullOrWhiteSpace(title) ? "Без названия" : title.Trim(), fileName, type, bytes.Length, text.Length,
                paged ? pages.Count : null, unreadable, unreadable > 0 || text.Trim().Length == 0 ? "NeedsReview" : "Ready", false, DateTime.UtcNow),
        };
        store.Sources[id] = doc;
        return doc;
    }

    /// <summary>An answer made of the found passages (stand-in for the model's answer).</summary>
    private static string Answer(string question, IEnumerable<(string Title, string Text)> hits, bool detailed)
    {
        var list = hits.Take(detailed ? 5 : 2).ToList();
        if (list.Count == 0) return $"В выбранных материалах не найдено ответа на вопрос «{question.Trim()}».";
        var words = TextTools.Words(question);
        var lines = list.Select(h => (h.Title, Sentence: TextTools.Sentences(h.Text).OrderByDescending(s => words.Count(w => s.Contains(w, StringComparison.OrdinalIgnoreCase))).First()))
            .Select(x => $"{x.Sentence} [{x.Title}]");
        return $"По вопросу «{question.Trim()}»: " + string.Join(detailed ? "\n" : " ", lines);
    }

    /// <summary>
    /// The mentor reply in this stub is a fixed Russian template filled with up to three keywords,
    /// the specialty and the message, not a model's answer. The quick actions "explain" and
    /// "prepare" choose other templates, and the follow-up count comes from the thread's message
    /// count, for example 4 messages give "сообщение 3".
    /// </summary>
    private static string MentorReply(MentorProfileDto profile, MentorChatRequest r, MentorThread thread)
    {
        var about = TextTools.KeyWords(r.Message, 3);
        var topic = about.Count > 0 ? string.Join(", ", about) : TextTools.Short(r.Message.Trim(), 60);
        var who = string.IsNullOrWhiteSpace(profile.Specialty) ? "" : $" для специальности «{profile.Specialty}»";
        return r.QuickAction?.ToLowerInvariant() switch
        {
            "explain" => $"Объясняю «{topic}»{who}: {TextTools.Short(r.Message.Trim(), 300)} — разберём по шагам: что это, зачем нужно и как применяется на примере.",
            "prepare" => $"План подготовки по теме «{topic}»{who}: 1) повторить определения; 2) решить 3 задачи; 3) ответить на вопросы: «{string.Join("», «", about.Select(a => "что такое " + a))}».",
            _ => $"Вы спросили: «{TextTools.Short(r.Message.Trim(), 200)}». Ключевые понятия: {topic}.{(thread.Messages.Count > 0 ? $" Продолжаем разговор (сообщение {thread.Messages.Count / 2 + 1})." : "")} Начните с определения, затем приведите пример{who}.",
        };
    }
}
