/*
 * Exception with a fixed code and a Russian message telling the user to refresh the cost estimate;
 * generation did not start.
 */
namespace ZENVEVAN.Core.Errors;

public sealed class GenerationQuoteChangedException : InvalidOperationException
{
    public const string Code = "GENERATION_QUOTE_CHANGED";
    public GenerationQuoteChangedException()
        : base("Оценка стоимости изменилась. Обновите стоимость перед новым запуском. Генерация не начиналась, баллы не списаны.") { }
}
