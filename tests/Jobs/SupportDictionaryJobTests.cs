using System.Net.Http.Headers;
using System.Net.Http.Json;
using Xunit;
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Infrastructure.Moderation;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Tests.Desktop;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>Поддержка, справочники и уведомления через view model, фоновые службы и заместителя сервера.</summary>
[Collection(StandInCollection.Name)]
public class SupportDictionaryJobTests(StandInFixture server)
{

    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "условие не выполнилось вовремя");
    }

    private static string Tag() => new(Guid.NewGuid().ToString("N").Where(char.IsLetter).Take(6).Select(c => (char)('а' + c - 'a')).ToArray());

    /// <summary>Вызов модератора заместителя сервера (в заместителе модератором может быть любой вошедший пользователь).</summary>
    private async Task ModerateAsync(DesktopHost host, string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await host.Get<IAuthenticationService>().GetAccessTokenAsync());
        (await server.Server.SendAsync(request)).EnsureSuccessStatusCode();
    }

    private static async Task<UserModerationMessageDto> MessageAsync(DesktopHost host, string text) =>
        (await host.Get<ISuggestionSubmitClient>().GetUserFeedbackAsync(host.Get<IClientFingerprintService>().GetFingerprint())).Messages.Single(m => m.Message == text);

    [Fact]
    public async Task SupportSendsEveryOfferedTypeShowsModeratorReplyAndMarksItSeen()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<ModerationContactViewModel>();
            await Until(() => !vm.IsLoadingHistory);
            var tag = Tag();
            // Значения, которые предлагает SupportPage, и подписи, под которыми история их показывает.
            var offered = new[] { (ModerationMessageType.Complaint, "Ошибка"), (ModerationMessageType.SystemFeedback, "Предложение"), (ModerationMessageType.Conversation, "Отзыв"), (ModerationMessageType.Question, "Запрос") };
            foreach (var (type, _) in offered)
            {
                vm.SelectedType = type;
                vm.Message = $"Обращение {tag} типа {type}";
                await Run(vm.SendCommand);
                Assert.Equal("", vm.Message);
            }
            foreach (var (type, label) in offered)
                Assert.Contains(vm.HistoryItems, h => h.Body == $"Обращение {tag} типа {type}" && h.Title == $"Сообщение · {label}" && h.StatusLabel == "Ожидает ответа");

            var question = await MessageAsync(host, $"Обращение {tag} типа {ModerationMessageType.Question}");
            Assert.Equal(nameof(ModerationMessageType.ModerationRequest), question.Type);
            await ModerateAsync(host, $"/api/moderation/messages/{question.Id}/resolve", new ResolveMessageRequest { Reply = $"Ответ {tag}: запись исправлена." });

            var replies = host.Get<IModerationReplyNotificationTracker>();
            replies.RequestRefresh();
            await Until(() => replies.UnreadCount > 0);
            await Run(vm.RefreshHistoryCommand);
            Assert.Contains(vm.HistoryItems, h => h.Reply == $"Ответ {tag}: запись исправлена." && h.StatusLabel == "Есть ответ модератора");
            Assert.Equal(0, replies.UnreadCount);
            replies.RequestRefresh();
            await Task.Delay(300);
            Assert.Equal(0, replies.UnreadCount);
        }
    }

    [Fact]
    public async Task SupportRefusesEmptyOrTooShortMessage()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<ModerationContactViewModel>();
            await Until(() => !vm.IsLoadingHistory);
            var before = vm.HistoryItems.Count;
            vm.Message = "   ";
            Assert.False(vm.SendCommand.CanExecute(null));
            vm.Message = "ой";
            await Run(vm.SendCommand);
            Assert.Equal("ой", vm.Message);
            Assert.Equal(before, vm.HistoryItems.Count);
            Assert.Contains("ShowWarning", host.Fake.Calls);
        }
    }

    [Fact]
    public async Task DictionariesLoadProposeCorrectDeleteAndSyncLocalEntries()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<DictionariesManagementViewModel>();
            var store = host.Get<ILocalDictionaryStore>();
            var session = host.Get<ClientSessionNotifications>();
            await session.StartAsync();
            await vm.RefreshAsync();
            Assert.Contains(vm.Teachers, t => t.Id > 0);
            Assert.Contains(vm.WorkTypes, w => w.Id > 0);

            var tag = Tag();
            vm.TeacherFullName = $"Смирнова Ольга {tag}";
            vm.TeacherPosition = "Доцент";
            vm.TeacherFaculty = "Экономический";
            await Run(vm.AddTeacherCommand);
            var teacher = vm.Teachers.Single(t => t.FullName == $"Смирнова Ольга {tag}");
            Assert.True(teacher.Id < 0);
            var uploaded = (await store.GetLocalTeachersAsync()).Single(t => t.LocalId == teacher.Id);
            Assert.Equal(LocalUploadStatus.Uploaded, uploaded.UploadStatus);

            vm.WorkTypeName = $"Эссе {tag}";
            vm.WorkTypeStructure = "Введение\nОсновная часть\nЗаключение";
            await Run(vm.AddWorkTypeCommand);
            var workType = vm.WorkTypes.Single(w => w.Name == $"Эссе {tag}");
            Assert.Equal(LocalUploadStatus.Uploaded, (await store.GetLocalWorkTypesAsync()).Single(w => w.LocalId == workType.Id).UploadStatus);

            // Исправление локальной записи ждёт отправки, пока её не заберёт фоновая синхронизация.
            vm.SelectedTeacher = teacher;
            vm.TeacherPosition = "Профессор";
            await Run(vm.UpdateTeacherCommand);
            Assert.Equal(LocalUploadStatus.PendingUpload, (await store.GetLocalTeachersAsync()).Single(t => t.LocalId == teacher.Id).UploadStatus);
            host.Get<SuggestionSyncBackgroundWorker>().Start();
            await Until(() => store.GetLocalTeachersAsync().Result.Single(t => t.LocalId == teacher.Id).UploadStatus == LocalUploadStatus.Uploaded);

            vm.SelectedWorkType = workType;
            await Run(vm.DeleteWorkTypeCommand);
            Assert.DoesNotContain(vm.WorkTypes, w => w.Name == $"Эссе {tag}");

            // Модератор одобряет исправленное предложение: статус в истории и преподаватель в общем справочнике.
            var feedback = await host.Get<ISuggestionSubmitClient>().GetUserFeedbackAsync(host.Get<IClientFingerprintService>().GetFingerprint());
            var suggestions = feedback.Suggestions.Where(s => s.Title == $"Смирнова Ольга {tag}").OrderBy(s => s.Id).ToList();
            Assert.Equal(2, suggestions.Count);
            await ModerateAsync(host, $"/api/moderation/teachers/{suggestions[^1].Id}/approve", new { reviewerComment = "Добавлено" });   // moderationUpdated
            // Синхронизация по сигналу хаба узнаёт, что запись на сервере, и убирает локальную копию: преподаватель в списке один раз.
            await Until(() => store.GetLocalTeachersAsync().Result.All(t => t.LocalId != teacher.Id));
            await vm.RefreshAsync();
            Assert.True(Assert.Single(vm.Teachers, t => t.FullName == $"Смирнова Ольга {tag}") is { Id: > 0, Position: "Профессор" });
            var support = host.Get<ModerationContactViewModel>();
            await Until(() => !support.IsLoadingHistory);
            await Run(support.RefreshHistoryCommand);
            Assert.Contains(support.HistoryItems, h => h.Title == $"Преподаватель: Смирнова Ольга {tag}" && h.StatusLabel == "Одобрено" && h.Reply == "Добавлено");
            await session.StopAsync();
        }
    }

    [Fact]
    public async Task DictionariesRefuseNamelessTeacherAndCorrectingServerEntries()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<DictionariesManagementViewModel>();
            await vm.RefreshAsync();
            var count = vm.Teachers.Count;
            vm.TeacherFullName = "  ";
            await Run(vm.AddTeacherCommand);
            Assert.Equal(count, vm.Teachers.Count);
            Assert.Contains("ShowWarning", host.Fake.Calls);
            vm.SelectedTeacher = vm.Teachers.First(t => t.Id > 0);
            Assert.False(vm.UpdateTeacherCommand.CanExecute(null));
            Assert.False(vm.DeleteTeacherCommand.CanExecute(null));
        }
    }

    [Fact]
    public async Task HubRepliesAndGrantsBecomeToastsAndRefreshTheBalance()
    {
        var (host, email) = await server.SignedInAsync();
        using (host)
        {
            var toasts = new List<InAppToast>();
            host.Get<IInAppToastService>().ToastRequested += (_, t) => { lock (toasts) toasts.Add(t); };   // как подписывается оболочка
            var refreshes = 0;
            host.Get<IBallotBalanceRefreshSignal>().RefreshRequested += (_, _) => Interlocked.Increment(ref refreshes);
            var session = host.Get<ClientSessionNotifications>();
            await session.StartAsync();
            await Task.Delay(300);

            await server.CreditAsync(email, 7);   // ballotGranted от сервера
            await Until(() => { lock (toasts) return toasts.Any(t => t.Title == "+7 баллов" && t.Kind == InAppToastKind.Success); });
            Assert.True(refreshes > 0);
            Assert.Equal(7, await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!));

            var vm = host.Get<ModerationContactViewModel>();
            await Until(() => !vm.IsLoadingHistory);
            var tag = Tag();
            vm.Message = $"Вопрос {tag} о балансе";
            await Run(vm.SendCommand);
            var message = await MessageAsync(host, $"Вопрос {tag} о балансе");
            await ModerateAsync(host, $"/api/moderation/messages/{message.Id}/resolve", new ResolveMessageRequest { Reply = $"Баллы {tag} начислены." });   // moderationUpdated
            await Until(() => { lock (toasts) return toasts.Any(t => t.Title == "Ответ модерации" && t.Message == $"Баллы {tag} начислены."); });
            await session.StopAsync();
        }
    }
}
