namespace ZenveVan.Desktop.ViewModels.Assistant;

public enum DefensePrepSourceMode
{
    File,
    FromAnalysis,
    FromHistory,
}

public enum DefensePrepResultTab
{
    Questions,
    Answers,
    Speech1Min,
    Speech3Min,
    DefenseSpeech,
}
