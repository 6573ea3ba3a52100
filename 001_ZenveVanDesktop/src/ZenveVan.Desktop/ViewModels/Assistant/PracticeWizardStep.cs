namespace ZenveVan.Desktop.ViewModels.Assistant;

/// <summary>The practice wizard's steps.</summary>
public enum PracticeWizardStep
{
    /// <summary>
    /// Declared in step order; the values run 0 through 4 from Student to Results.
    /// </summary>
    Student,
    Organization,
    Parameters,
    Confirm,
    Results,
}
