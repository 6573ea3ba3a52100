/*
 * Checks whether generated text is usable and returns a short reason code, or null when it passes.
 * The checks run in a fixed order: the provider's refusal flag, empty text, a refusal phrase at
 * the start, then size rules that depend on the operation, and for Solve a structural parse.
 */
using System.Text;using System.Text.RegularExpressions;using ZENVEVAN.Core.Models;
namespace ZENVEVAN.Core.Services;
public static class GenerationDeliverableValidator
{
 /// <summary>
 /// Anchored at the start of the text, it allows any run of apology words before the refusal verb.
 /// The 100 ms timeout makes a slow match throw rather than hang.
 /// </summary>
 static readonly Regex RefusalOpening=new(@"\A\s*(?:(?:извините|простите|к сожалению|sorry|i(?:’|')m sorry)[,.:!\s]*(?:но\s+)?)*(?:я\s+(?:не\s+(?:генерирую|создаю|пишу)\s+|(?:не\s+(?:могу|буду)|отказываюсь)\s+(?:вам\s+)?(?:генерир|сгенерир|созда|напис|писать|предостав|выполн|помочь))|i\s+(?:cannot|can't|can’t|am unable to|won't|will not)\s+(?:generate|write|provide|complete|create|assist|help))",RegexOptions.IgnoreCase|RegexOptions.Singleline|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
 public static string? InvalidReason(string? text,bool providerRefused=false,GenerationOperation operation=GenerationOperation.FullWork)
 {
  if(providerRefused)return "provider_refusal";
  string value=(text??string.Empty).Trim();if(value.Length==0)return "empty";
  // Only the first 500 characters are scanned, so a refusal further into the text is not caught.
  if(RefusalOpening.IsMatch(value[..Math.Min(value.Length,500)]))return "refusal_text";
  if(operation==GenerationOperation.FragmentRegeneration)return value.Length>=12&&value.Count(char.IsLetterOrDigit)>=6?null:"trivial_fragment";
  // Fewer than eight space-separated words pass only as Han prose, since that script does not put
  // spaces between words.
  if(value.EnumerateRunes().Count(Rune.IsLetterOrDigit)<60||(value.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Length<8&&!HasContinuousHanProse(value)))return "trivial";
  return operation==GenerationOperation.Solve&&SolveResultParser.Parse(value)is null?"invalid_solve_structure":null;
 }
 static bool HasContinuousHanProse(string text)
 {
  var distinct=new HashSet<Rune>();int hanCount=0;
  foreach(Rune rune in text.EnumerateRunes())
  {
   int value=rune.Value;
   if((value>=0x4E00&&value<=0x9FFF)||(value>=0x3400&&value<=0x4DBF)||(value>=0x20000&&value<=0x2A6DF)||(value>=0x2A700&&value<=0x2B73F))
   {
    hanCount++;
    if(distinct.Count<8)distinct.Add(rune);
    if(hanCount>=60&&distinct.Count>=8)return true;
   }
  }
  return false;
 }
}
