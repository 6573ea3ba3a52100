// Stands in for the product's API server (not in the repo): teachers and work types, suggestions and moderation,
// works history, generation (works, solving, fragments) and the review of a generated work.
using System.Text;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Services;

namespace ZenveVan.StandIn.ApiServer;

internal static class CatalogEndpoints
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var notify = app.Services.GetRequiredService<Notifier>();

        // ---- dictionaries ----
        app.MapGet("/api/teachers", (string? university) =>
        {
            lock (store.Gate)
                return Results.Ok(store.Teachers.Where(t => string.IsNullOrWhiteSpace(university) || t.University.Equals(university, StringComparison.OrdinalIgnoreCase)).ToList());
        });
        app.MapPost("/api/teachers", (Teacher t) =>
        {
            if (string.IsNullOrWhiteSpace(t.FullName)) return Http.Error(400, "invalid_input");
            lock (store.Gate) { t.Id = store.NextTeacherId(); store.Teachers.Add(t); }
            return Results.Ok(t);
        });
        app.MapPut("/api/teachers/{id:int}", (int id, Teacher t) =>
        {
            lock (store.Gate)
            {
                var i = store.Teachers.FindIndex(x => x.Id == id);
                if (i < 0) return Http.Error(404, "not_found");
                t.Id = id;
                store.Teachers[i] = t;
                return Results.Ok(t);
            }
        });
        app.MapDelete("/api/teachers/{id:int}", (int id) => { lock (store.Gate) return store.Teachers.RemoveAll(x => x.Id == id) > 0 ? Results.Ok(new { }) : Http.Error(404, "not_found"); });
        app.MapGet("/api/worktypes", () => { lock (store.Gate) return Results.Ok(store.WorkTypes.ToList()); });
        app.MapPost("/api/worktypes", (WorkTypeDefinition w) =>
        {
            if (string.IsNullOrWhiteSpace(w.Name)) return Http.Error(400, "invalid_input");
            lock (store.Gate) { w.Id = store.NextWorkTypeId(); store.WorkTypes.Add(w); }
            return Results.Ok(w);
        });
        app.MapPut("/api/worktypes/{id:long}", (long id, WorkTypeDefinition w) =>
        {
            lock (store.Gate)
            {
                var i = store.WorkTypes.FindIndex(x => x.Id == id);
                if (i < 0) return Http.Error(404, "not_found");
                w.Id = id;
                store.WorkTypes[i] = w;
                return Results.Ok(w);
            }
        });
        app.MapDelete("/api/worktypes/{id:long}", (long id) => { lock (store.Gate) return store.WorkTypes.RemoveAll(x => x.Id == id) > 0 ? Results.Ok(new { }) : Http.Error(404, "not_found"); });

        // ---- suggestions from users ----
        app.MapPost("/api/suggestions/teachers", (SubmitTeacherSuggestionRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.FullName)) return Http.Error(400, "invalid_input");
            lock (store.Gate)
            {
                var s = new TeacherSuggestion
                {
                    Id = store.NextSuggestionId(), FullName = r.FullName.Trim(), Position = r.Position, Faculty = r.Faculty,
                    University = string.IsNullOrWhiteSpace(r.University) ? UniversityCatalog.Default : r.University, ClientVersion = r.ClientVersion,
                    UserFingerprint = r.UserFingerprint, Source = r.Source, UserId = c.MaybeMe()?.Id,
                };
                store.TeacherSuggestions.Add(s);
                return Results.Ok(new SubmitSuggestionResponse { Id = s.Id, Status = "Pending" });
            }
        });
        app.MapPost("/api/suggestions/worktypes", (SubmitWorkTypeSuggestionRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name)) return Http.Error(400, "invalid_input");
            lock (store.Gate)
            {
                var s = new WorkTypeSuggestion
                {
                    Id = store.NextSuggestionId(), Name = r.Name.Trim(), Structure = r.Structure, ModerationComment = r.ModerationComment,
                    ClientVersion = r.ClientVersion, UserFingerprint = r.UserFingerprint, UserId = c.MaybeMe()?.Id,
                };
                store.WorkTypeSuggestions.Add(s);
                return Results.Ok(new SubmitSuggestionResponse { Id = s.Id, Status = "Pending" });
            }
        });
        app.MapPost("/api/suggestions/messages", (SubmitModerationMessageRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.Message)) return Http.Error(400, "invalid_input");
            lock (store.Gate)
            {
                var m = new ModerationMessage
                {
                    Id = store.NextMessageId(), Type = Enum.TryParse<ModerationMessageType>(r.Type, true, out var t) ? t : ModerationMessageType.Feedback,
                    Message = r.Message.Trim(), AppVersion = r.AppVersion, UserFingerprint = r.UserFingerprint, UserId = c.MaybeMe()?.Id,
                };
                store.Messages.Add(m);
                return Results.Ok(new SubmitSuggestionResponse { Id = m.Id, Status = "New" });
            }
        });
        app.MapGet("/api/suggestions/feedback", (string? userFingerprint, HttpContext c) =>
        {
            var me = c.MaybeMe()?.Id;
            bool Mine(string? uid, string? fp) => (me is not null && uid == me) || (!string.IsNullOrEmpty(userFingerprint) && fp == userFingerprint);
            lock (store.Gate)
                return Results.Ok(new UserFeedbackDto
                {
                    Messages = store.Messages.Where(m => Mine(m.UserId, m.UserFingerprint)).Select(m => new UserModerationMessageDto
                    {
                        Id = m.Id, Type = m.Type.ToString(), Message = m.Message, Status = m.Status.ToString(), ModeratorReply = m.ModeratorReply,
                        CreatedAt = m.CreatedAt, RepliedAt = m.RepliedAt,
                    }).ToList(),
                    Suggestions = store.TeacherSuggestions.Where(s => Mine(s.UserId, s.UserFingerprint)).Select(s => new UserSuggestionStatusDto
                    {
                        Id = s.Id, Kind = "Teacher", Title = s.FullName, Status = s.Status.ToString(), ReviewerComment = s.ReviewerComment, CreatedAt = s.CreatedAt, ReviewedAt = s.ReviewedAt,
                    }).Concat(store.WorkTypeSuggestions.Where(s => Mine(s.UserId, s.UserFingerprint)).Select(s => new UserSuggestionStatusDto
                    {
                        Id = s.Id, Kind = "WorkType", Title = s.Name, Status = s.Status.ToString(), ReviewerComment = s.ReviewerComment, CreatedAt = s.CreatedAt, ReviewedAt = s.ReviewedAt,
                    })).ToList(),
                });
        });

        // ---- moderation (any signed-in user acts as moderator in the stand-in) ----
        IEnumerable<T> Page<T>(IEnumerable<T> items, int? page, int? size) =>
            items.Skip((Math.Max(1, page ?? 1) - 1) * Math.Clamp(size ?? 50, 1, 200)).Take(Math.Clamp(size ?? 50, 1, 200));
        app.MapGet("/api/moderation/teachers/pending", (int? page, int? pageSize) => { lock (store.Gate) return Results.Ok(Page(store.TeacherSuggestions.Where(s => s.Status == SuggestionStatus.Pending), page, pageSize).ToList()); });
        app.MapGet("/api/moderation/worktypes/pending", (int? page, int? pageSize) => { lock (store.Gate) return Results.Ok(Page(store.WorkTypeSuggestions.Where(s => s.Status == SuggestionStatus.Pending), page, pageSize).ToList()); });
        app.MapGet("/api/moderation/messages", (string? status, int? page, int? pageSize) =>
        {
            lock (store.Gate)
                return Results.Ok(Page(store.Messages.Where(m => string.IsNullOrWhiteSpace(status) || m.Status.ToString().Equals(status, StringComparison.OrdinalIgnoreCase)), page, pageSize).ToList());
        });
        app.MapGet("/api/moderation/statistics", () =>
        {
            lock (store.Gate)
            {
                var today = DateTime.UtcNow.Date;
                var reviewed = store.TeacherSuggestions.Select(s => (s.Status, s.ReviewedAt)).Concat(store.WorkTypeSuggestions.Select(s => (s.Status, s.ReviewedAt))).ToList();
                return Results.Ok(new ModerationStatisticsDto
                {
                    PendingTeachers = store.TeacherSuggestions.Count(s => s.Status == SuggestionStatus.Pending),
                    PendingWorkTypes = store.WorkTypeSuggestions.Count(s => s.Status == SuggestionStatus.Pending),
                    PendingMessages = store.Messages.Count(m => m.Status == ModerationMessageStatus.New),
                    ApprovedToday = reviewed.Count(r => r.ReviewedAt?.Date == today && r.Status is SuggestionStatus.Approved or SuggestionStatus.Merged),
                    RejectedToday = reviewed.Count(r => r.ReviewedAt?.Date == today && r.Status == SuggestionStatus.Rejected),
                });
            }
        });
        app.MapGet("/api/moderation/teachers/{id:long}/similar", (long id) =>
        {
            lock (store.Gate)
            {
                var s = store.TeacherSuggestions.FirstOrDefault(x => x.Id == id);
                if (s is null) return Http.Error(404, "not_found");
                return Results.Ok(store.Teachers.Select(t => new SimilarTeacherDto
                {
                    TeacherId = t.Id, FullName = t.FullName, Position = t.Position, Faculty = t.Faculty, University = t.University, Similarity = Similarity(s.FullName, t.FullName),
                }).Where(x => x.Similarity >= 50).OrderByDescending(x => x.Similarity).ToList());
            }
        });
        async Task<IResult> Review<T>(List<T> list, long id, Func<T, long> key, Func<T, string?> owner, Func<T, IResult?> apply)
        {
            string? userId;
            lock (store.Gate)
            {
                var s = list.FirstOrDefault(x => key(x) == id);
                if (s is null) return Http.Error(404, "not_found");
                if (apply(s) is { } failure) return failure;
                userId = owner(s);
            }
            if (userId is not null) await notify.ModerationUpdated(userId);
            return Results.Ok(new { });
        }
        app.MapPost("/api/moderation/teachers/{id:long}/approve", (long id, ApproveTeacherSuggestionRequest r) =>
            Review(store.TeacherSuggestions, id, s => s.Id, s => s.UserId, s =>
            {
                var teacher = new Teacher { Id = r.MergeIntoTeacherId ?? store.NextTeacherId(), FullName = s.FullName, Position = s.Position, Faculty = s.Faculty, University = s.University };
                store.Teachers.RemoveAll(t => t.Id == teacher.Id);
                store.Teachers.Add(teacher);
                (s.Status, s.ReviewedAt, s.ReviewerComment, s.ApprovedTeacherId) = (SuggestionStatus.Approved, DateTime.UtcNow, r.ReviewerComment, teacher.Id);
                return null;
            }));
        app.MapPost("/api/moderation/teachers/{id:long}/reject", (long id, RejectSuggestionRequest r) =>
            Review(store.TeacherSuggestions, id, s => s.Id, s => s.UserId, s => { (s.Status, s.ReviewedAt, s.ReviewerComment) = (SuggestionStatus.Rejected, DateTime.UtcNow, r.ReviewerComment); return null; }));
        app.MapPost("/api/moderation/teachers/{id:long}/merge", (long id, MergeTeacherSuggestionRequest r) =>
            Review(store.TeacherSuggestions, id, s => s.Id, s => s.UserId, s =>
            {
                if (store.Teachers.All(t => t.Id != r.TargetTeacherId)) return Http.Error(404, "teacher_not_found");
                (s.Status, s.ReviewedAt, s.ReviewerComment, s.ApprovedTeacherId) = (SuggestionStatus.Merged, DateTime.UtcNow, r.ReviewerComment, r.TargetTeacherId);
                return null;
            }));
        app.MapPost("/api/moderation/worktypes/{id:long}/approve", (long id, ApproveWorkTypeSuggestionRequest r) =>
            Review(store.WorkTypeSuggestions, id, s => s.Id, s => s.UserId, s =>
            {
                var w = new WorkTypeDefinition { Id = store.NextWorkTypeId(), Name = r.Name ?? s.Name, Structure = r.Structure ?? s.Structure };
                store.WorkTypes.Add(w);
                (s.Status, s.ReviewedAt, s.ReviewerComment, s.ApprovedWorkTypeId) = (SuggestionStatus.Approved, DateTime.UtcNow, r.ReviewerComment, w.Id);
                return null;
            }));
        app.MapPost("/api/moderation/worktypes/{id:long}/reject", (long id, RejectSuggestionRequest r) =>
            Review(store.WorkTypeSuggestions, id, s => s.Id, s => s.UserId, s => { (s.Status, s.ReviewedAt, s.ReviewerComment) = (SuggestionStatus.Rejected, DateTime.UtcNow, r.ReviewerComment); return null; }));
        app.MapPost("/api/moderation/messages/{id:long}/resolve", (long id, ResolveMessageRequest r) =>
            Review(store.Messages, id, m => m.Id, m => m.UserId, m =>
            {
                m.Status = ModerationMessageStatus.Resolved;
                if (!string.IsNullOrWhiteSpace(r?.Reply)) { m.ModeratorReply = r.Reply.Trim(); m.RepliedAt = DateTime.UtcNow; }
                return null;
            }));
        app.MapPost("/api/moderation/messages/{id:long}/archive", (long id) => Review(store.Messages, id, m => m.Id, m => m.UserId, m => { m.Status = ModerationMessageStatus.Archived; return null; }));
        app.MapPost("/api/moderation/messages/{id:long}/defer", (long id) => Review(store.Messages, id, m => m.Id, m => m.UserId, m => { m.Status = ModerationMessageStatus.Deferred; return null; }));

        // ---- history ----
        app.MapGet("/api/history", (int? page, int? pageSize, HttpContext c) =>
        {
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 200);
            lock (store.Gate)
            {
                var mine = store.History.Where(h => h.UserId == c.Me().Id).OrderByDescending(h => h.Timestamp).ThenByDescending(h => h.Id).ToList();
                return Results.Ok(new PaginatedHistoryResponse
                {
                    Items = mine.Skip((p - 1) * size).Take(size).Select(h => new GenerationHistorySummaryDto
                    {
                        Id = h.Id, WorkType = h.WorkType, Theme = h.Theme, Discipline = h.Discipline, StudentName = h.StudentName, TeacherName = h.TeacherName,
                        Cost = h.Cost, Timestamp = h.Timestamp, Rating = h.Rating,
                    }).ToList(),
                    Page = p, PageSize = size, TotalCount = mine.Count, HasMore = p * size < mine.Count,
                });
            }
        });
        app.MapGet("/api/history/all", (HttpContext c) => { lock (store.Gate) return Results.Ok(store.History.Where(h => h.UserId == c.Me().Id).OrderByDescending(h => h.Timestamp).ToList()); });
        app.MapGet("/api/history/{id:int}", (int id, HttpContext c) =>
        {
            lock (store.Gate) return store.History.FirstOrDefault(h => h.Id == id && h.UserId == c.Me().Id) is { } h ? Results.Ok(h) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/history", (GenerationHistoryEntry e, HttpContext c) =>
        {
            lock (store.Gate)
            {
                // The server already keeps generated works: saving one again updates it instead of adding a copy.
                var existing = store.History.FirstOrDefault(h => h.Id == e.Id && h.UserId == c.Me().Id);
                if (existing is not null)
                {
                    (existing.OutputPath, existing.Rating, existing.IncludeTopicOnTitlePage) = (e.OutputPath, e.Rating, e.IncludeTopicOnTitlePage);
                    return Results.Ok(existing);
                }
                e.Id = store.NextHistoryId();
                e.UserId = c.Me().Id;
                if (e.Timestamp == default) e.Timestamp = DateTime.UtcNow;
                e.BillingSettled = false;
                store.History.Add(e);
                return Results.Ok(e);
            }
        });
        app.MapDelete("/api/history/{id:int}", (int id, HttpContext c) =>
        {
            lock (store.Gate) return store.History.RemoveAll(h => h.Id == id && h.UserId == c.Me().Id) > 0 ? Results.Ok(new { }) : Http.Error(404, "not_found");
        });

        // ---- generation ----
        app.MapPost("/api/generation/estimate", (GenerationRequest r) => Results.Ok(new { cost = Cost(r) }));
        app.MapGet("/api/generation/operations", (HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(store.Operations.Where(o => o.UserId == c.Me().Id).Select(o => o.Status).OrderByDescending(o => o.UpdatedAt).Take(20).ToList());
        });
        app.MapPost("/api/generation", (GenerationRequest r, HttpContext c) =>
        {
            var u = c.Me();
            if (r.Operation == GenerationOperation.FullWork && string.IsNullOrWhiteSpace(r.Theme) && string.IsNullOrWhiteSpace(r.RequestText))
                return Http.Error(400, "invalid_input");
            if (r.Operation == GenerationOperation.FullWork && AttachedPlan(r) is { Count: 0 }) return Http.Error(400, "full_work_material_plan_missing");
            var cost = Cost(r);
            lock (store.Gate)
            {
                GenerationHistoryEntry? parent = null;
                if (r.Operation == GenerationOperation.FragmentRegeneration)
                {
                    parent = store.History.FirstOrDefault(h => h.Id == r.ParentHistoryId && h.UserId == u.Id);
                    if (parent is null) return Http.Error(404, "history_not_found");
                }
                if (!store.Spend(u, cost, "Генерация: " + (r.Theme.Length > 0 ? r.Theme : r.WorkType))) return Http.Error(402, "insufficient_balance");
                var text = parent is null ? Compose(r, store, u.Id) : Regenerate(r, parent.GeneratedText);
                var entry = parent ?? new GenerationHistoryEntry
                {
                    Id = store.NextHistoryId(), UserId = u.Id, WorkType = r.WorkType, Theme = r.Theme, Discipline = r.Discipline,
                    RequestDetails = r.RequestText, StudentName = r.StudentName, TeacherName = r.TeacherName, Timestamp = DateTime.UtcNow,
                    BillingSettled = true, GenerationTier = r.GenerationTier, IncludeTopicOnTitlePage = r.IncludeTopicOnTitlePage,
                };
                entry.GeneratedText = text;
                // Volume notice of a new work (the page shows it when the entry is opened): the text against the requested volume.
                if (parent is null) entry.WarningMessage = GenerationVolumeNotice.Create(r.TargetCharacters ?? (r.TargetPages ?? 0) * 1800, text.Length);
                entry.Cost += cost;
                if (parent is null) store.History.Add(entry);
                var review = ReviewOf(store, entry);
                if (review.Text != text) Bump(store, entry, review);
                var now = DateTime.UtcNow;
                store.Operations.Add((u.Id, new GenerationOperationStatus(Guid.NewGuid(), r.Operation.ToString(), "completed", review.Version, now, now, entry.Id, [])));
                return Results.Ok(new GenerationResult
                {
                    Success = true, GeneratedText = text, GenerationId = entry.Id.ToString(), EstimatedCost = cost, ReservedAmount = cost, Review = review,
                    WarningMessage = entry.WarningMessage,
                });
            }
        });
        app.MapPost("/api/generation/solve", (GenerationRequest r, HttpContext c) =>
        {
            var u = c.Me();
            if (string.IsNullOrWhiteSpace(r.Problem)) return Http.Error(400, "invalid_input");
            var cost = r.GenerationTier switch { GenerationTier.High => 6, GenerationTier.Low => 2, _ => 4 };
            lock (store.Gate)
                if (!store.Spend(u, cost, "Решение задачи"))
                    return Results.Ok(new SolveGenerationResult { Success = false, NeedsUpgrade = true, ErrorMessage = "insufficient_balance", EstimatedCost = cost });
            var solution = Solve(r.Problem);
            return Results.Ok(new SolveGenerationResult
            {
                Success = true, EstimatedCost = cost, ReservedAmount = cost,
                GeneratedText = $"### Ответ\n{solution.Answer}\n### Решение\n{solution.Solution}\n### Объяснение\n{solution.Explanation}",
                Content = new SolveContent(solution.Answer, solution.Solution, solution.Explanation, solution.Verification),
            });
        });

        // ---- review of a generated work ----
        app.MapPost("/api/generation/review-quote", (GenerationRequest r) =>
        {
            var points = Math.Max(1, Cost(r) / 5);
            return Results.Ok(new GenerationReviewRepair
            {
                Reason = "Исправление замечаний проверки", State = "Quoted", Available = true, ModelId = "stand-in",
                Price = new GenerationPriceQuote(points, points * 2, "Fixed"), RequestId = Guid.NewGuid().ToString("N"),
            });
        });
        app.MapGet("/api/generation/{id:int}/review", (int id, HttpContext c) =>
        {
            lock (store.Gate)
                return store.History.FirstOrDefault(h => h.Id == id && h.UserId == c.Me().Id) is { } h ? Results.Ok(ReviewOf(store, h)) : Http.Error(404, "not_found");
        });
        app.MapPost("/api/generation/{id:int}/review/actions", (int id, GenerationReviewMutation m, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var h = store.History.FirstOrDefault(x => x.Id == id && x.UserId == c.Me().Id);
                if (h is null) return Http.Error(404, "not_found");
                var review = ReviewOf(store, h);
                if (m.ExpectedVersion != review.Version) return Http.Error(409, "version_conflict");
                var issue = review.Issues.FirstOrDefault(i => i.Id == m.IssueId);
                if (issue is null) return Http.Error(404, "issue_not_found");
                switch (m.Action.ToLowerInvariant())
                {
                    case "replace" or "accept" when !string.IsNullOrEmpty(m.Replacement) && issue.Quote.Length > 0 && h.GeneratedText.Contains(issue.Quote):
                        h.GeneratedText = h.GeneratedText.Replace(issue.Quote, m.Replacement);
                        issue.State = "Resolved";
                        issue.Resolution = "Replaced";
                        break;
                    case "insert" when !string.IsNullOrEmpty(m.Replacement) && issue.Code == "missing_required_content":
                        var at = string.IsNullOrEmpty(m.InsertionHeading) ? -1 : h.GeneratedText.IndexOf(m.InsertionHeading, StringComparison.Ordinal);
                        at = at < 0 ? h.GeneratedText.Length : at + m.InsertionHeading!.Length;
                        h.GeneratedText = h.GeneratedText.Insert(at, "\n\n" + m.Replacement.Trim());
                        issue.State = "Resolved";
                        issue.Resolution = "Inserted";
                        break;
                    case "insert": // GenerationReviewRules.Insert: only missing content is inserted
                        return Http.Error(400, "review_insertion_anchor_required");
                    case "attach" or "material":
                        review.Materials.Add(new GenerationReviewMaterial
                        {
                            IssueId = issue.Id, Section = m.InsertionHeading ?? issue.Section, FileName = m.FileName ?? "material.txt", Text = m.MaterialText ?? "",
                            Hash = Hash(m.MaterialText ?? ""),
                        });
                        break; // the issue stays open, so the included attempt can use the material
                    default:
                        issue.State = m.Action.ToLowerInvariant() switch { "defer" => "Deferred", "accept" or "dismiss" or "ignore" => "Accepted", _ => "Resolved" };
                        issue.Resolution = m.Action;
                        break;
                }
                review.Events.Add(new GenerationReviewEvent(m.RequestId, Hash(h.GeneratedText), review.Version + 1, issue.Id, m.Action, DateTime.UtcNow));
                Bump(store, h, review);
                return Results.Ok(review);
            }
        });
        app.MapPost("/api/generation/{id:int}/review/repair", (int id, GenerationReviewRepairRequest r, HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                var h = store.History.FirstOrDefault(x => x.Id == id && x.UserId == u.Id);
                if (h is null) return Http.Error(404, "not_found");
                var review = ReviewOf(store, h);
                if (r.ExpectedVersion != review.Version) return Http.Error(409, "version_conflict");
                var issues = review.Issues.Where(i => r.IssueIds.Contains(i.Id) && GenerationReviewRules.NeedsDecision(i)).ToList();
                if (issues.Count == 0) return Http.Error(400, "no_open_issues");
                if (review.Repair is not { Available: true }) return Http.Error(409, "repair_unavailable");
                foreach (var issue in issues)
                {
                    // The excerpt the user gave, otherwise the material attached to the issue.
                    var material = string.IsNullOrWhiteSpace(r.MaterialExcerpt) ? review.Materials.LastOrDefault(x => x.IssueId == issue.Id)?.Text : r.MaterialExcerpt;
                    var addition = string.IsNullOrWhiteSpace(material)
                        ? $"Раздел «{issue.Section}» дополнен выводом по теме «{h.Theme}»."
                        : $"Раздел «{issue.Section}» дополнен по материалу: {TextTools.Short(material.Trim(), 400)}";
                    h.GeneratedText += "\n\n" + addition;
                    issue.State = "Resolved";
                    issue.Resolution = "Repaired";
                }
                review.Repair = new GenerationReviewRepair
                {
                    State = "Completed", Available = false, RequestId = r.RequestId, IssueIds = issues.Select(i => i.Id).ToArray(),
                    Price = new GenerationPriceQuote(0, 0, "Included"), OriginalRequest = r, SourceVersion = review.Version,
                };
                Bump(store, h, review);
                return Results.Ok(review);
            }
        });
        app.MapGet("/api/generation/{id:int}/review/docx", (int id, int? version, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var h = store.History.FirstOrDefault(x => x.Id == id && x.UserId == c.Me().Id);
                if (h is null) return Http.Error(404, "not_found");
                ReviewOf(store, h);
                var versions = store.ReviewVersions[h.Id];
                var v = version is > 0 && version <= versions.Count ? version.Value : versions.Count;
                var title = string.IsNullOrWhiteSpace(h.Theme) ? h.WorkType : h.Theme;
                return Results.File(TextTools.Docx(title, TextTools.Paragraphs(versions[v - 1])), Http.Docx, $"work-{id}-v{v}.docx");
            }
        });
    }

    /// <summary>The client's hash (GenerationReviewRules.Hash): the preview compares anchors with it.</summary>
    private static string Hash(string text) => GenerationReviewRules.Hash(text);

    private static int Cost(GenerationRequest r) => r.Operation switch
    {
        GenerationOperation.Solve => r.GenerationTier switch { GenerationTier.High => 6, GenerationTier.Low => 2, _ => 4 },
        GenerationOperation.FragmentRegeneration => Math.Max(1, r.SelectedText.Length / 1800 + 1),
        _ => AccountEndpoints.GenerationCost(r.TargetPages ?? (r.TargetCharacters is > 0 ? r.TargetCharacters.Value / 1800 : (int?)null) ?? r.TargetPhysicalPages ?? 10, r.GenerationTier),
    };

    /// <summary>Builds a work from the request's own fields: the work type's sections, each about the theme.</summary>
    private static string Compose(GenerationRequest r, Store store, string userId)
    {
        var theme = string.IsNullOrWhiteSpace(r.Theme) ? TextTools.Short(r.RequestText, 120) : r.Theme.Trim();
        var structure = store.WorkTypes.FirstOrDefault(w => w.Name.Equals(r.WorkType, StringComparison.OrdinalIgnoreCase))?.Structure;
        var sections = AttachedPlan(r) ?? TextTools.Paragraphs(structure);
        if (sections.Count == 0) sections = ["Введение", "Основная часть", "Заключение"];
        var facts = TextTools.Sentences(r.RequestText + "\n" + r.AdditionalInfo + "\n" + r.MaterialText).Where(s => !IsPlanWish(s)).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(theme).AppendLine();
        for (var i = 0; i < sections.Count; i++)
        {
            sb.AppendLine(sections[i]).AppendLine();
            var fact = facts.Count > 0 ? facts[i % facts.Count] : $"Тема «{theme}» рассматривается в рамках дисциплины «{r.Discipline}».";
            sb.AppendLine($"В разделе «{sections[i]}» работы «{theme}» ({r.WorkType}) рассмотрено следующее. {fact}").AppendLine();
        }
        var target = Math.Min(200, r.TargetPages ?? 2) * 1800 / 4;
        while (sb.Length < target && facts.Count > 0) sb.AppendLine(string.Join(" ", facts)).AppendLine();
        // Chosen library documents of the user become the literature list.
        var sources = r.SourceDocumentIds.Select(id => store.Sources.GetValueOrDefault(id)).Where(d => d?.UserId == userId).Select(d => d!.Dto.Title).ToList();
        if (sources.Count > 0) sb.AppendLine("Источники библиотеки").AppendLine().AppendLine(string.Join("\n", sources.Select((t, i) => $"{i + 1}. {t}")));
        return sb.ToString().TrimEnd();
    }

    private static bool IsPlanWish(string line) =>
        ZENVEVAN.Core.Documents.AttachmentPlanWishes.Matches(line, ZENVEVAN.Core.Documents.AttachmentPlanWishes.Use)
        || ZENVEVAN.Core.Documents.AttachmentPlanWishes.Matches(line, ZENVEVAN.Core.Documents.AttachmentPlanWishes.Replace);

    /// <summary>Headings under «План работы:» in the attached material when the wishes ask for it (empty: asked, but none); null when not asked.</summary>
    private static List<string>? AttachedPlan(GenerationRequest r)
    {
        if (!TextTools.Paragraphs(r.RequestText).Any(IsPlanWish)) return null;
        var lines = (r.MaterialText ?? "").Replace("\r", "").Split('\n');
        var start = Array.FindIndex(lines, l => l.Trim().StartsWith("План работы:", StringComparison.OrdinalIgnoreCase));
        return start < 0 ? [] : lines.Skip(start + 1).Select(l => l.Trim()).TakeWhile(l => l.Length > 0 && !l.StartsWith("---")).ToList();
    }

    private static string Regenerate(GenerationRequest r, string original)
    {
        var text = string.IsNullOrEmpty(r.OriginalText) ? original : r.OriginalText;
        var start = Math.Clamp(r.SelectionStart, 0, text.Length);
        var length = Math.Clamp(r.SelectionLength, 0, text.Length - start);
        var selected = length > 0 ? text.Substring(start, length) : r.SelectedText;
        var rewritten = string.IsNullOrWhiteSpace(r.FragmentInstruction)
            ? string.Join(" ", TextTools.Sentences(selected).Select(s => s.TrimEnd('.') + " (уточнено).").DefaultIfEmpty(selected))
            : $"{selected.Trim()} С учётом указания «{r.FragmentInstruction.Trim()}» этот фрагмент переработан.";
        return length > 0 ? text[..start] + rewritten + text[(start + length)..] : text.Replace(r.SelectedText, rewritten);
    }

    /// <summary>Solves arithmetic given in the problem (a stand-in for the solving model).</summary>
    private static (string Answer, string Solution, string Explanation, SolveVerificationResult Verification) Solve(string problem)
    {
        var expr = System.Text.RegularExpressions.Regex.Match(problem, @"[\d\s\.\,\+\-\*/\(\)]{3,}").Value.Trim().Replace(',', '.');
        try
        {
            if (expr.Any(char.IsDigit) && expr.IndexOfAny(['+', '-', '*', '/']) > 0)
            {
                var value = Convert.ToDouble(new System.Data.DataTable().Compute(expr, null), System.Globalization.CultureInfo.InvariantCulture);
                var answer = value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
                return (answer, $"Вычисляем выражение {expr} = {answer}.", $"Условие «{TextTools.Short(problem, 200)}» сводится к вычислению {expr}.",
                    new SolveVerificationResult("Verified", 1, null));
            }
        }
        catch (Exception) { }
        var sentences = TextTools.Sentences(problem);
        return (sentences.LastOrDefault() ?? problem, string.Join("\n", sentences.Select((s, i) => $"{i + 1}. {s}")),
            $"Решение построено по условию: {TextTools.Short(problem, 200)}", new SolveVerificationResult("Unverified", 0, null));
    }

    private static int Similarity(string a, string b)
    {
        a = a.ToLowerInvariant(); b = b.ToLowerInvariant();
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        var max = Math.Max(a.Length, b.Length);
        return max == 0 ? 100 : (int)Math.Round(100.0 * (max - d[a.Length, b.Length]) / max);
    }

    /// <summary>The review of a work: requirements from the work type's sections, an issue for each missing one.</summary>
    private static GenerationReview ReviewOf(Store store, GenerationHistoryEntry h)
    {
        if (store.Reviews.TryGetValue(h.Id, out var existing)) return existing;
        var structure = TextTools.Paragraphs(store.WorkTypes.FirstOrDefault(w => w.Name.Equals(h.WorkType, StringComparison.OrdinalIgnoreCase))?.Structure);
        if (structure.Count == 0) structure = ["Введение", "Заключение", "Список литературы"];
        var review = new GenerationReview { HistoryId = h.Id, Text = h.GeneratedText, TextHash = Hash(h.GeneratedText), IncludedRepairState = "Available" };
        var n = 0;
        foreach (var section in structure)
        {
            var present = h.GeneratedText.Contains(section, StringComparison.OrdinalIgnoreCase);
            var reqId = "R" + ++n;
            review.Requirements.Add(new GenerationReviewRequirement(reqId, section, present ? "Met" : "Missing", present ? "Раздел есть в тексте" : "Раздел не найден"));
            if (!present || section.Contains("литератур", StringComparison.OrdinalIgnoreCase))
            {
                var start = h.GeneratedText.IndexOf(section, StringComparison.OrdinalIgnoreCase);
                review.Issues.Add(new GenerationReviewIssue
                {
                    Code = present ? "source_limitations" : "missing_required_content", Requirement = section, RequirementId = reqId, Section = section,
                    Reason = present ? "Источники не проверены: добавьте материал" : $"В работе нет раздела «{section}»",
                    Quote = present ? section : "", AnchorHash = present ? Hash(h.GeneratedText.Substring(start, section.Length)) : "",
                    Start = present ? start : null, Length = present ? section.Length : 0,
                });
            }
        }
        // One included repair attempt for the issues anchored in the text (POST .../review/repair uses it up).
        review.Repair = new GenerationReviewRepair
        {
            Reason = "Доступна одна включённая попытка доработки.", State = "Available", ModelId = "stand-in",
            OriginalIssueIds = review.Issues.Where(i => i.Start is not null).Select(i => i.Id).ToArray(),
        };
        review.Repair.Available = review.Repair.OriginalIssueIds.Length > 0;
        store.Reviews[h.Id] = review;
        store.ReviewVersions[h.Id] = [h.GeneratedText];
        return review;
    }

    private static void Bump(Store store, GenerationHistoryEntry h, GenerationReview review)
    {
        review.Version++;
        review.Text = h.GeneratedText;
        review.TextHash = Hash(h.GeneratedText);
        review.UpdatedAt = DateTime.UtcNow;
        foreach (var i in review.Issues) i.DocumentVersion = review.Version;
        store.ReviewVersions[h.Id].Add(h.GeneratedText);
    }
}
