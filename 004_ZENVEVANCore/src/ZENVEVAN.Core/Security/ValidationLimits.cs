namespace ZENVEVAN.Core.Security;

/// <summary>Единые лимиты длин строк для API, БД и UI.</summary>
public static class ValidationLimits
{
    /// <summary>
    /// These constants are inlined into callers at compile time, so changing a limit needs every
    /// dependent assembly rebuilt.
    /// </summary>
    public const int TeacherFullNameMax = 200;
    public const int TeacherFieldMax = 200;
    public const int WorkTypeNameMax = 100;
    public const int WorkTypeStructureMax = 500;
    public const int ModerationCommentMax = 1000;
    public const int ModerationMessageMax = 4000;
    public const int FingerprintMax = 128;
}
