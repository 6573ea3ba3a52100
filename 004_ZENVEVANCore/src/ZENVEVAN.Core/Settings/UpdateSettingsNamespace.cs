// Пространство имён, которое импортирует IAutoUpdateService; параметры обновлений лежат в ZENVEVAN.Core.Options.UpdatesOptions.
namespace ZENVEVAN.Core.Settings
{
}
