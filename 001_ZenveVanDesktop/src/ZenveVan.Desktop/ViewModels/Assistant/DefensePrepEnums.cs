/*
 * Source modes and result tabs for defense preparation. Each enum ends with alias names that share
 * earlier members' values, so an alias compares equal to its original.
 */
namespace ZenveVan.Desktop.ViewModels.Assistant;

public enum DefensePrepSourceMode
{
    File,
    FromAnalysis,
    FromHistory,
    // Имена, под которыми режим показывает DefensePage (Tools.cs)
    GenerationAnalysis = FromAnalysis,
    History = FromHistory,
}

public enum DefensePrepResultTab
{
    Questions,
    Answers,
    Speech1Min,
    Speech3Min,
    DefenseSpeech,
    DefenseSpeech1Min = Speech1Min,
    DefenseSpeech3Min = Speech3Min,
    DefenseSpeeches = DefenseSpeech,
}
