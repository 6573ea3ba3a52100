/*
 * Builds Russian status text for generation operations: a label line with the local creation time,
 * then a state line. Unknown operations and states fall back to default wording.
 */
using ZENVEVAN.Core.DTO;namespace ZENVEVAN.Core.Services;
public static class GenerationOperationLabels
{
 public static string Describe(GenerationOperationStatus operation)
 {
  string label=operation.Operation switch{"Solve"=>"Solve","FragmentRegeneration"=>"Правка фрагмента",_=>"Учебная работа"};
  string state=operation.State switch{"completed"=>$"Готово · запись в истории №{operation.HistoryId}","result_unavailable"=>"Результат недоступен в истории","cancelled"=>"Операция отменена","failed"=>"Операция завершилась ошибкой","interrupted"=>"Операция прервана","outcome_unknown" or "recovery_required"=>"Результат пока не подтверждён. Проверьте историю и баланс.",_=>"Сервер ещё не подтвердил завершение"};
  return $"{label} · {operation.CreatedAt.ToLocalTime():g}\n{state}";
 }
 /// <summary>
 /// Shows only the first five operations, each followed by its warnings on separate lines, with
 /// blank lines between operations.
 /// </summary>
 public static string Summary(GenerationOperationStatus[] operations)=>operations.Length==0?"Недавних операций нет.":string.Join("\n\n",operations.Take(5).Select(operation=>string.Join("\n",new[]{Describe(operation)}.Concat(operation.Warnings))));
}
